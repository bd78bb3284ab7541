using System.Collections.Generic;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// An enemy made of child enemies (wings, turrets, claws, shields). Children added with
    /// AddEnemy share this enemy's level and are initialized, reset and finished with it; each goes
    /// live only when ActivateEnemy queues it. Controlled children are skipped by the level and
    /// ticked here, after this enemy, so they follow its movement of the same tick. What children
    /// do when this enemy dies or deactivates is up to the subclass.
    /// </summary>
    public abstract class CompoundComponentEnemy : ComponentEnemy
    {
        private List<ComponentEnemy> children = new List<ComponentEnemy>();

        protected void AddEnemy(ComponentEnemy child)
        {
            children.Add(child);
        }

        protected void ActivateEnemy(ComponentEnemy child)
        {
            Level.EnqueueEnemy(child);
        }

        public override Level.Level Level
        {
            get { return base.Level; }
            set
            {
                base.Level = value;
                foreach (var child in children)
                {
                    child.Level = value;
                }
            }
        }

        public override void Initialize(Level.Level level)
        {
            base.Initialize(level);
            foreach (var child in children)
            {
                child.Initialize(level);
            }
        }

        public override void Reset()
        {
            base.Reset();
            foreach (var child in children)
            {
                // Controlled is fixed when a child is built (Boss2Claw), so it outlives the reset.
                bool controlled = child.Controlled;
                child.Reset();
                child.Controlled = controlled;
            }
        }

        public override void FinishCreation()
        {
            base.FinishCreation();
            foreach (var child in children)
            {
                child.FinishCreation();
            }
        }

        public override void Tick(float dt)
        {
            base.Tick(dt);
            foreach (var child in children)
            {
                if (child.Active && child.Controlled)
                {
                    child.Tick(dt);
                }
            }
        }
    }
}
