/*
 * Controls one side wing of a boss as a compound enemy that follows the boss body, carries two
 * turrets and breaks apart in two stages. A StateMachine starting in FullWing moves to DestroyHalf
 * once hit points drop below half. That stage plays an explosion sequence, hides the outer piece
 * and its turret, and settles in HalfWing with smoke and wave fire from the remaining turret.
 * OnKill forces DestroyWing, which plays a second sequence, hides the inner piece and turret, then
 * stops in Destroyed. OnBeginDestroy and OnEndDestroy let the owner react to the start and end of
 * that final sequence.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using System;

namespace DallaLio.Game.Enemies
{
    public class Boss1Wing : CompoundComponentEnemy
    {
        #region Members
        /// <summary>
        /// Half of this, 11000 / 2 = 5500 in integer division, is the threshold at which FullWing
        /// leaves for DestroyHalf.
        /// </summary>
        public readonly int MaxHealth = 11000;

        StateMachine machine;
        Boss1Turret[] turrets;
        SmallRandom rand = SmallRandom.Unique();

        /// <summary>
        /// Local explosion centres of the outer and inner pieces, mirrored by the side sign and
        /// scaled by the same 1.3 factor as every offset here; the states transform them by the
        /// wing's current transform each tick.
        /// </summary>
        Vector2 outerCenter;
        Vector2 innerCenter;

        /// <summary>
        /// Raised at the start and end of DestroyWing; both are null-checked, so subscribing is
        /// optional.
        /// </summary>
        public System.Action OnBeginDestroy;
        public System.Action OnEndDestroy;

        public bool AllowFiring
        {
            get
            {
                // Reports only the first turret's flag; the setter writes every turret, so the two
                // agree unless a turret is set directly.
                return turrets[0].AllowFiring;
            }

            set
            {
                foreach (var t in turrets)
                {
                    t.AllowFiring = value;
                }
            }
        }
        #endregion

        public Boss1Wing(IRenderer renderer, ILoader content, Boss1 parent, bool left)
        {
            // -1 for the left wing mirrors every Y offset below, which also gives its turrets a
            // negative turretSign.
            float sign = left ? -1 : 1;
            outerCenter = new Vector2(0.828597f, sign * 8.61315f) * 1.3f;
            innerCenter = new Vector2(0.184791f, sign * 5.6351f) * 1.3f;
            machine = new StateMachine(this, "FullWing");

            RegisterComponent(new Positionable(this));
            RegisterComponent(new StandardTransform(this));

            // An identity offset keeps the wing at the boss body's own transform.
            RegisterComponent(new MatchParentMovement(this, parent, Matrix.Identity));

            if (left)
            {
                // Inner pieces are registered before outer ones; the states pick pieces by these
                // indices, using 1 when the outer piece is destroyed and 0 for the inner piece.
                RegisterComponent(new TransformedRenderableController(this, content.Load<IRenderable>("Models/Boss1-LeftWingInner")));
                RegisterComponent(new TransformedRenderableController(this, content.Load<IRenderable>("Models/Boss1-LeftWingOuter")));
                RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss1-LeftWingInner", 1, this)));
                RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss1-LeftWingOuter", 1, this)));
            }
            else
            {
                RegisterComponent(new TransformedRenderableController(this, content.Load<IRenderable>("Models/Boss1-RightWingInner")));
                RegisterComponent(new TransformedRenderableController(this, content.Load<IRenderable>("Models/Boss1-RightWingOuter")));
                RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss1-RightWingInner", 1, this)));
                RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss1-RightWingOuter", 1, this)));
            }

            RegisterComponent(new StandardDamageModel(this, 210, hitPoints: MaxHealth));
            RegisterComponent(new RenderableFlasher(this, true));

            // The first smoke point lies nearer the body (Y 3.796) and the second further out (Y
            // 7.2); HalfWing starts the second, and DestroyWing stops it and starts the first.
            RegisterComponent(new SmokeGenerator(this, new Vector3(-0.7f, sign * 3.796f, 0) * 1.3f, GetFirstComponent<Positionable>(), 1.04f, 120));
            RegisterComponent(new SmokeGenerator(this, new Vector3(1.60326f, sign * 7.2f, 0) * 1.3f, GetFirstComponent<Positionable>(), 0.91f, 120));

            FinishRegistration();

            // Built after FinishRegistration with this wing as parent; the first turret sits
            // inboard (Y 6.13) and survives HalfWing, while the outboard one (Y 8.08) is switched
            // off with the outer piece.
            turrets = new Boss1Turret[]
            {
                new Boss1Turret(renderer, content, this, new Vector3(0.118849f, sign * 6.13148f, -0.197696f) * 1.3f),
                new Boss1Turret(renderer, content, this, new Vector3(0.296935f, sign * 8.08142f, -0.151241f) * 1.3f)
            };

            foreach (var t in turrets)
            {
                AddEnemy(t);
            }

            // Turrets are added at construction, but their activation waits until the wing itself
            // is activated.
            OnActivate += delegate ()
            {
                foreach (var t in turrets)
                {
                    ActivateEnemy(t);
                }
            };

            OnTick += delegate (float dt)
            {
                machine.Tick(dt);
            };

            OnKill += delegate ()
            {
                // Death jumps to DestroyWing from whatever state is current, including the middle
                // of DestroyHalf.
                machine.State = "DestroyWing";
            };
        }

        #region States
        [State]
        void FullWing(StateInfo info)
        {
            info.AddTransition("DestroyHalf", () =>
            {
                var dModel = GetFirstComponent<StandardDamageModel>();
                return dModel.HitPoints < MaxHealth / 2;
            });
        }

        [State]
        void DestroyHalf(StateInfo info)
        {
            // tick, cue and center are per-state locals captured by the handlers; center holds the
            // last tick's position, so OnEnd explodes where the wing last was.
            float tick = 0;
            ICue cue = null;
            Vector3 center = new Vector3();

            info.OnBegin += delegate ()
            {
                AllowFiring = false;
                cue = Level.PlayAsCue("ExplosionLoop");
            };

            info.OnEnd += delegate ()
            {
                Level.StopCue(cue);
                // Spreads the final burst ±0.65 in X and ±4.55 in Y around the outer centre, then
                // hides the outer renderable and collision and deactivates the outboard turret.
                Explode(center, 2.6f, 3.9f, 1.3f, 1.95f, 0.65f, 4.55f, 0.91f, 20, 9, 12);
                var r = GetComponent<TransformedRenderableController>(1);
                r.Renderable.Visible = false;

                var c = GetComponent<CollisionController>(1);
                c.Collision.Active = false;

                turrets[1].Active = false;
            };

            info.OnTick += delegate (float dt)
            {
                // Comparing whole parts before and after adding dt fires a small explosion each
                // time the count crosses an even whole number; at dt 1 that is every second tick,
                // about 40 over the sequence.
                int oldTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                var p = GetFirstComponent<Positionable>();
                center = Vector3.Transform(new Vector3(outerCenter, 0), p.Transform);

                if (oldTick != newTick && newTick % 2 == 0)
                {
                    Level.MakeExplosion(center + new Vector3(rand.NextFloat(-0.6f, 0.6f), rand.NextFloat(-1.8f, 1.8f), 0) * 1.3f, 1.3f, 1.69f, false, rand.NextBool() ? 0 : 2);
                }

                // The sequence lasts 4 * 20 = 80 time units, then the wing enters HalfWing and
                // firing is turned back on.
                if (tick >= 4 * 20)
                {
                    machine.State = "HalfWing";
                    AllowFiring = true;
                }
            };
        }

        [State]
        void HalfWing(StateInfo info)
        {
            info.OnBegin += delegate ()
            {
                var smoker = GetComponent<SmokeGenerator>(1);
                smoker.Activate();
                // The inboard turret gets WavesChance 1, so it fires waves and rearms with the
                // longer wave delay range.
                turrets[0].ShootWaves = true;
            };
        }

        [State]
        void DestroyWing(StateInfo info)
        {
            float tick = 0;
            ICue cue = null;
            Vector3 center = new Vector3();

            info.OnBegin += delegate ()
            {
                var smoker = GetComponent<SmokeGenerator>(1);
                // The outer smoke stops here; the inner smoke starts only when the sequence ends.
                smoker.Deactivate();

                if (OnBeginDestroy != null)
                {
                    OnBeginDestroy();
                }

                AllowFiring = false;
                cue = Level.PlayAsCue("ExplosionLoop");
            };

            info.OnEnd += delegate ()
            {
                Level.StopCue(cue);
                Explode(center, 2.6f, 3.9f, 1.3f, 1.95f, 3.25f, 2.275f, 0.91f, 20, 9, 12);
                var r = GetComponent<TransformedRenderableController>(0);
                r.Renderable.Visible = false;

                var c = GetComponent<CollisionController>(0);
                c.Collision.Active = false;

                turrets[0].Active = false;

                var smoker = GetComponent<SmokeGenerator>(0);
                smoker.Activate();

                if (OnEndDestroy != null)
                {
                    OnEndDestroy();
                }
            };

            info.OnTick += delegate (float dt)
            {
                int oldTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                var p = GetFirstComponent<Positionable>();
                // Same even-crossing rhythm as DestroyHalf, but around the inner centre with a
                // wider X jitter and half the length: 2 * 20 = 40 units, about 20 explosions.
                center = Vector3.Transform(new Vector3(innerCenter, 0), p.Transform);

                if (oldTick != newTick && newTick % 2 == 0)
                {
                    Level.MakeExplosion(center + new Vector3(rand.NextFloat(-2.7f, 2.7f), rand.NextFloat(-1.75f, 1.75f), 0) * 1.3f, 1.3f, 1.95f, false, rand.NextBool() ? 0 : 2);
                }

                if (tick >= 2 * 20)
                {
                    machine.State = "Destroyed";
                }
            };
        }

        [State]
        void Destroyed(StateInfo info)
        {
        }
        #endregion

        #region Functions
        /// <summary>
        /// Stops the inner smoke point that the end of DestroyWing turned on.
        /// </summary>
        public void EndSmoke()
        {
            var smoker = GetComponent<SmokeGenerator>(0);
            smoker.Deactivate();
        }

        /// <summary>
        /// Plays a shockwave and sound at center, scatters explosionCount explosions inside a
        /// ±rangeX by ±rangeY box, then throws debris outward from the centre.
        /// </summary>
        void Explode(Vector3 center, float minSize, float maxSize, float minDebrisSize, float maxDebrisSize, float rangeX, float rangeY, float debrisRange, int explosionCount, int minDebrisCount, int maxDebrisCount)
        {
            Level.GenerateShockwave(center, new Vector3(0, 0, -1), 1.0f, 0.5f, 5.0f, 4f, 20);
            Level.Play("LargeExplosion");

            for (int i = 0; i < explosionCount; i++)
            {
                float x = center.X + rand.NextFloat(-rangeX, rangeX);
                float y = center.Y + rand.NextFloat(-rangeY, rangeY);
                Level.MakeExplosion(new Vector3(x, y, center.Z), minSize, maxSize, false);
            }

            int debrisCount = rand.NextInt(minDebrisCount, maxDebrisCount);
            // Debris rotates through four quadrants from a random start: 0 keeps (+X,+Y), 1 flips
            // X, 2 flips Y and 3 flips both; masking with & 3 wraps 3 back to 0.
            int currentDir = rand.NextInt(4);
            for (int i = 0; i < debrisCount; i++)
            {
                // Abs makes both components positive so the quadrant switch alone decides the
                // signs.
                var offset = Vector3.Abs(new Vector3(rand.NextDirection(), 0) * rand.NextFloat(0.8f, 1.0f));
                switch (currentDir)
                {
                    case 1: offset.X = -offset.X; break;
                    case 2: offset.Y = -offset.Y; break;
                    case 3: { offset.X = -offset.X; offset.Y = -offset.Y; } break;
                    default: break;
                }

                currentDir = (currentDir + 1) & 3;

                // Stretches the offset to the blast box, for example 0.65 * 0.91 ≈ 0.59 in X and
                // 4.55 * 0.91 ≈ 4.14 in Y for the outer piece.
                offset.X *= rangeX * debrisRange;
                offset.Y *= rangeY * debrisRange;

                // The force direction comes from the offset before its random shrink, so debris
                // always moves away from the centre along its spawn direction.
                var force = rand.NextFloat(0.15f, 0.45f) * Vector3.Normalize(offset);
                offset *= rand.NextFloat(0.6f, 1.0f);
                Level.SpawnDebris(offset + center, force, rand.NextFloat(minDebrisSize, maxDebrisSize), 20, 50, rand.NextInt(0, 5));
            }
        }
        #endregion

        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        public override bool Scored
        {
            get
            {
                return false;
            }
        }

        protected override void ResetInternal()
        {
        }
    }
}
