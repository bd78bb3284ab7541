/*
 * Builds a path-following boss that carries two turret sub-enemies and sweeps a purple beam up and
 * down. The constructor wires components, health triggers and turret lifecycle handlers, then
 * creates a StateMachine that idles in Nothing until PathPause reports a pause. A pause enters
 * Charging, which may begin the beam and schedules Firing after BeamChargeTicks. Firing moves the
 * boss along Y toward a target chosen from the players' positions, then schedules Charging again
 * after FireDelay. The machine is driven by the OnTick handler.
 */
using DallaLio.Game.Components;
using ProcyonPlatform.Math;
using DallaLio.Utility;
using DallaLio.Link;
namespace DallaLio.Game.Enemies
{
    /// <summary>
    /// A single boss with 2 turrets and a double cannon on a scion. The cannon charges and locks on before firing.
    /// </summary>
    [DallaLio.Game.Entity(DallaLio.Game.EntityType.Enemy)]
    class Miniboss : DallaLio.Game.Components.CompoundComponentEnemy
    {
        /// <summary>
        /// Multiplier for model-space offsets of the smoke generators, turret mounts and beam
        /// origin, so 1.3 makes them 30% larger.
        /// </summary>
        const float Scale = 1.0F * 1.3f;

        int MinBeamFireTicks = 120;
        int MaxBeamFireTicks = 180;

        float MinBeamFireDistance = 6f; // in each direction
        float MaxBeamFireDistance = 8f;

        int BeamChargeTicks = 30;

        int FireDelay = 20;

        SmallRandom rand = SmallRandom.Unique();

        /// <summary>
        /// When true, Charging begins a new shot every cycle and Firing stops it. When false, the
        /// shot is begun only once, tracked by activated, and Firing never stops it.
        /// </summary>
        bool deactivateBeam = true; // For hard mode.

        StateMachine machine;

        Boss1Turret[] turrets;

        bool activated;

        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        public override float LightningMultiplier
        {
            get { return .5f; }
        }

        protected override void ResetInternal() { }

