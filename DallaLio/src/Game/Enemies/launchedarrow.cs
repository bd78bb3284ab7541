/*
 * Implements an enemy that flies straight from a given origin for a set number of ticks and then
 * switches to homing. A StateMachine, ticked from OnTick, moves through Nothing, Launching and
 * Homing, whose names match the [State] methods below. Launch must be called to set the position,
 * heading and duration and to enqueue the arrow in the Level. Until then the machine stays in
 * Nothing, and HomingMovement and OffscreenDeactivate are only switched on when Homing begins.
 */
using System.Linq;
using DallaLio.Game.Components;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using ProcyonPlatform;
using DallaLio.Link;

namespace DallaLio.Game.Enemies
{
    /// <summary>
    /// An arrow that is fired from a mirror. Flies straight for a while, then homes towards the players.
    /// </summary>
    [DallaLio.Game.Entity(DallaLio.Game.EntityType.Enemy, 40)]
    public class LaunchedArrow : ComponentEnemy
    {
        /// <summary>
        /// Straight-line speed during Launching, scaled by dt. It is also reused as the hard-mode
        /// choice for turnSpeed.
        /// </summary>
        private const float speed = 0.35f;
        private StateMachine machine;
        /// <summary>
        /// Stored as a float so it can be counted down by fractional dt values.
        /// </summary>
        private float launchTicks;

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        /// <summary>
        /// Launches the arrow in the given direction from the given starting point.
        /// The arrow launches for the given amount of ticks.
        /// </summary>
        public void Launch(Vector2 origin, Vector2 direction, int launchTicks)
        {
            this.launchTicks = launchTicks;

            Positionable positionable = GetFirstComponent<Positionable>();
            positionable.Position = origin;
            positionable.Forward = direction;
            // Setting the state here overwrites any earlier one, so an arrow that is launched
            // again restarts from Launching.
            machine.State = "Launching";
            Level.EnqueueEnemy(this);
        }

        protected override void ResetInternal()
        {
            // Returns the StateMachine that was created with start state Nothing.
            machine.Reset();
        }

        public LaunchedArrow(IRenderer renderer, ILoader content)
        {
            machine = new StateMachine(this, "Nothing");

            int hitPoints = 50;
            float turnSpeed = DifficultyManager.GetSpeed(.2f, .25f, speed);
            float turnSteering = DifficultyManager.GetSpeed(.06f, .06f, .07f);

            RegisterComponent(new Positionable(this));
            RegisterComponent(new HomingMovement(this, turnSpeed, turnSteering, 5f));
            RegisterComponent(new ConstantRoll(this, .1f));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new OffscreenDeactivate(this, 2f));
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Arrow", 1f, .7f, this)));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Arrow")));
            RegisterComponent(new SmokeTrail(this, new Vector3(.33f, 0, 0), 0, .6f, .7f, 20, true, false));
            RegisterComponent(new StandardDamageModel(this, 10, .045f, hitPoints));
            RegisterComponent(new SimpleExplosionDeath(this, 2f, 2.2f));
            RegisterComponent(new DebrisLaunch(this, Vector2.Zero, 0f, turnSpeed, 3.3f, 20, 10, 0));
            RegisterComponent(new RenderableFlasher(this));

            // All per-tick behaviour of the states runs through this handler.
            OnTick += delegate(float dt)
            {
                machine.Tick(dt);
            };

            FinishRegistration();
        }

        [State]
        void Nothing(StateInfo info) { }

        [State]
        void Launching(StateInfo info)
        {
            info.OnBegin = delegate { };
            info.OnTick = delegate(float dt)
            {
                Positionable positionable = GetFirstComponent<Positionable>();
                // Moves along Forward by speed * dt, so with dt = 1 the arrow covers 0.35 units
                // per tick.
                positionable.Position += positionable.Forward * speed * dt;

                // With launchTicks 30 and dt 1, the arrow switches to Homing on the 30th tick. A
                // value of 0 or less switches on the first tick.
                launchTicks -= dt;
                if (launchTicks <= 0)
                    machine.State = "Homing";
            };
        }

        [State]
        void Homing(StateInfo info)
        {
            info.OnBegin = delegate
            {
                // Both components are switched on only here, at the end of the straight launch
                // phase.
                GetFirstComponent<HomingMovement>().Active = true;
                GetFirstComponent<OffscreenDeactivate>().Active = true;
            };
        }
    }
}
