/*
 * Defines an enemy base whose behaviour is assembled from attached components. Each Component
 * wires itself into the public delegate fields for tick, kill, damage, activation and energy, and
 * the enemy's public methods forward to whatever handlers are attached, falling back to defaults
 * when none are. Components are stored in lists keyed by the type they were registered under, and
 * named properties live in a string-keyed table shared by every component. The expected order is
 * RegisterComponent calls, then FinishRegistration to number the collision shapes, then repeated
 * Tick calls; Reset returns the enemy to a reusable state for pooling.
 */
using System;
using System.Collections.Generic;
using DallaLio.Game.Components;
using DallaLio.Game.Entities;
using DallaLio.Game.Level;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    public abstract class ComponentEnemy : IEnemy, IPathable, IFinishable
    {
        public delegate void TickDelegate(float dt);
        public delegate void KillDelegate();
        public delegate bool DealDamageDelegate(int playerIndex, int amount, int collisionIndex);
        public delegate void ApplyDamageDelegate(Player[] players);
        public delegate void UpdateRenderablesDelegate();
        public delegate void ActivationDelegate();
        public delegate void GetHitByShockwaveDelegate();
        public delegate void FinishCreationDelegate();
        public delegate float GetPlayerEnergyContributionDelegate(int index);
        public delegate void SetPlayerEnergyContributionDelegate(int index, float contribution);

        /// <summary>
        /// Multicast hooks that components add handlers to in their constructors; Reset never
        /// clears them, so the wiring survives pool reuse.
        /// </summary>
        public TickDelegate OnTick;
        public KillDelegate OnKill;
        public DealDamageDelegate OnDealDamage;
        public ApplyDamageDelegate OnApplyDamage;
        public UpdateRenderablesDelegate OnUpdateRenderables;
        public FinishCreationDelegate OnFinishCreation;
        public ActivationDelegate OnActivate, OnDeactivate;
        public GetPlayerEnergyContributionDelegate OnGetPlayerEnergyContribution;
        public SetPlayerEnergyContributionDelegate OnSetPlayerEnergyContribution;
        
        /// <summary>
        /// A name maps to one property object for the enemy's lifetime; Reset resets the values but
        /// keeps the entries.
        /// </summary>
        private Dictionary<string, IComponentProperty> properties = new Dictionary<string, IComponentProperty>();
        /// <summary>
        /// Lists are keyed by the generic type argument given to RegisterComponent and keep
        /// registration order within each list.
        /// </summary>
        private Dictionary<Type, List<Component>> components = new Dictionary<Type, List<Component>>();

        public abstract bool IsSmallEnemy { get; }

        protected abstract void ResetInternal();

        public string PoolName { get; set; }

        public Path Path { get; set; }

        public uint CollisionGridMask { get; set; }

        private bool active = false;
        /// <summary>
        /// Activation hooks fire only on a real change: OnActivate when going from false to true,
        /// and OnDeactivate when going from true to false; assigning the same value again fires
        /// nothing.
        /// </summary>
        public bool Active
        {
            get { return active; }
            set
            {
                if (!active)
                {
                    if (value && OnActivate != null)
                    {
                        OnActivate();
                    }
                }
                if (active && !value && OnDeactivate != null)
                {
                    OnDeactivate();
                }
                active = value;
            }
        }

        public bool EndLevel { get; set; }

        public bool Controlled { get; set; }

        /// <summary>
        /// Guards Kill so its handlers run once per life; only ResetKillStatus clears it, and Reset
        /// calls that.
        /// </summary>
        private bool hasBeenKilledAlready = false;
        public bool KillCalled { get { return hasBeenKilledAlready; } }

        /// <summary>
        /// Plain flags set elsewhere, separate from the KillCalled guard.
        /// </summary>
        public bool Killed { get; set; }
        public bool KillRegistered { get; set; }

        public virtual void Initialize(Level.Level level) { }

        public virtual float LightningMultiplier { get { return 1.0f; } }

        /// <summary>
        /// Generic property system, just go with whatever requirements you have.
        /// </summary>
        /// <typeparam name="T">The type</typeparam>
        /// <param name="name">The name</param>
        /// <param name="defaultValue">The default value</param>
        /// <returns>The generated property object.</returns>
        public ComponentProperty<T> RegisterProperty<T>(string name, T defaultValue)
        {
            ComponentProperty<T> newProp = new ComponentProperty<T>(defaultValue);
            // If the name is already taken, the existing property is returned and defaultValue is
            // ignored; the as cast yields null if it was first registered with a different T.
            if (properties.ContainsKey(name))
            {
                return properties[name] as ComponentProperty<T>;
            }
            properties.Add(name, newProp);
            return newProp;
        }

        /// <summary>
        /// Checks if a property has been registered.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <returns>Whether the property exists.</returns>
        public bool HasProperty(string name)
        {
            return properties.ContainsKey(name);
        }

        /// <summary>
        /// Gets a registered property.
        /// </summary>
        /// <typeparam name="T">Type of the property's value.</typeparam>
        /// <param name="name">Name of the property.</param>
        /// <returns>The property object.</returns>
        public ComponentProperty<T> GetProperty<T>(string name)
        {
            IComponentProperty rawProperty;
            // A missing name throws; a name registered under another T returns null through the as
            // cast.
            if (!properties.TryGetValue(name, out rawProperty))
            {
                throw new Exception("Missing property!");
            }
            return rawProperty as ComponentProperty<T>;
        }

        /// <summary>
        /// Sets the raw value of a registered property.
        /// </summary>
        /// <param name="name">Name of the property</param>
        /// <param name="val">New value</param>
        public void SetPropertyValue(string name, object val)
        {
            // The dictionary indexer throws KeyNotFoundException for an unregistered name, and any
            // checking of val's type is left to the property's SetValue.
            IComponentProperty prop = properties[name];
            prop.SetValue(val);
        }

        public bool IsGatekeeper { get; set; }

        /// <summary>
        /// Registers a new component.
        /// </summary>
        /// <typeparam name="ComponentType">Type of the component.</typeparam>
        /// <param name="component">The component to register</param>
        protected void RegisterComponent<ComponentType>(ComponentType component) where ComponentType : Component
        {
            // The key is typeof(ComponentType), the compile-time type argument, so a subclass
            // registered as its base type can only be found by asking for the base type.
            if (!components.ContainsKey(typeof(ComponentType)))
            {
                components.Add(typeof(ComponentType), new List<Component>());
            }
            components[typeof(ComponentType)].Add(component);
        }

        /// <summary>
        /// Gets the "first" component of the given type.
        /// </summary>
        /// <typeparam name="ComponentType">Type of the component</typeparam>
        /// <returns>The "first" component of that type.</returns>
        public ComponentType GetFirstComponent<ComponentType>() where ComponentType : Component
        {
            return GetComponent<ComponentType>(0);
        }

        /// <summary>
        /// Gets a specific component by index.
        /// </summary>
        /// <typeparam name="ComponentType">Type of the component.</typeparam>
        /// <param name="index">Index of the component.</param>
        /// <returns>The component at that index</returns>
        public ComponentType GetComponent<ComponentType>(int index) where ComponentType : Component
        {
            List<Component> list;
            if (!components.TryGetValue(typeof(ComponentType), out list))
            {
                return default(ComponentType);
            }
            // Returns null both for an unknown type and for an index past the end, which lets
            // callers walk indices until they get null; a negative index still throws from the
            // list.
            if (index >= list.Count)
            {
                return default(ComponentType);
            }
            return (ComponentType)list[index];
        }

        /// <summary>
        /// Called once all components have been registered; does further setup as needed.
        /// </summary>
        public void FinishRegistration()
        {
            // Must run after the last RegisterComponent call; controllers added later get no
            // Identifier and are absent from CollisionStructures.
            var collisions = new List<IEnemyCollision>();
            
            foreach (var group in components)
            {
                foreach (var comp in group.Value)
                {
                    // Controllers are found by their runtime type in every list, whatever key they
                    // were registered under.
                    if (comp is CollisionController)
                    {
                        var collision = comp as CollisionController;
                        // Identifier equals the shape's index in CollisionStructures; for example,
                        // the second controller found gets 1 and sits at [1].
                        collision.Collision.Identifier = collisions.Count;
                        collisions.Add(collision.Collision);
                    }
                }
            }

            CollisionStructures = collisions.ToArray();
        }

        public IEnemyCollision[] CollisionStructures { get; private set; }

        /// <summary>
        /// Resets the enemy for usage in pools.
        /// </summary>
        public virtual void Reset()
        {
            Path = null;
            ResetKillStatus();
            // The backing field is written directly, so no OnDeactivate handler runs during a
            // reset.
            active = false;
            EndLevel = false;
            Controlled = false;
            Killed = false;
            KillRegistered = false;
            Level = null;
            // Properties and components are reset before ResetInternal, so the subclass hook sees
            // the cleared shared state.
            foreach (var prop in properties)
            {
                prop.Value.Reset();
            }
            foreach (var group in components)
            {
                foreach (var comp in group.Value)
                {
                    comp.Reset();
                }
            }
            ResetInternal();
        }

        public virtual void Tick(float dt)
        {
            if (OnTick != null)
            {
                OnTick(dt);
            }
        }

        public void ResetKillStatus()
        {
            hasBeenKilledAlready = false;
        }

        public void Kill()
        {
            // Repeated calls are ignored until ResetKillStatus clears the guard.
            if (hasBeenKilledAlready)
            {
                return;
            }
            hasBeenKilledAlready = true;
            // When any kill handler is attached, switching the enemy off becomes that handler's
            // job, as in a death sequence ending with Active = false; with none attached, the
            // enemy is deactivated at once.
            if (OnKill != null)
            {
                OnKill();
            }
            else
            {
                Active = false;
            }
        }

        public bool DealDamage(int playerIndex, int amount, int collisionIndex)
        {
            // Returns false when no handler is attached; with several handlers, the delegate call
            // returns the last one's result.
            return OnDealDamage != null && OnDealDamage(playerIndex, amount, collisionIndex);
        }

        public void ApplyDamage(Player[] players)
        {
            if (OnApplyDamage != null)
            {
                OnApplyDamage(players);
            }
        }
        
        public void UpdateRenderables()
        {
            if (OnUpdateRenderables != null)
            {
                OnUpdateRenderables();
            }
        }

        public virtual void FinishCreation()
        {
            if (OnFinishCreation != null)
            {
                OnFinishCreation();
            }
        }

        public float GetPlayerEnergyContribution(int index)
        {
            if (OnGetPlayerEnergyContribution != null)
            {
                return OnGetPlayerEnergyContribution(index);
            }
            // With no handler attached, the enemy contributes no energy.
            return 0f;
        }

        public void SetPlayerEnergyContribution(int index, float amount)
        {
            // This is invoked without a null check, so at least one handler must be attached
            // before it is called.
            OnSetPlayerEnergyContribution(index, amount);
        }

        public virtual bool Scored { get { return true; } }

        public virtual Level.Level Level { get; set; }
    }
}