        public Miniboss(IRenderer renderer, ILoader content)
        {
            float speed = .08f;
            // 200 times 64 gives 12800 hit points, which the health triggers below split into
            // thirds.
            int hitPoints = (100 * 2) * 64;
            float turretEnemyChance = .25f;

            // Medium has no case and keeps the field defaults: a sweep of 6 to 8 units and 30
            // charge ticks. Easy also sets turretEnemyChance to 0, which becomes each turret's
            // WavesChance.
            switch (DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Hard:
                    MinBeamFireDistance = 8;
                    MaxBeamFireDistance = 10;
                    deactivateBeam = false;
                    break;
                case DifficultyLevel.Easy:
                    MinBeamFireDistance = 3;
                    MaxBeamFireDistance = 5;
                    BeamChargeTicks = 60;
                    turretEnemyChance = 0;
                    break;
            }

            RegisterComponent(new Positionable(this));
            RegisterComponent(new PathPause(this, 60, 60));
            RegisterComponent(new PathFollowComponent(this, speed));
            RegisterComponent(new HoverRoll(this, .08f, 5.1f, false));
            RegisterComponent(new RollImpulse(this));

            // The handler reads the machine field only when it runs, so it can be registered
            // before the machine is created at the end of the constructor.
            OnTick += delegate(float dt)
            {
                machine.Tick(dt);
            };

            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new StraightBeamShot(this));
            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Miniboss", 1f, this)));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Miniboss")));
            RegisterComponent(new StandardDamageModel(this, 100 * 5, 1.5f, hitPoints));
            RegisterComponent(new LargeExplosionDeath(this, Vector2.Zero, 6.5f, 5.2f, 10, 23.4f, 20.8f, 26));
            RegisterComponent(new DebrisLaunch(this, Vector2.Zero, 0f, 7f * .05f, 8.19F, 60, 30, 3));
            RegisterComponent(new DebrisLaunch(this, Vector2.Zero, 12f, 7f * .05f, 4.29F, 60, 30, 4));
            RegisterComponent(new DebrisLaunch(this, Vector2.Zero, 54f, 7f * .05f, 6.89F, 60, 30, 1));
            RegisterComponent(new DebrisLaunch(this, Vector2.Zero, 301f, 7f * .05f, 8.19F, 60, 30, 6));
            RegisterComponent(new DebrisLaunch(this, Vector2.Zero, 240f, 7f * .05f, 10.79f, 60, 30, 10));
            RegisterComponent(new RenderableFlasher(this, true));

            RegisterComponent(new SmokeGenerator(this, new Vector3(-.7236f, -4.871f, 0) * Scale, GetFirstComponent<Positionable>(), 1.04f, 120));
            RegisterComponent(new SmokeGenerator(this, new Vector3(1.2418f, 2.383f, 0) * Scale, GetFirstComponent<Positionable>(), 1.04f, 120));
            // Integer division places the triggers at 8533 and 4266 hit points. The first trigger
            // explodes smoke generator 0 with a -15 degree roll, and the second explodes generator
            // 1 with +15.
            RegisterComponent(new HealthTrigger(this, 2 * hitPoints / 3));
            RegisterComponent(new HealthTrigger(this, 1 * hitPoints / 3));
            GetComponent<HealthTrigger>(0).OnTrigger += delegate
            {
                Explode(0, -15f);
            };
            GetComponent<HealthTrigger>(1).OnTrigger += delegate
            {
                Explode(1, 15f);
            };
            
            FinishRegistration();

            // The turrets are built after FinishRegistration and mirrored by the sign of their Y
            // offset, both scaled by Scale. Each gets the same timers and is added as a sub-enemy.
            turrets = new Boss1Turret[] {
                new Boss1Turret(renderer, content, this, new Vector3(-1.0686f, 3.59029f, -0.47752f) * Scale),
                new Boss1Turret(renderer, content, this, new Vector3(-1.0686f, -3.59029f, -0.47752f) * Scale)
            };

            foreach (var t in turrets)
            {
                t.MinSingleTimer = 60;
                t.MaxSingleTimer = 150;
                t.MinWaveTimer = 90;
                t.MaxWaveTimer = 190;

                t.WavesChance = turretEnemyChance;

                AddEnemy(t);
            }

            // The turrets follow the boss's lifecycle: they are activated with it, stop firing
            // when it is killed, and become inactive when it deactivates.
            OnActivate += delegate
            {
                foreach (var t in turrets)
                    ActivateEnemy(t);
            };

            OnKill += delegate
            {
                foreach (var t in turrets)
                    t.AllowFiring = false;
            };

            OnDeactivate += delegate
            {
                foreach (var t in turrets)
                    t.Active = false;
            };


            machine = new StateMachine(this, "Nothing");

            // Assigned with =, so it replaces any earlier handler. Each path pause restarts the
            // charge-and-sweep cycle and lets the turrets fire.
            GetFirstComponent<PathPause>().OnPathPaused = delegate
            {
                machine.State = "Charging";

                foreach (var t in turrets)
                    t.AllowFiring = true;
            };
        }

        /// <summary>
        /// Transforms the chosen smoke generator's local offset into world space with the boss
        /// transform, spawns an explosion there, turns that generator on, and applies a roll
        /// impulse of rollDegrees.
        /// </summary>
        void Explode(int whichGenerator, float rollDegrees)
        {
            SmokeGenerator generator = GetComponent<SmokeGenerator>(whichGenerator);
            Positionable positionable = GetFirstComponent<Positionable>();

            Vector3 smokePosition = Vector3.Transform(generator.Offset, positionable.Transform);
            Level.MakeExplosion(smokePosition, 2.6f, 3.9f, true);
            generator.Activate();

            GetFirstComponent<RollImpulse>().Impulse(rollDegrees, 40);
        }

        [State]
        void Nothing(StateInfo info) { }

        [State]
        void Charging(StateInfo info)
        {
            info.OnBegin = delegate
            {
                StraightBeamShot beam = GetFirstComponent<StraightBeamShot>();
                
                // This always runs on the first Charging because activated starts false. After
                // that it runs only when deactivateBeam is set.
                if (deactivateBeam || !activated)
                {
                    activated = true;
                    beam.BeginShot(BeamColor.Purple, new Vector2(-6.5f, 0) * Scale, new Vector2(-60f * 1f, 0) * 1, BeamChargeTicks, 10000000, 4.55f);
                }

                // Firing follows after the charge time whether or not a new shot was begun.
                machine.DelayedChange("Firing", BeamChargeTicks);
            };
        }

        [State]
        void Firing(StateInfo info)
        {
            float targetY = 0;
            float initialY = 0;
            float tick = 0;
            int targetTicks = 0;

            info.OnBegin = delegate
            {
                tick = 0;

                // positive and negative record whether any player is above or below the boss in Y.
                // With players on both sides, or all level with it, the direction is random;
                // otherwise the sweep heads toward the players.
                bool positive = false;
                bool negative = false;

                Positionable positionable = GetFirstComponent<Positionable>();

                for (int i = 0; i < Level.Players.Length; i++)
                {
                    if (Level.Players[i].Position.Y < positionable.Position.Y)
                        negative = true;

                    if (Level.Players[i].Position.Y > positionable.Position.Y)
                        positive = true;
                }

                float sweepDirection = 1;

                if (positive == negative)
                    sweepDirection = rand.NextBool() ? -1 : 1;
                else if (positive)
                    sweepDirection = 1;
                else
                    sweepDirection = -1;

                // At or beyond the ±15 limits the direction flips back into range, so at Y = -15 a
                // downward sweep becomes upward.
                if (sweepDirection < 0 && positionable.Position.Y <= (-15))
                    sweepDirection = -sweepDirection;

                if (sweepDirection > 0 && positionable.Position.Y >= (15))
                    sweepDirection = -sweepDirection;

                float sweepFraction = rand.NextFloat();

                // One random value drives both duration and distance, so longer sweeps also travel
                // farther. With the defaults, sweepFraction 0.5 gives 150 ticks and 7 units.
                targetTicks = (int)MathHelper.Lerp(MinBeamFireTicks, MaxBeamFireTicks, sweepFraction);
                initialY = positionable.Position.Y;
                // The target is clamped to [-15, 15]. At Y = 13, sweeping up 7 units would give
                // 20, so targetY becomes 15 and the sweep is shorter but keeps its duration.
                targetY = System.Math.Min(15, System.Math.Max(-15, positionable.Position.Y + sweepDirection * MathHelper.Lerp(MinBeamFireDistance, MaxBeamFireDistance, sweepFraction)));
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // lambda grows from 0 toward 1 over targetTicks, which is 120 or more for a
                // fraction in 0..1, so it is never zero. SmoothBoth eases only Y, and X is kept as
                // it is.
                float lambda = tick / targetTicks;
                float y = Math.Interpolation.SmoothBoth(initialY, targetY, lambda);

                Positionable positionable = GetFirstComponent<Positionable>();

                positionable.Position = new Vector2(positionable.Position.X, y);

                // Once the sweep time is up, the beam is stopped only when deactivateBeam is set,
                // and Charging follows after FireDelay ticks.
                if (tick >= targetTicks)
                {
                    if (deactivateBeam)
                    {
                        GetFirstComponent<StraightBeamShot>().StopShot();
                    }

                    machine.DelayedChange("Charging", FireDelay);
                }
            };
        }
    }
}
