/*
 * Drives the scenery and parts of a three-shielded boss fight. Boss3Background is a string-named
 * state machine: TunnelScrolling slides tunnel models and a curved grid of hex models along x,
 * first at constant speed and then easing to a stop. JustHexes then keeps the hexes animating in
 * place, PoweringDown fades their brightness, and Exploding spins them off one by one. Boss3Center
 * owns three Boss3Shield children and three beams; a shield's death fires its matching beam, and
 * the third death makes the core's invulnerable collision lines damaging. Shields and Boss3Piece
 * copy their pose each tick from values their owner sets.
 */
using System;
using DallaLio.Game.Components;
using DallaLio.Utility;
using Matrix = ProcyonPlatform.Math.Matrix;
using Vector2 = ProcyonPlatform.Math.Vector2;
using Vector3 = ProcyonPlatform.Math.Vector3;
using Vector4 = ProcyonPlatform.Math.Vector4;
using MathHelper = ProcyonPlatform.Math.MathHelper;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Game.Entities;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.Background)]
    class Boss3Background : IBackgroundElement
    {
        /// <summary>
        /// Seeded with a constant. The constructor draws every hex's glow phase, explosion axis and
        /// explosion delay from it.
        /// </summary>
        SmallRandom r = new SmallRandom(192838745);
        const float hexScale = 3f;
        const float distance = 10f;
        const float xHalfAngle = 45f;
        const float yHalfAngle = 35f;

        /// <summary>
        /// Starting values for the mutable brightness fields further down, which PoweringDown fades
        /// from these toward zero.
        /// </summary>
        const float MinBrightness = 0.4f;
        const float MaxBrightness = 1f;

        const float MinGlowBrightness = 0.7f;
        const float GlowMultiplier = 6f;

        const float tunnelScale = 4f;

        /// <summary>
        /// The second backdrop pair and the exit model sit this far along x from the entryway pair,
        /// after the tunnel scale is applied.
        /// </summary>
        const float width = 60;

        IRenderable entryway;
        IRenderable exit;

        /// <summary>
        /// Parallel arrays holding one entry per hex, indexed as y * columns + x.
        /// </summary>
        IRenderable[] hexes;
        Matrix[] hexRotations;
        float[] hexOffsets;

        Vector3[] hexAxes;
        float[] hexAngles;
        int[] hexDelays;
        float[] hexDistances;

        IRenderable backgroundTunnelLeft;
        IRenderable backgroundTunnelRight;

        IRenderable backgroundTunnelLeft2;
        IRenderable backgroundTunnelRight2;

        StateMachine machine;

        // distance offset at the end of this state
        float targetDistance;

        /// <summary>
        /// Float copies of TickCount and slowdownTicks, so the scroll arithmetic stays in float.
        /// </summary>
        float fTickCount;
        float fSlowdownTicks;

        /// <summary>
        /// Distance covered during the linear phase, chosen so that linear plus eased motion lands
        /// exactly on targetDistance. With 214, 1600 and 300 ticks: 2*214*1300/(300+2600) ≈ 191.86.
        /// </summary>
        float startDistance;

        /// <summary>
        /// The scroll position x runs from startX (90) down to 90 - 214 = -124. Adding target (124)
        /// puts the hexes' x translation at exactly 0 once scrolling ends.
        /// </summary>
        const float target = 124;
        const float startX = 90;

        public bool IsFinalStage { get { return false; } }
        public void Notify() { }

        public Boss3Background(IRenderer renderer, ILoader content)
        {
            entryway = content.Load<IRenderable>("Models/ArmadaBoss-Entryway");
            exit = content.Load<IRenderable>("Models/ArmadaBoss-Exit");

            backgroundTunnelLeft = content.Load<IRenderable>("Models/ArmadaBoss-BaseBackdropLeft");
            backgroundTunnelRight = content.Load<IRenderable>("Models/ArmadaBoss-BaseBackdropRight");
            backgroundTunnelLeft2 = content.Load<IRenderable>("Models/ArmadaBoss-BaseBackdropLeft");
            backgroundTunnelRight2 = content.Load<IRenderable>("Models/ArmadaBoss-BaseBackdropRight");

            // These locals shadow the same-named class constants inside the constructor, so the
            // grid uses radius 40 and scale 4.
            const float distance = 40f;
            const float hexScale = 4f;
            const float halfAngle = 1.2217295f;
            const float halfY = 0.7853975f;

            // Worked through: columns = 1 + ceil(2*1.2217*40/12) = 1 + ceil(8.14) = 10. Rows =
            // ceil(62.83/(4*0.866)) = ceil(18.14) = 19, giving 190 hexes.
            int columns = 1 + (int)System.Math.Ceiling(2f * halfAngle * distance / (hexScale * 3f));
            int rows = (int)System.Math.Ceiling(2f * halfY * distance / (hexScale * (float)System.Math.Cos(MathHelper.ToRadians(30f))));

            hexes = new IRenderable[columns * rows];
            hexRotations = new Matrix[columns * rows];
            hexOffsets = new float[columns * rows];
            hexAxes = new Vector3[columns * rows];
            hexAngles = new float[columns * rows];
            hexDelays = new int[columns * rows];
            hexDistances = new float[columns * rows];

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    IRenderable hex = content.Load<IRenderable>("Models/ArmadaBoss-Hex");

                    // Even rows shift by 0.15 rad, half of the 0.3 rad column step (12/40), which
                    // staggers the rows into a hex tiling.
                    float even = (y & 1) == 0 ? 0.15f : 0f;

                    // The hex is scaled and pushed out to radius 40, tilted by its row angle (step
                    // 3.464/40 ≈ 0.087 rad), turned by its column angle, then shifted 12 along z
                    // and scaled by 1.22. This places the grid on a curved shell.
                    Matrix positionTransform = Matrix.CreateScale(hexScale) * Matrix.CreateTranslation(new Vector3(0, 0, distance));
                    Matrix xToRotation = Matrix.CreateRotationY(even - halfAngle + x * hexScale * 3f / distance);
                    Matrix YToRotation = Matrix.CreateRotationX(-halfY + y * hexScale * (float)System.Math.Cos(MathHelper.ToRadians(30f)) / (distance));
                    Matrix backwards = Matrix.CreateTranslation(new Vector3(0, 0, 12f));

                    hexRotations[y * columns + x] = positionTransform * YToRotation * xToRotation * backwards * Matrix.CreateScale(1.22f);

                    hexes[y * columns + x] = hex;

                    int precision = 16;
                    // Picks one of 16 evenly spaced glow phases around a full turn (6.28319). For
                    // example, a draw of 4 gives 4/16*6.28319 ≈ 1.571.
                    hexOffsets[y * columns + x] = (float)r.NextInt(precision) / precision * 6.28319f;
                }
            }

            for (int i = 0; i < hexes.Length; i++)
            {
                hexAngles[i] = 0;
                // Random unit spin axis and a delay that is a multiple of 10 ticks; both are used
                // only by Exploding.
                hexAxes[i] = Vector3.Normalize(new Vector3(r.NextFloat(-1f, 1f), r.NextFloat(-1f, 1f), r.NextFloat(-1f, 1f)));
                hexDelays[i] = r.NextInt(6) * 10;
                hexDistances[i] = 0;
            }

            targetDistance = 214f;

            fTickCount = TickCount;
            fSlowdownTicks = slowdownTicks;

            startDistance = 2f * targetDistance * (fTickCount - fSlowdownTicks) / (fSlowdownTicks + 2f * (fTickCount - fSlowdownTicks));

            // State names are plain strings matching the [State] method names, so renaming a state
            // method means updating every string that names it.
            machine = new StateMachine(this, "TunnelScrolling");
        }

        public void Initialize(Level.Level level) {}
        public void Complete(Level.Level level) {}

        public void TickBackground(float dt)
        {
            // All per-frame work lives in the current state's OnTick handler.
            machine.Tick(dt);
        }

        public void UpdateRenderables()
        {
        }

        /// <summary>
        /// x is the current scroll position. Each call advances the shared glowT clock and rewrites
        /// every hex's transform and shader vectors. Vector1 passes the hex's phase, the clock, and
        /// the current brightness bounds that PoweringDown lowers.
        /// </summary>
        void UpdateHexes(float x, float dt)
        {
            glowT += 0.05f * dt;

            for (int i = 0; i < hexes.Length; i++)
            {
                // The transform is rebuilt from the stored placement on every call. Exploding
                // therefore keeps its progress in hexAngles and hexDistances rather than in the
                // transform.
                hexes[i].Transform = hexRotations[i] * Matrix.CreateTranslation(new Vector3(x + target, 0, 0));
                hexes[i].Vector0 = new Vector4(0.2f, 0, MinGlowBrightness, 0);
                hexes[i].Vector1 = new Vector4(hexOffsets[i], glowT, minBrightness, maxBrightness);
                hexes[i].Vector2 = new Vector4(0.5f * glowMultiplier, 0, MinGlowBrightness * glowMultiplier, MinGlowBrightness);
            }
        }

        /// <summary>
        /// Visibility is switched on at the first scroll tick, not at construction.
        /// </summary>
        bool anyVisible = false;

        /// <summary>
        /// Total scroll length in ticks; the last slowdownTicks of it decelerate.
        /// </summary>
        public const int TickCount = 1600;
        const int slowdownTicks = 300;

        float glowT = 0f;
        /// <summary>
        /// Used only by TunnelScrolling; PoweringDown and Exploding capture their own local
        /// counters of the same name.
        /// </summary>
        float tick = 0f;
        [State]
        void TunnelScrolling(StateInfo info)
        {
            info.OnTick += delegate(float dt)
            {
                if (!anyVisible)
                {
                    foreach (IRenderable hex in hexes)
                    {
                        hex.Visible = true;
                    }
                    entryway.Visible = true;
                    backgroundTunnelLeft.Visible = true;
                    backgroundTunnelRight.Visible = true;
                    backgroundTunnelLeft2.Visible = true;
                    backgroundTunnelRight2.Visible = true;
                    exit.Visible = true;
                    anyVisible = true;
                }

                tick += dt;

                float d;

                // Linear phase: d grows at startDistance/1300 per tick. At tick 650, b = 0.5 and d
                // ≈ 95.93.
                if (tick < fTickCount - fSlowdownTicks)
                {
                    float b = tick / (fTickCount - fSlowdownTicks);
                    d = startDistance * b;
                }
                else if (tick < fTickCount)
                {
                    float b;

                    // Eased phase: the added term's rate is (1 + cos πb)/2 times the linear speed.
                    // It matches that speed at b = 0 and reaches zero at b = 1, where it has added
                    // half of 191.86*300/1300 ≈ 22.14, for 214 in total. At tick 1450, b = 0.5 and
                    // d ≈ 191.86 + 18.12 ≈ 209.98.
                    b = (tick - (fTickCount - fSlowdownTicks)) / (fSlowdownTicks);

                    d = startDistance + (3.14159f * b + (float)System.Math.Sin(3.14159f * b)) / 6.28319f * startDistance * fSlowdownTicks / (fTickCount - fSlowdownTicks);
                }
                else
                {
                    d = targetDistance;
                }

                // x runs from 90 at the start to -124 at the end.
                float x = -d + startX;

                // The second transform carries the second backdrop pair and the exit, width units
                // further along x.
                Matrix transform = Matrix.CreateScale(tunnelScale) * Matrix.CreateTranslation(new Vector3(x, 0, 0));
                Matrix transform2 = Matrix.CreateScale(tunnelScale) * Matrix.CreateTranslation(new Vector3(x + width, 0, 0));

                UpdateHexes(x, dt);

                entryway.Transform = transform;
                backgroundTunnelLeft.Transform = transform;
                backgroundTunnelRight.Transform = transform;
                backgroundTunnelLeft2.Transform = transform2;
                backgroundTunnelRight2.Transform = transform2;
                exit.Transform = transform2;

                // The final tick has already placed everything at targetDistance before the
                // switch.
                if (tick >= TickCount)
                {
                    machine.State = "JustHexes";
                }
            };

            // Hides the tunnel models when leaving this state; the hexes stay visible for the
            // later states.
            info.OnEnd += delegate
            {
                entryway.Visible = false;
                backgroundTunnelLeft.Visible = false;
                backgroundTunnelRight.Visible = false;
                backgroundTunnelLeft2.Visible = false;
                backgroundTunnelRight2.Visible = false;
                exit.Visible = false;
            };
        }

        [State]
        void JustHexes(StateInfo info)
        {
            info.OnTick += delegate(float dt)
            {
                // Holds the hexes at the final scroll position (hex x translation 0) while their
                // glow keeps animating.
                UpdateHexes(startX - targetDistance, dt);
            };
        }

        public void PowerDown()
        {
            // Can be entered from any state; once the fade finishes, PoweringDown returns to
            // JustHexes.
            machine.State = "PoweringDown";
        }

        [State]
        void PoweringDown(StateInfo info)
        {
            // This counter is captured by both delegates. OnBegin zeroes it, so re-entering the
            // state restarts the fade from the beginning.
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;
                // The fade lasts 240 ticks, so at tick 120 the lerp amount is 0.5. Nothing
                // restores the brightness fields afterwards, so JustHexes keeps rendering at the
                // faded values.
                float lerpamount = tick / 240;
                minBrightness = Interpolation.SmoothBoth(MinBrightness, 0, lerpamount);
                maxBrightness = Interpolation.SmoothBoth(MaxBrightness, 0, lerpamount);
                minGlowBrightness = Interpolation.SmoothBoth(MinGlowBrightness, 0, lerpamount);
                glowMultiplier = Interpolation.SmoothBoth(GlowMultiplier, 0, lerpamount);
                UpdateHexes(startX - targetDistance, dt);
                if (tick >= 240)
                {
                    machine.State = "JustHexes";
                }
            };
        }

        float minBrightness = MinBrightness;
        float maxBrightness = MaxBrightness;
        
        float minGlowBrightness = MinGlowBrightness;
        float glowMultiplier = GlowMultiplier;

        public void Explode()
        {
            machine.State = "Exploding";
        }
        
        [State]
        void Exploding(StateInfo info)
        {
            // Counts ticks since the explosion began and is compared against each hex's delay.
            float tick = 0;

            info.OnTick += delegate(float dt)
            {
                tick += dt;
                // UpdateHexes first resets every transform to its resting placement. Each hex past
                // its delay then gets a spin about its own axis and a push along z prepended to
                // that placement. At 0.04 rad and 0.6 units per tick, a hex 100 ticks past its
                // delay has turned 4 rad and moved 60 units.
                UpdateHexes(startX - targetDistance, dt);
                for (int i = 0; i < hexes.Length; i++)
                {
                    if (tick > hexDelays[i])
                    {
                        hexAngles[i] += 0.04f * dt;
                        hexDistances[i] += 0.6f * dt;
                        hexes[i].Transform = Matrix.CreateFromAxisAngle(hexAxes[i], hexAngles[i]) * Matrix.CreateTranslation(new Vector3(0, 0, hexDistances[i])) * hexes[i].Transform;
                    }
                }
                
            };
        }
    }

    public class Boss3Center : CompoundComponentEnemy
    {
        /// <summary>
        /// Set to 9000 in the constructor on Easy, before the damage model reads it.
        /// </summary>
        public readonly int MaxHealth = 20000;

        SmallRandom random = SmallRandom.Unique();

        IRenderable renderable;

        Boss3 parent;
        int myIndex;

        bool beamEnable = true;
        /// <summary>
        /// chargeTime and sustainTime go to each beam shot; restartTime is the period of the timer
        /// that re-fires a beam.
        /// </summary>
        int chargeTime = 60;
        int sustainTime = 180;
        int restartTime = 260;

        public override bool IsSmallEnemy { get { return false; } }
        public override float LightningMultiplier { get { return 0.75f; } }

        public Vector2 Position { get; set; }
        public float Angle { get; set; }

        bool alwaysOn = false;

        public override bool Scored { get { return false; } }

        /// <summary>
        /// Index i pairs beam i, timer i and shields[i]. Each shield is built with the same angle
        /// as its beam: 180, -60 and 60 degrees.
        /// </summary>
        float[] beamAngles = new float[3] { MathHelper.ToRadians(180f), MathHelper.ToRadians(-60f), MathHelper.ToRadians(60f) };

        protected override void ResetInternal() {}

        Boss3Shield[] shields = new Boss3Shield[3];

        public Boss3Center(Boss3 owner, int index, IRenderer renderer, ILoader content)
        {
            if (DifficultyManager.Difficulty == DifficultyLevel.Easy)
            {
                MaxHealth = 9000;
            }

            parent = owner;
            myIndex = index;

            switch (DifficultyManager.Difficulty)
            {
                // On Hard, beams are never re-armed by timers and each shot sustains for a very
                // long time. On Easy, ShootBeam returns at once, so no beam ever fires.
                case DifficultyLevel.Hard:
                    alwaysOn = true;
                    chargeTime = 45;
                    sustainTime = 10000000;
                    break;
                case DifficultyLevel.Medium:
                    break;
                case DifficultyLevel.Easy:
                    beamEnable = false;
                    break;
            }

            RegisterComponent<Positionable>(new Positionable(this));

            this.OnTick += delegate(float dt)
            {
                // Copies the pose that the owner writes into Position and Angle. The core faces
                // (-1, 0) rotated by Angle.
                Positionable pos = GetFirstComponent<Positionable>();

                pos.Position = Position;
                pos.Forward = Vector2.Rotate(new Vector2(-1f, 0), Angle);
            };

            renderable = content.Load<IRenderable>("Models/Boss3-Center");

            RegisterComponent<StandardTransform>(new StandardTransform(this));

            RegisterComponent<RenderableController>(new RenderableController(this, renderable));
            // The first collision set has damage multiplier 0, so the core takes no damage there
            // until HandleShieldDie raises it. The three vulnerable sets take damage at multiplier
            // 1.
            RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss3-Center-Invuln", 0f, this), false));
            RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss3-Center-Vuln1", 1f, this), false));
            RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss3-Center-Vuln2", 1f, this), false));
            RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss3-Center-Vuln3", 1f, this), false));

            RegisterComponent<StraightBeamShot>(new StraightBeamShot(this));
            RegisterComponent<StraightBeamShot>(new StraightBeamShot(this));
            RegisterComponent<StraightBeamShot>(new StraightBeamShot(this));
            RegisterComponent<StandardDamageModel>(new StandardDamageModel(this, 40000, 0f, MaxHealth));
            RegisterComponent<RenderableFlasher>(new RenderableFlasher(this));

            // All three timers use restartTime; each one's OnTimeReached fires its own beam below.
            RegisterComponent<Timer>(new Timer(this, restartTime));
            RegisterComponent<Timer>(new Timer(this, restartTime));
            RegisterComponent<Timer>(new Timer(this, restartTime));

            FinishRegistration();

            shields[2] = new Boss3Shield(this, MathHelper.ToRadians(60), renderer, content);
            shields[0] = new Boss3Shield(this, MathHelper.ToRadians(180), renderer, content);
            shields[1] = new Boss3Shield(this, MathHelper.ToRadians(-60), renderer, content);

            GetComponent<Timer>(0).OnTimeReached += delegate()
            {
                ShootBeam(0);
            };

            GetComponent<Timer>(1).OnTimeReached += delegate()
            {
                ShootBeam(1);
            };

            GetComponent<Timer>(2).OnTimeReached += delegate()
            {
                ShootBeam(2);
            };

            // A shield's death is the first trigger for its beam. ShootBeam then starts timer i,
            // whose firing calls ShootBeam again, repeating every restartTime ticks unless
            // alwaysOn is set.
            shields[0].OnKill += delegate()
            {
                ShootBeam(0);
                HandleShieldDie();
            };

            shields[1].OnKill += delegate()
            {
                ShootBeam(1);
                HandleShieldDie();
            };

            shields[2].OnKill += delegate()
            {
                ShootBeam(2);
                HandleShieldDie();
            };

            foreach (Boss3Shield s in shields)
            {
                AddEnemy(s);
            }

            // Shields are child enemies here, so activation and deactivation are passed on to
            // them.
            OnDeactivate += delegate()
            {
                foreach (Boss3Shield shield in shields)
                {
                    shield.Active = false;
                }
            };

            OnActivate += delegate()
            {
                foreach (Boss3Shield shield in shields)
                {
                    ActivateEnemy(shield);
                }
            };

            OnApplyDamage += delegate(Player[] players)
            {
                if (GetFirstComponent<StandardDamageModel>().HitPoints <= 0)
                {
                    // Walks collision controllers by index until GetComponent returns null. It
                    // zeroes every multiplier once hit points reach zero, so further hits deal no
                    // damage.
                    for (int i = 0; ; i++)
                    {
                        CollisionController cc = GetComponent<CollisionController>(i);

                        if (cc == null)
                            break;

                        cc.Collision.DamageMultiplier = 0;
                    }
                }
            };
        }

        /// <summary>
        /// Returns the shields' combined hit points as a fraction of their combined maximum. For
        /// example, 4000, 2000 and 0 give 6000/12000 = 0.5.
        /// </summary>
        public float GetShieldHealths()
        {
            float total = 0f;
            float max = 0f;

            foreach (Boss3Shield shield in shields)
            {
                total += shield.GetFirstComponent<StandardDamageModel>().HitPoints;
                max += shield.MaxHealth;
            }

            return total / max;
        }
        
        /// <summary>
        /// Shields are built with damage multiplier 0, so they take no damage until this is called.
        /// </summary>
        public void EnableDamage()
        {
            foreach (Boss3Shield shield in shields)
            {
                shield.EnableDamage();
            }
        }

        public void ShootBeam(int i)
        {
            if (!beamEnable)
                return;

            // Rotating (1, 0) by beamAngles[i] gives the beam's start and end offsets, 2.7 and
            // 9.3*1.3/1.1 ≈ 10.99 along that direction.
            StraightBeamShot beam = GetComponent<StraightBeamShot>(i);

            Vector2 direction = Vector2.Rotate(new Vector2(1f, 0f), beamAngles[i]);

            beam.BeginShot(BeamColor.Purple, direction * 2.7f, direction * 9.3f * 1.3f / 1.1f, chargeTime, sustainTime, 1.6f);

            if (!alwaysOn)
            {
                GetComponent<Timer>(i).Start();
            }
        }

        public void StopBeam(int i)
        {
            // The timer is stopped first so it cannot call ShootBeam again after the shot ends.
            GetComponent<Timer>(i).Stop();

            GetComponent<StraightBeamShot>(i).StopShot();
        }

        public void StopAllBeams()
        {
            for (int i = 0; i < 3; i++)
            {
                StopBeam(i);
            }
        }

        /// <summary>
        /// Counts shield deaths; ResetInternal is empty, so nothing here sets it back.
        /// </summary>
        int died = 0;
        private void HandleShieldDie()
        {
            died += 1;
            // Only at exactly the third death does the first, invulnerable collision set become
            // damaging.
            if (died == 3)
            {
                GetFirstComponent<CollisionController>().Collision.DamageMultiplier = 1f;
            }
        }
    }

    public class Boss3Piece : ComponentEnemy
    {
        public Component.ComponentTrigger OnEnergized;
        public Component.ComponentTrigger OnDeenergized;

        SmallRandom random = SmallRandom.Unique();

        IRenderable renderable;

        Boss3 parent;
        int myIndex;

        public override bool IsSmallEnemy { get { return false; } }

        /// <summary>
        /// Set by the owner; the tick handler copies it into the Positionable component every tick.
        /// </summary>
        public Matrix Transform { get; set; }

        protected override void ResetInternal() {}

        public override bool Scored { get { return false; } }

        public Boss3Piece(Boss3 owner, int index, IRenderer renderer, ILoader content)
        {
            parent = owner;
            myIndex = index;

            RegisterComponent<Positionable>(new Positionable(this));

            this.OnTick += delegate(float dt)
            {
                Positionable pos = GetFirstComponent<Positionable>();

                pos.Transform = Transform;
            };

            renderable = content.Load<IRenderable>("Models/Boss3-Claw");

            RegisterComponent<RenderableController>(new RenderableController(this, renderable));
            // Damage multiplier 0: the claw's collision lines take no damage.
            RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss3-Claw", 0f, this), false));

            FinishRegistration();
        }
    }

    public class Boss3Shield : ComponentEnemy
    {
        /// <summary>
        /// Summed with the other shields' values by Boss3Center.GetShieldHealths.
        /// </summary>
        public readonly int MaxHealth = 4000;

        SmallRandom random = SmallRandom.Unique();

        public Component.ComponentTrigger OnEnergized;
        public Component.ComponentTrigger OnDeenergized;

        public override bool IsSmallEnemy { get { return false; } }

        public override bool Scored { get { return false; } }

        protected override void ResetInternal() {}

        public void EnableDamage()
        {
            GetFirstComponent<CollisionController>().Collision.DamageMultiplier = 1f;
        }

        public Boss3Shield(Boss3Center owner, float angle, IRenderer renderer, ILoader content)
        {
            if (DifficultyManager.Difficulty == DifficultyLevel.Easy)
            {
                MaxHealth = 4000;
            }

            RegisterComponent<Positionable>(new Positionable(this));

            // Follows the owner's position and points along the owner's Angle plus this shield's
            // fixed angle offset.
            this.OnTick += delegate(float dt)
            {
                Positionable pos = GetFirstComponent<Positionable>();

                pos.Position = owner.Position;
                pos.Forward = Vector2.Rotate(new Vector2(1f, 0), owner.Angle + angle);
            };

            RegisterComponent<StandardTransform>(new StandardTransform(this));
            RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/Boss3-Shield")));
            // Built at damage multiplier 0; Boss3Center.EnableDamage later raises it to 1.
            RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss3-Shield", 0f, this), false));
            RegisterComponent<StandardDamageModel>(new StandardDamageModel(this, 300, 1f, MaxHealth));
            RegisterComponent<RenderableFlasher>(new RenderableFlasher(this));
            RegisterComponent<MultiExplosion>(new MultiExplosion(this, new Vector2(-0.788577f, -1.36f) * 1.6f, 0, 6, 5, 1, 0, 2f, 2f, 0.5f, 0.9f, 2f, 3f, 5f, 4f, 20));

            FinishRegistration();
        }
    }
}
