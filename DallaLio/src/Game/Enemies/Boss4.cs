/*
 * Drives a multi-part boss: a core, a back piece and two wings with their own collision lines, two
 * child turrets, four beam emitters and a homing gun, all registered as components. Two state
 * machines, ticked Main then Attack from one handler, split the work. Main runs arrival, the phase
 * 1 volley loop, a break-apart transition, phase 2 spinning moves and charges, and the death
 * sequence, while Attack runs beams or homing fire and is switched by Main states. Difficulty,
 * read once in the constructor, tunes counts, delays and speeds, and hit point thresholds end the
 * phases.
 */
using DallaLio.Game.Components;
using DallaLio.Game.Entities;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.UI;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.Enemy)]
    class Boss4 : CompoundComponentEnemy
    {
        private float angle, spinSpeed;
        /// <summary>
        /// Hit point thresholds compared with StandardDamageModel.HitPoints, out of the 60000
        /// maximum set in the constructor. Below 30000 the Attack machine goes to solid beams, and
        /// below 20000 the Main machine leaves phase 1. The solid-beam threshold is the higher one,
        /// so it is crossed no later than the phase 2 one.
        /// </summary>
        private int SolidBeamsHealth = 30000, Phase2Health = 20000;
        /// <summary>
        /// Spin rates in radians that Spin adds to angle per unit of dt. At pi/60 a full turn takes
        /// 120 units, and at pi/15 it takes 30.
        /// </summary>
        private float SlowSpinSpeed = MathHelper.Pi / 60f, FastSpinSpeed = MathHelper.Pi / 15f;
        /// <summary>
        /// Counts and timings for the attack script. These are defaults, and the constructor's
        /// difficulty switch overwrites some of them before any state reads them.
        /// </summary>
        private int ShotLoopCount = 5, TurretShotCount = 3, FrontHomingFireCount = 10,
            FrontHomingFireDelay = 40, SpinningHomingDelay = 20, BeamChargeTime = 60,
            SpinUpTime = 190, RammingTime = 45, ReturningTime = 90;

        private DifficultyLevel difficulty;
        private BossHud myHud;
        private Boss1Turret[] turrets;
        private IRenderer renderer;
        private const float MovementSpeed = 0.0025f;
        /// <summary>
        /// mainMachine runs the phase script and attackMachine runs beams or homing fire beside it.
        /// The third argument names the state each one starts in, Arriving and AttackNothing.
        /// </summary>
        private StateMachine mainMachine, attackMachine;
        /// <summary>
        /// Position saved when a charge begins, so Phase2ChargeReturn can fly back to it.
        /// </summary>
        private Vector2 chargeOrigin = new Vector2();
        /// <summary>
        /// Moves left in the current phase 2 cycle. Phase2CycleBegin sets it to 6, and each entry
        /// to Phase2Movement lowers it by one.
        /// </summary>
        private int cycle;
        /// <summary>
        /// Handles for the indefinite rumbles that Dying starts on indices 0 and 1. They are kept
        /// so the final blast can remove them.
        /// </summary>
        private IRumbleItem[] rumbles = new IRumbleItem[2];
        private SmallRandom rand = SmallRandom.Unique();
        /// <summary>
        /// Looping explosion cue started when Dying begins and stopped at the final blast.
        /// </summary>
        private ICue explodeLoop;

        public override bool IsSmallEnemy { get { return false; } }
        public override float LightningMultiplier { get { return 0.4f; } }

        /// <summary>
        /// Reads the difficulty and tunes the timing fields. It then registers components in a
        /// fixed order, creates the turrets, and wires the tick, activation and kill handlers.
        /// </summary>
        public Boss4(IRenderer renderer, ILoader content)
        {
            this.renderer = renderer;
            // Speed handed to the HomingBulletShot. It stays 0.22 except on Easy (0.17) and Hard
            // (0.4).
            float bulletSpeed = 0.22f;
            mainMachine = new StateMachine(this, "Main", "Arriving");
            attackMachine = new StateMachine(this, "Attack", "AttackNothing");

            difficulty = DifficultyManager.Difficulty;
            myHud = new BossHud(renderer, content);
            myHud.Health = 1f;
            // Both HUD updates divide current hit points by this value, so at 30000 HP the bar
            // shows 0.5. It is also passed to StandardDamageModel below.
            int maxHealth = 60000;
            // Settings not assigned in a case keep their field defaults. For example, Medium keeps
            // ShotLoopCount 5 and TurretShotCount 3 but raises FrontHomingFireDelay from 40 to 60.
            switch (difficulty)
            {
                case DifficultyLevel.Easy:
                    FrontHomingFireCount = 5;
                    FrontHomingFireDelay = 130;
                    bulletSpeed = 0.17f;
                    SpinningHomingDelay = 90;
                    BeamChargeTime = 60 * 3;
                    RammingTime = 40 * 3;
                    ReturningTime = 60 * 3;
                    break;
                case DifficultyLevel.Medium:
                    FrontHomingFireDelay = 60;
                    SpinningHomingDelay = 35;
                    RammingTime = 70;
                    ReturningTime = 150;
                    break;
                case DifficultyLevel.Hard:
                    bulletSpeed = 0.4f;
                    TurretShotCount = 2;
                    ShotLoopCount = 4;
                    SpinUpTime = 120;
                    break;
            }

            // Components are later fetched by type and index, so this registration order matters.
            // The phase transition treats TransformedRenderableController 0, 1 and 2 as back, left
            // wing and right wing, and it leaves CollisionController 0, the core's, active.
            RegisterComponent(new Positionable(this));
            RegisterComponent(new WeaveMovement(this, MovementSpeed, new Vector2(36f, 0f), 0.2f, 1.1f, new Vector2(8f, 0f), 240));
            RegisterComponent(new MovePointMovement(this));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new WeavePause(this, 50, 30));

            OnTick += dt =>
            {
                int hp = GetFirstComponent<StandardDamageModel>().HitPoints;
                myHud.Health = (float)hp / maxHealth;
            };

            RegisterComponent(new RenderableController(this,
                content.Load<IRenderable>("Models/Boss4-Core")));
            RegisterComponent(new TransformedRenderableController(this,
                content.Load<IRenderable>("Models/Boss4-Back")));
            RegisterComponent(new TransformedRenderableController(this,
                content.Load<IRenderable>("Models/Boss4-LeftWing")));
            RegisterComponent(new TransformedRenderableController(this,
                content.Load<IRenderable>("Models/Boss4-RightWing")));
            RegisterComponent(new CollisionController(this,
                new EnemyCollisionLines(content, "Collision/Boss4-Core", 1f, this)));
            RegisterComponent(new CollisionController(this,
                new EnemyCollisionLines(content, "Collision/Boss4-Back", 0f, this)));
            RegisterComponent(new CollisionController(this,
                new EnemyCollisionLines(content, "Collision/Boss4-LeftWing", 0f, this)));
            RegisterComponent(new CollisionController(this,
                new EnemyCollisionLines(content, "Collision/Boss4-RightWing", 0f, this)));
            // Four beam emitters, fetched later by index through GetBeam. The outer pattern uses 0
            // and 1, and the full pattern uses all four.
            RegisterComponent(new StraightBeamShot(this, true));
            RegisterComponent(new StraightBeamShot(this, true));
            RegisterComponent(new StraightBeamShot(this, true));
            RegisterComponent(new StraightBeamShot(this, true));
            // The single homing gun, which FireFrontHoming uses for both the phase 1 homing volley
            // and the HomingFire attack state.
            RegisterComponent(new HomingBulletShot(this, new Vector2(), bulletSpeed, 0f, -2.7583f));
            RegisterComponent(new StandardDamageModel(this, 80000, 0f, maxHealth));
            RegisterComponent(new RenderableFlasher(this));
            FinishRegistration();

            // Two turrets at mirrored Y offsets, scaled by 2 like the beam offsets. Firing is
            // switched off on them, and the phase 1 states trigger their shots through FireAimed
            // and FireWave. They are added as child enemies and activated with the boss.
            turrets = new Boss1Turret[] { 
                new Boss1Turret(renderer, content, this, new Vector3(0.36774f, 3.38709f, -0.193053f) * 2f),
                new Boss1Turret(renderer, content, this, new Vector3(0.36774f, -3.38709f, -0.193053f) * 2f) 
            };
            foreach (Boss1Turret t in turrets)
            {
                t.AllowFiring = false;
                AddEnemy(t);
            }

            // On activation the boss music starts and the HUD layer is pushed. The HUD is ticked
            // once with zero dt before it is made visible.
            OnActivate += () =>
            {
                Level.PrepareMusic("Boss");
                Level.PlayMusic("Boss");
                LayerManager.Push(myHud);
                myHud.Tick(0f);
                myHud.IsVisible = true;
            };

            // Looked up once, after registration is finished, and captured by the tick handler
            // below.
            StandardDamageModel sdm = GetFirstComponent<StandardDamageModel>();
            // Main is ticked before Attack, so any Attack state that a Main state sets is already
            // in place when Attack ticks.
            OnTick += (float dt) =>
                {
                    mainMachine.Tick(dt);
                    attackMachine.Tick(dt);

                    myHud.Health = (float)sdm.HitPoints / maxHealth;
                };

            OnActivate += () =>
            {
                foreach (Boss1Turret t in turrets)
                    ActivateEnemy(t);
            };
            // Killing the boss only switches the Main machine to DeathStart. The death sequence
            // then runs through Dying and FlareDown to Dead.
            OnKill += () => mainMachine.State = "DeathStart";
        }

        /// <summary>
        /// Returns the i-th StraightBeamShot. DeactivateBeams relies on this returning null past
        /// the last beam.
        /// </summary>
        private StraightBeamShot GetBeam(int i) { return GetComponent<StraightBeamShot>(i); }
        private void FireTurretsAimed() { foreach (Boss1Turret t in turrets) t.FireAimed(); }
        private void FireTurretsWave() { foreach (Boss1Turret t in turrets) t.FireWave(); }
        /// <summary>
        /// Fires one homing bullet with a random spread of up to 3 degrees either side.
        /// </summary>
        private void FireFrontHoming()
        {
            GetFirstComponent<HomingBulletShot>().Fire(1, 500 * 2, MathHelper.ToRadians(rand.NextFloat(-3, 3)));
        }

        /// <summary>
        /// Starts beams 0 and 1 from mirrored wing offsets, tilted by -1 and +1 degree. The charge
        /// time comes from BeamChargeTime: 60 by default, 180 on Easy.
        /// </summary>
        private void ActivateOuterBeams()
        {
            GetBeam(0).BeginShot(BeamColor.Purple, new Vector2(-0.531f, 3.212f) * 2f,
                MathHelper.ToRadians(-1), 50, BeamChargeTime, (int)1e9, 2.3f);
            GetBeam(1).BeginShot(BeamColor.Purple, new Vector2(-0.531f, -3.212f) * 2f,
                MathHelper.ToRadians(1), 50, BeamChargeTime, (int)1e9, 2.3f);
        }
        /// <summary>
        /// Starts all four beams in dark purple: two outer beams tilted by 2 degrees and two
        /// straight inner beams. On Hard each offset sits 0.4 closer to the centreline before the
        /// factor of 2, for example 3.212 instead of 3.612 for beam 0.
        /// </summary>
        private void ActivateFullBeams()
        {
            if (difficulty == DifficultyLevel.Hard)
            {
                GetBeam(0).BeginShot(BeamColor.DarkPurple, new Vector2(-0.531f, 3.212f) * 2f,
                    MathHelper.ToRadians(-2), 50, BeamChargeTime, (int)1e9, 2.3f);
                GetBeam(1).BeginShot(BeamColor.DarkPurple, new Vector2(-0.131f, 2.212f) * 2f,
                    MathHelper.ToRadians(0), 50, BeamChargeTime, (int)1e9, 2.9f);
                GetBeam(2).BeginShot(BeamColor.DarkPurple, new Vector2(-0.531f, -3.212f) * 2f,
                    MathHelper.ToRadians(2), 50, BeamChargeTime, (int)1e9, 2.3f);
                GetBeam(3).BeginShot(BeamColor.DarkPurple, new Vector2(-0.131f, -2.212f) * 2f,
                    MathHelper.ToRadians(0), 50, BeamChargeTime, (int)1e9, 2.9f);
            }
            else
            {
                GetBeam(0).BeginShot(BeamColor.DarkPurple, new Vector2(-0.531f, 3.612f) * 2f,
                    MathHelper.ToRadians(-2), 50, BeamChargeTime, (int)1e9, 2.3f);
                GetBeam(1).BeginShot(BeamColor.DarkPurple, new Vector2(-0.131f, 2.612f) * 2f,
                    MathHelper.ToRadians(0), 50, BeamChargeTime, (int)1e9, 2.9f);
                GetBeam(2).BeginShot(BeamColor.DarkPurple, new Vector2(-0.531f, -3.612f) * 2f,
                    MathHelper.ToRadians(2), 50, BeamChargeTime, (int)1e9, 2.3f);
                GetBeam(3).BeginShot(BeamColor.DarkPurple, new Vector2(-0.131f, -2.612f) * 2f,
                    MathHelper.ToRadians(0), 50, BeamChargeTime, (int)1e9, 2.9f);
            }
        }
        /// <summary>
        /// Stops every registered beam by walking indices from 0 until GetBeam returns null. It
        /// therefore covers all four beams whether the outer or the full pattern was started.
        /// </summary>
        private void DeactivateBeams()
        {
            for (int i = 0; ; i++)
            {
                StraightBeamShot sbs = GetBeam(i);
                if (sbs == null)
                    break;
                sbs.StopShot();
            }
        }

        protected override void ResetInternal()
        {

        }

        /// <summary>
        /// Idle state for the Attack machine. It is used at start, in the phase transition, near
        /// the end of each phase 2 cycle and on death.
        /// </summary>
        [State("Attack")]
        private void AttackNothing(StateInfo info) { }
        /// <summary>
        /// Opening beam state. Except on Easy it schedules BeamFiring after a delay of 360. On Easy
        /// nothing is scheduled, so the beams stay off until hit points fall below
        /// SolidBeamsHealth.
        /// </summary>
        [State("Attack")]
        private void BeamBegin(StateInfo info)
        {
            info.AddTransition("BeamSolid", () => 
                GetFirstComponent<StandardDamageModel>().HitPoints < SolidBeamsHealth);
            info.OnBegin = () =>
            {
                if (difficulty != DifficultyLevel.Easy)
                    attackMachine.DelayedChange("BeamFiring", 60 * 6);
            };
        }
        /// <summary>
        /// BeamFiring and BeamDeactivate alternate: outer beams on, a delayed change of 300 to
        /// BeamDeactivate, beams off, then a delayed change of 120 back here. All three beam states
        /// carry the same BeamSolid transition, so dropping below 30000 HP cuts in at any point of
        /// the cycle.
        /// </summary>
        [State("Attack")]
        private void BeamFiring(StateInfo info)
        {
            info.AddTransition("BeamSolid", () =>
                GetFirstComponent<StandardDamageModel>().HitPoints < SolidBeamsHealth);
            info.OnBegin = () =>
            {
                ActivateOuterBeams();
                attackMachine.DelayedChange("BeamDeactivate", 60 * 5);
            };
        }
        [State("Attack")]
        private void BeamDeactivate(StateInfo info)
        {
            info.AddTransition("BeamSolid", () =>
                GetFirstComponent<StandardDamageModel>().HitPoints < SolidBeamsHealth);
            info.OnBegin = () =>
            {
                DeactivateBeams();
                attackMachine.DelayedChange("BeamFiring", 60 * 2);
            };
        }
        /// <summary>
        /// Beams stay on as long as this state lasts: outer beams only on Easy, all four otherwise.
        /// OnEnd stops them when the Attack machine is switched to AttackNothing at the phase
        /// transition or on death.
        /// </summary>
        [State("Attack")]
        private void BeamSolid(StateInfo info)
        {
            info.OnBegin = () =>
            {
                if (difficulty == DifficultyLevel.Easy)
                    ActivateOuterBeams();
                else
                    ActivateFullBeams();
            };
            info.OnEnd = () => DeactivateBeams();
        }
        /// <summary>
        /// Fires one homing bullet per tick, then puts the Attack machine to sleep for
        /// SpinningHomingDelay (20 by default, 35 on Medium, 90 on Easy). This gives a steady
        /// stream during phase 2 moves.
        /// </summary>
        [State("Attack")]
        private void HomingFire(StateInfo info)
        {
            info.OnTick = (dt) =>
            {
                FireFrontHoming();
                attackMachine.Sleep(SpinningHomingDelay);
            };
        }

        /// <summary>
        /// Polls WeaveMovement until it reports arrival, then starts the phase 1 loop and the beam
        /// cycle together.
        /// </summary>
        [State("Main")]
        private void Arriving(StateInfo info)
        {
            info.OnTick += dt =>
            {
                WeaveMovement movement = GetFirstComponent<WeaveMovement>();
                if (movement.Arrived)
                {
                    mainMachine.State = "Phase1Begin";
                    attackMachine.State = "BeamBegin";
                }
            };
        }
        /// <summary>
        /// Pass-through that enters the turret volley at the start of phase 1.
        /// </summary>
        [State("Main")]
        private void Phase1Begin(StateInfo info)
        {
            info.OnBegin = () => { mainMachine.State = "Phase1TurretShot"; };
        }
        /// <summary>
        /// Fires turret volleys in bursts. On Medium burst is 5 and shot is 3*2 = 6, so six ticks
        /// alternate turrets (shot 6, 5, …, 1 gives index 0, 1, 0, 1, 0, 1) with sleep 10. A random
        /// turret then fires a wave, shot resets to 6 and that pause grows to 100. After the fifth
        /// burst the state schedules Phase1WaveShot instead of sleeping.
        /// </summary>
        [State("Main")]
        private void Phase1TurretShot(StateInfo info)
        {
            // Every phase 1 state carries this check, so the transition can start at any point of
            // the turret, wave and homing loop.
            info.AddTransition("PhaseTransitionStart", () =>
                GetFirstComponent<StandardDamageModel>().HitPoints < Phase2Health);

            int shot = 0, burst = 0;
            info.OnBegin = () =>
                {
                    burst = ShotLoopCount;
                    shot = TurretShotCount;
                    if (difficulty != DifficultyLevel.Easy)
                        shot *= 2;
                };
            info.OnTick = (dt) =>
            {
                int sleep = 10;
                // Easy fires both turrets together on each tick, 30 apart, for three ticks per
                // burst, and never adds the wave shot.
                if (difficulty == DifficultyLevel.Easy)
                {
                    FireTurretsAimed();
                    sleep = 30;
                }
                else
                {
                    turrets[shot % 2].FireAimed();
                }
                shot--;
                // burst only drops here, so the burst == 0 check below succeeds only on the tick
                // that ends the last burst.
                if (shot == 0)
                {
                    if (difficulty != DifficultyLevel.Easy)
                        turrets[rand.NextInt(2)].FireWave();

                    shot = TurretShotCount;
                    if (difficulty != DifficultyLevel.Easy)
                        shot *= 2;
                    burst--;
                    sleep += 60 + 30;
                }
                if (burst == 0)
                    mainMachine.DelayedChange("Phase1WaveShot", sleep);
                else
                    mainMachine.Sleep(sleep);
            };
        }
        /// <summary>
        /// Both turrets fire a wave, except on Easy where one random turret does. The homing volley
        /// starts after a delay of 120.
        /// </summary>
        [State("Main")]
        private void Phase1WaveShot(StateInfo info)
        {
            info.AddTransition("PhaseTransitionStart", () =>
                GetFirstComponent<StandardDamageModel>().HitPoints < Phase2Health);
            info.OnBegin = () =>
            {
                if (difficulty != DifficultyLevel.Easy)
                    FireTurretsWave();
                else
                    turrets[rand.NextInt(2)].FireWave();

                mainMachine.DelayedChange("Phase1Homing", 60 * 2);
            };
        }
        /// <summary>
        /// Fires FrontHomingFireCount homing bullets, one per tick with FrontHomingFireDelay
        /// between them. The pause after the last bullet is doubled before phase 1 loops back to
        /// turret volleys. On Easy that is 5 bullets 130 apart, then 260.
        /// </summary>
        [State("Main")]
        private void Phase1Homing(StateInfo info)
        {
            info.AddTransition("PhaseTransitionStart", () =>
                GetFirstComponent<StandardDamageModel>().HitPoints < Phase2Health);

            int shot = 0;
            info.OnBegin = () =>
                {
                    shot = FrontHomingFireCount;
                };
            info.OnTick = (dt) =>
            {
                FireFrontHoming();
                shot--;
                if (shot == 0)
                    mainMachine.DelayedChange("Phase1TurretShot", 2 * FrontHomingFireDelay);
                else
                    mainMachine.Sleep(FrontHomingFireDelay);
            };
        }

        /// <summary>
        /// Turns off attacks and starts the WeavePause slowdown, then waits until WeavePause
        /// reports Paused. Leaving this state stops WeaveMovement.
        /// </summary>
        [State("Main")]
        private void PhaseTransitionStart(StateInfo info)
        {
            info.AddTransition("PhaseTransitionExploding", () =>
                GetFirstComponent<WeavePause>().Paused);
            info.OnBegin = () =>
                {
                    attackMachine.State = "AttackNothing";
                    GetFirstComponent<WeavePause>().StartSlowdown();
                };
            info.OnEnd = () =>
            {
                GetFirstComponent<WeaveMovement>().Stop();
            };
        }
        /// <summary>
        /// Breaks the boss apart within 70 of tick. The turrets explode and are deactivated, the
        /// back swings to a fixed pose by tick 60 and the wings by tick 70, while explosion sweeps
        /// and fire trails play. At the end every transformed piece is hidden, leaving only the
        /// core renderable, and phase 2 begins.
        /// </summary>
        [State("Main")]
        private void PhaseTransitionExploding(StateInfo info)
        {
            // Half-width of the explosion sweep: up to 60 degrees either side of the +X offset.
            float range = MathHelper.ToRadians(60f);
            CollisionController c;
            float tick = 0f;
            Positionable pos = null;
            TransformedRenderableController back = null, 
                lWing = null, rWing = null;
            Vector3 initialPos = new Vector3();
            float initialRot = 0f;
            Vector3 lTargetPos = new Vector3(-2f, -29f, 15f);
            float lTargetRoll = MathHelper.ToRadians(46f),
                lTargetYaw = MathHelper.ToRadians(114f);
            Vector3 rTargetPos = new Vector3(-1f, 29f, 20f);
            float rTargetRoll = MathHelper.ToRadians(-23f),
                rTargetYaw = MathHelper.ToRadians(-132f);
            // Evaluated when the state is set up, while initialPos is still zero, so its Y is -20
            // wherever the boss is when the state begins.
            Vector3 targetPos = new Vector3(30f, initialPos.Y - 20f, 0f);
            float targetRoll = MathHelper.ToRadians(-30f),
                targetYaw = MathHelper.ToRadians(100f);
            info.OnBegin = () =>
            {
                int i = 1;
                // Starting at 1 leaves the controller at index 0 active, which by the
                // constructor's registration order is the core.
                while ((c = GetComponent<CollisionController>(i)) != null)
                {
                    c.Collision.Active = false;
                    i++;
                }
                foreach (Boss1Turret t in turrets)
                {
                    Level.MakeExplosion(t.GetFirstComponent<Positionable>().GetFullPosition(), 2.0f, 3.0f, false);
                    t.Active = false;
                }
                tick = 0;

                pos = GetFirstComponent<Positionable>();

                // Six small explosions scattered within 0.4 of a point 2.66 along +X from the boss
                // position.
                for (int j = 0; j < 6; j++)
                {
                    Level.MakeExplosion(new Vector3(
                        pos.Position + new Vector2(2.66f, 0f) +
                        rand.NextDirection() * 0.4f, 0f), 0.5f, 1f, false);
                }
                Level.Play("LargeExplosion");
                for (int j = 0; j < 2; j++)
                    ProcyonContext.Rumble.AddRumbleExp(j, 0.2f, 0.5f, 60);

                // These indices follow the constructor's registration order. Overridden is set on
                // all three pieces before OnTick starts writing their BaseTransform.
                back = GetComponent<TransformedRenderableController>(0);
                lWing = GetComponent<TransformedRenderableController>(1);
                rWing = GetComponent<TransformedRenderableController>(2);
                initialPos = new Vector3(pos.Position, 0f);
                initialRot = pos.Roll;

                back.Overridden = true;
                lWing.Overridden = rWing.Overridden = true;
            };
            info.OnTick = (dt) =>
            {
                // oldTick and newTick bracket this frame's advance. The per-tick effects below
                // therefore run once in each frame where tick passes a whole number; for example,
                // 4.7 to 5.3 gives 4 and 5.
                int oldTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                // The back moves on continuous time and reaches its target pose at tick 60.
                float backT = tick / 60f;
                Vector3 backPos = Vector3.Lerp(initialPos, targetPos, backT);
                float backRoll = MathHelper.Lerp(initialRot, targetRoll, backT);
                float backYaw = MathHelper.Lerp(0f, targetYaw, backT);
                back.BaseTransform = Matrix.CreateRotationX(backRoll) * Matrix.CreateRotationZ(backYaw) *
                    Matrix.CreateTranslation(backPos);

                // Wings use the whole tick scaled by 60/70 and divided by 60, which is newTick/70.
                // They move in steps and reach their targets at tick 70.
                const float WingTimeMult = 60f / 70f;
                float wingT = newTick * WingTimeMult / 60f;
                float leftRoll = MathHelper.Lerp(initialRot, lTargetRoll, wingT);
                float rightRoll = MathHelper.Lerp(initialRot, rTargetRoll, wingT);
                float leftYaw = MathHelper.Lerp(0f, lTargetYaw, wingT);
                float rightYaw = MathHelper.Lerp(0f, rTargetYaw, wingT);
                Vector3 leftPos = Vector3.Lerp(initialPos, lTargetPos, wingT);
                Vector3 rightPos = Vector3.Lerp(initialPos, rTargetPos, wingT);
                lWing.BaseTransform = Matrix.CreateRotationX(leftRoll) * Matrix.CreateRotationZ(leftYaw) *
                    Matrix.CreateTranslation(leftPos);
                rWing.BaseTransform = Matrix.CreateRotationX(rightRoll) * Matrix.CreateRotationZ(rightYaw) *
                    Matrix.CreateTranslation(rightPos);

                if (oldTick != newTick)
                {
                    // TriangleStep is 2.5, so the sweep runs on newTick 1 through 24. Each such
                    // tick places four mirrored pairs at newTick/24 of range; newTick 12 gives ±30
                    // degrees, with jitter of up to 1.25 degrees either way.
                    const float TriangleStep = 60f / 24;
                    if (newTick >= 1 && newTick <= 60f / TriangleStep)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            float burstAngle = newTick * TriangleStep / 60f * range;
                            burstAngle += rand.NextFloat(-0.5f, 0.5f) / 60f * TriangleStep * range;
                            Level.MakeExplosion(new Vector3(
                                    pos.Position + Vector2.Rotate(new Vector2(2.66f, 0f), burstAngle),
                                    0f), 0.2f, 0.4f, false);

                            burstAngle = -newTick * TriangleStep / 60f * range;
                            burstAngle += rand.NextFloat(-0.5f, 0.5f) / 60f * TriangleStep * range;
                            Level.MakeExplosion(new Vector3(
                                    pos.Position + Vector2.Rotate(new Vector2(2.66f, 0f), burstAngle),
                                    0f), 0.2f, 0.4f, false);
                        }
                    }

                    // Fire trails start from three points on each wing, transformed by that wing's
                    // current BaseTransform so they move with it. Wings emit through tick 70 and
                    // the back through 60, matching their animation lengths.
                    if (newTick <= 70)
                    { 
                        Vector3 fire1Source = Vector3.Transform(new Vector3(3.25921f, -2.08162f, 0f), lWing.BaseTransform);
                        Vector3 fire2Source = Vector3.Transform(new Vector3(4.04574f, -3.33363f, 0f), lWing.BaseTransform);
                        Vector3 fire3Source = Vector3.Transform(new Vector3(4.83841f, -4.36527f, 0f), lWing.BaseTransform);
                        Vector3 fire1Source2 = Vector3.Transform(new Vector3(3.25921f, 2.08162f, 0f), rWing.BaseTransform);
                        Vector3 fire2Source2 = Vector3.Transform(new Vector3(4.04574f, 3.33363f, 0f), rWing.BaseTransform);
                        Vector3 fire3Source2 = Vector3.Transform(new Vector3(4.83841f, 4.36527f, 0f), rWing.BaseTransform);

                        float fireSpeed1 = 0.9f, fireSpeed2 = 0.5f, fireSpeed3 = 0.7f;
                        int lifeTime = 120;
                        Level.MakeFire(fire1Source, new Vector2(-8, -0.7f) * fireSpeed1,
                            new Vector2(-10, 0.7f) * fireSpeed1, fireSpeed1 * 2.5f, fireSpeed1 * 2.6f, lifeTime);
                        Level.MakeFire(fire2Source, new Vector2(-8, -0.7f) * fireSpeed2,
                            new Vector2(-10, 0.7f) * fireSpeed2, fireSpeed2 * 2.5f, fireSpeed2 * 2.6f, lifeTime);
                        Level.MakeFire(fire3Source, new Vector2(-8, -0.7f) * fireSpeed3,
                            new Vector2(-10, 0.7f) * fireSpeed3, fireSpeed3 * 2.5f, fireSpeed3 * 2.6f, lifeTime);
                        Level.MakeFire(fire1Source2, new Vector2(-8, -0.7f) * fireSpeed1,
                            new Vector2(-10, 0.7f) * fireSpeed1, fireSpeed1 * 2.5f, fireSpeed1 * 2.6f, lifeTime);
                        Level.MakeFire(fire2Source2, new Vector2(-8, -0.7f) * fireSpeed2,
                            new Vector2(-10, 0.7f) * fireSpeed2, fireSpeed2 * 2.5f, fireSpeed2 * 2.6f, lifeTime);
                        Level.MakeFire(fire3Source2, new Vector2(-8, -0.7f) * fireSpeed3,
                            new Vector2(-10, 0.7f) * fireSpeed3, fireSpeed3 * 2.5f, fireSpeed3 * 2.6f, lifeTime);
                    }
                    // Same three point pairs, mirrored on both sides, but attached to the back
                    // piece.
                    if (newTick <= 60)
                    {
                        Vector3 fire1Source = Vector3.Transform(new Vector3(3.25921f, -2.08162f, 0f), back.BaseTransform);
                        Vector3 fire2Source = Vector3.Transform(new Vector3(4.04574f, -3.33363f, 0f), back.BaseTransform);
                        Vector3 fire3Source = Vector3.Transform(new Vector3(4.83841f, -4.36527f, 0f), back.BaseTransform);
                        Vector3 fire1Source2 = Vector3.Transform(new Vector3(3.25921f, 2.08162f, 0f), back.BaseTransform);
                        Vector3 fire2Source2 = Vector3.Transform(new Vector3(4.04574f, 3.33363f, 0f), back.BaseTransform);
                        Vector3 fire3Source2 = Vector3.Transform(new Vector3(4.83841f, 4.36527f, 0f), back.BaseTransform);

                        float fireSpeed1 = 0.9f, fireSpeed2 = 0.5f, fireSpeed3 = 0.7f;
                        int lifeTime = 120;
                        Level.MakeFire(fire1Source, new Vector2(-8, -0.7f) * fireSpeed1,
                            new Vector2(-10, 0.7f) * fireSpeed1, fireSpeed1 * 2.5f, fireSpeed1 * 2.6f, lifeTime);
                        Level.MakeFire(fire2Source, new Vector2(-8, -0.7f) * fireSpeed2,
                            new Vector2(-10, 0.7f) * fireSpeed2, fireSpeed2 * 2.5f, fireSpeed2 * 2.6f, lifeTime);
                        Level.MakeFire(fire3Source, new Vector2(-8, -0.7f) * fireSpeed3,
                            new Vector2(-10, 0.7f) * fireSpeed3, fireSpeed3 * 2.5f, fireSpeed3 * 2.6f, lifeTime);
                        Level.MakeFire(fire1Source2, new Vector2(-8, -0.7f) * fireSpeed1,
                            new Vector2(-10, 0.7f) * fireSpeed1, fireSpeed1 * 2.5f, fireSpeed1 * 2.6f, lifeTime);
                        Level.MakeFire(fire2Source2, new Vector2(-8, -0.7f) * fireSpeed2,
                            new Vector2(-10, 0.7f) * fireSpeed2, fireSpeed2 * 2.5f, fireSpeed2 * 2.6f, lifeTime);
                        Level.MakeFire(fire3Source2, new Vector2(-8, -0.7f) * fireSpeed3,
                            new Vector2(-10, 0.7f) * fireSpeed3, fireSpeed3 * 2.5f, fireSpeed3 * 2.6f, lifeTime);
                    }
                }
                // The limit evaluates to 70, the longest of the back (60), wing (70) and sweep
                // (24) timelines.
                if (tick >= System.Math.Max(60f, System.Math.Max(70f, 24f)))
                {
                    // Hides each transformed piece by walking indices until GetComponent returns
                    // null. The core, drawn by the RenderableController, stays visible for phase
                    // 2.
                    int i = 0;
                    TransformedRenderableController trc;
                    while ((trc = GetComponent<TransformedRenderableController>(i)) != null)
                    {
                        trc.Renderable.Visible = false;
                        i++;
                    }

                    mainMachine.State = "Phase2Begin";
                }
            };
        }
        /// <summary>
        /// Advances angle by spinSpeed times dt and points Forward at (-1,0) rotated by that angle,
        /// so angle 0 faces -X. The phase 2 moving states call it every tick, so the spin carries
        /// on through moves and charges.
        /// </summary>
        private void Spin(float dt)
        {
            angle += spinSpeed * dt;
            GetFirstComponent<Positionable>().Forward = Vector2.Rotate(new Vector2(-1f, 0f), angle);
        }

        [State("Main")]
        private void Phase2Begin(StateInfo info)
        {
            info.OnBegin = () => mainMachine.State = "Phase2SpinUpStart";
        }
        /// <summary>
        /// Eases spinSpeed from 0 up to SlowSpinSpeed over 60 units of dt, then starts the first
        /// cycle.
        /// </summary>
        [State("Main")]
        private void Phase2SpinUpStart(StateInfo info)
        {
            float t = 0f;
            info.OnBegin = () =>
                {
                    t = 0f;
                };
            info.OnTick = (dt) =>
            {
                Spin(dt);
                t += dt;
                spinSpeed = Interpolation.SmoothBoth(0f, SlowSpinSpeed, t / 60);
                if (t >= 60)
                    mainMachine.State = "Phase2CycleBegin";
            };
        }
        /// <summary>
        /// Starts each phase 2 cycle: homing fire on, six moves counted in cycle, then the first
        /// move.
        /// </summary>
        [State("Main")]
        private void Phase2CycleBegin(StateInfo info)
        {
            info.OnBegin = () =>
            {
                attackMachine.State = "HomingFire";
                cycle = 6;
                mainMachine.State = "Phase2Movement";
            };
        }
        [State("Main")]
        private void Phase2Movement(StateInfo info)
        {
            Vector2 target = new Vector2();
            Positionable pos = null;
            MovePointMovement movement = null;
            info.OnBegin = () =>
            {
                pos = GetFirstComponent<Positionable>();
                movement = GetFirstComponent<MovePointMovement>();

                Vector2 position = pos.Position;
                // With cycle starting at 6, the six moves are entered with cycle 5 down to 0.
                // Homing fire stops on the move entered with cycle 1, or with cycle 0 on Hard, so
                // Hard keeps firing for one extra move.
                cycle--;
                if (cycle == 0 || (cycle == 1 && difficulty != DifficultyLevel.Hard))
                    attackMachine.State = "AttackNothing";
                // target keeps its value between visits to this state. The loop redraws only while
                // it equals the current position or still holds its zero starting value, so the
                // first visit always draws.
                while (target == position || target == new Vector2())
                {
                    switch (rand.NextInt(4))
                    {
                        case 0:
                            target = new Vector2(8f, 9f);
                            break;
                        case 1:
                            target = new Vector2(13f, 4f);
                            break;
                        case 2:
                            target = new Vector2(13f, 4f);
                            break;
                        default:
                            target = new Vector2(8f, -9f);
                            break;
                    }
                }

                movement.Activate(target, 80);
            };
            info.OnTick = (dt) =>
            {
                Spin(dt);
                // When a move finishes, cycle 0 leads to the charge. Otherwise setting
                // Phase2Movement again starts the next move.
                if (!movement.Moving)
                {
                    if (cycle == 0)
                        mainMachine.State = "Phase2ChargeUp";
                    else
                       mainMachine.State = "Phase2Movement";
                }
            };
        }
        /// <summary>
        /// Plays the spin-up sound and eases spinSpeed from slow to fast over SpinUpTime (190, or
        /// 120 on Hard) before charging.
        /// </summary>
        [State("Main")]
        private void Phase2ChargeUp(StateInfo info)
        {
            float t = 0f;
            info.OnBegin = () =>
            {
                t = 0f;
                Level.Play("Boss04_ChargeSpinUp");
            };
            info.OnTick = (dt) =>
            {
                Spin(dt);
                t += dt;
                spinSpeed = Interpolation.SmoothBoth(SlowSpinSpeed, FastSpinSpeed, t / SpinUpTime);
                if (t >= SpinUpTime)
                    mainMachine.State = "Phase2Charge";
            };
        }
        /// <summary>
        /// Rams along the line from the boss toward the targeted player, extended to the edge of
        /// the box x = ±17, y = ±10, taking RammingTime.
        /// </summary>
        [State("Main")]
        private void Phase2Charge(StateInfo info)
        {
            MovePointMovement movement = null;
            info.OnBegin = () =>
            {
                Positionable pos = GetFirstComponent<Positionable>();
                movement = GetFirstComponent<MovePointMovement>();
                Player target = Level.Players[Level.GetTargetPlayer()];

                chargeOrigin = pos.Position;
                Vector2 to = Vector2.FromVector3(target.Position);
                Vector2 diff = to - chargeOrigin;
                // mult scales diff so the path reaches x = ±17 or y = ±10, whichever comes first.
                // Example: origin (10,0) and player (0,5) give diff (-10,5); x yields (-17-10)/-10
                // = 2.7 and y yields 10/5 = 2, so the smaller value lands at (-10,10). If diff is
                // zero on both axes, mult stays MaxValue and the target stays at the player's
                // position.
                float mult = float.MaxValue;
                if (System.Math.Abs(diff.X) >= float.Epsilon)
                {
                    mult = (17f * System.Math.Sign(diff.X) - chargeOrigin.X) / diff.X;
                }
                if (System.Math.Abs(diff.Y) >= float.Epsilon)
                {
                    float mult2 = (10f * System.Math.Sign(diff.Y) - chargeOrigin.Y) / diff.Y;
                    mult = System.Math.Min(mult, mult2);
                }
                if (mult != float.MaxValue)
                {
                    to = chargeOrigin + mult * diff;
                }

                movement.Activate(to, RammingTime);
            };
            info.OnTick = (dt) =>
            {
                Spin(dt);
                if (!movement.Moving)
                {
                    mainMachine.State = "Phase2ChargeReturn";
                }
            };
        }
        /// <summary>
        /// Flies back to chargeOrigin over ReturningTime while easing the spin back to slow. It
        /// waits for both the time and the move to finish, then Phase2CycleBegin restarts homing
        /// fire and six new moves.
        /// </summary>
        [State("Main")]
        private void Phase2ChargeReturn(StateInfo info)
        {
            float t = 0;
            MovePointMovement movement = null;
            info.OnBegin = () =>
            {
                t = 0f;
                movement = GetFirstComponent<MovePointMovement>();
                movement.Activate(chargeOrigin, ReturningTime);
                Level.Play("Boss04_ChargeSpinDown");
            };
            info.OnTick = (dt) =>
            {
                Spin(dt);
                t += dt;
                spinSpeed = Interpolation.SmoothBoth(FastSpinSpeed, SlowSpinSpeed, t / ReturningTime);
                if (t >= ReturningTime && !movement.Moving)
                    mainMachine.State = "Phase2CycleBegin";
            };
        }

        /// <summary>
        /// Clears attacks, bullets, music and beams and turns off collision on the first
        /// CollisionController. It then waits for any MovePointMovement move to finish, so Dying
        /// records its start position from a standing boss.
        /// </summary>
        [State("Main")]
        private void DeathStart(StateInfo info)
        {
            info.OnBegin = () =>
            {
                attackMachine.State = "AttackNothing";
                Level.RemoveAllBullets();
                Level.StopMusic();
                DeactivateBeams();
                GetFirstComponent<CollisionController>().Collision.Active = false;
            };
            info.OnTick += dt =>
            {
                if (!GetFirstComponent<MovePointMovement>().Moving)
                    mainMachine.State = "Dying";
            };
        }
        /// <summary>
        /// Over deathTicks (360) one SmoothStart progress raises the boss to Z 40, rolls it to 50
        /// degrees, drifts it 10 units out along a turning angle and moves spinSpeed toward a fixed
        /// value. Each tick it also places the screen flare, spawns explosions and fire, and at the
        /// end triggers the final blast and moves to FlareDown.
        /// </summary>
        [State("Main")]
        private void Dying(StateInfo info)
        {
            float deathTicks = 6 * 60, targetZ = 40f, targetDieRoll = MathHelper.ToRadians(50),
                targetDistance = 10f, targetAngle = 20.106207f,
                targetSpinSpeed = 0.29919952f;
            Positionable positionable = null;
            Vector2 initialPosition = new Vector2();
            float initialSpinSpeed = 0f;
            // Three fire points on the body, the same offset rotated by 0, 120 and -120 degrees,
            // transformed by the current body transform each tick.
            Vector3 fireSource1 = new Vector3(Vector2.Rotate(new Vector2(-1.03616f, 1.79468f), 0), 0f),
                fireSource2 = new Vector3(Vector2.Rotate(new Vector2(-1.03616f, 1.79468f), MathHelper.ToRadians(120)), 0f),
                fireSource3 = new Vector3(Vector2.Rotate(new Vector2(-1.03616f, 1.79468f), MathHelper.ToRadians(-120)), 0f);
            info.OnBegin = () =>
                {
                    positionable = GetFirstComponent<Positionable>();
                    initialPosition = positionable.Position;
                    initialSpinSpeed = spinSpeed;
                    explodeLoop = Level.PlayAsCue("ExplosionLoop");
                    for (int i = 0; i < 2; i++)
                        rumbles[i] = ProcyonContext.Rumble.AddIndefinite(i, 0.3f, 0.3f);
                };
            float tick = 0f;
            info.OnTick = (dt) =>
            {
                int oldTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                // progress runs from 0 to 1 over deathTicks with SmoothStart easing, while
                // flareTimeMult rises linearly to 1 over the first 120.
                float progress = Interpolation.SmoothStart(tick / deathTicks);
                float flareTimeMult = MathHelper.Clamp(tick / 120f, 0f, 1f);

                spinSpeed = MathHelper.Lerp(initialSpinSpeed, targetSpinSpeed, progress);
                float dieRoll = MathHelper.Lerp(0f, targetDieRoll, progress);
                float height = MathHelper.Lerp(0f, targetZ, progress);
                float dist = MathHelper.Lerp(0f, targetDistance, progress);
                float displaceAngle = MathHelper.Lerp(0, targetAngle, progress);

                // Here angle grows by spinSpeed per call, without the dt factor that Spin applies.
                angle += spinSpeed;

                positionable.Position3 = new Vector3(initialPosition +
                    Vector2.Rotate(new Vector2(dist, 0f), displaceAngle), height);
                positionable.Forward = Vector2.Rotate(new Vector2(-1f, 0f), angle);
                positionable.Roll = dieRoll;

                // Transforms the body origin by view then projection and divides by W to get
                // normalized device coordinates. Y is negated for the flare centre.
                Vector4 projPos = Vector4.Transform(new Vector4(
                    Vector3.Transform(new Vector3(), positionable.Transform), 1f), renderer.Camera.CreateView() *
                    renderer.Camera.CreateProjNoPortrait(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height));
                renderer.FlareCenter = new Vector2(projPos.X, -projPos.Y) / projPos.W;
                // Flare size grows from 0.4 to 0.8 over the first 120 and is then scaled per axis
                // and by 0.6. The flare colour fades in from black over the same span.
                renderer.FlareSize = Vector2.Lerp(new Vector2(0.4f, 0.4f), new Vector2(0.8f, 0.8f), flareTimeMult) * new Vector2(0.5625f, 1.0f) * 0.6f * 1f;
                renderer.FlareColor = Vector3.Lerp(new Vector3(), new Vector3(3f, 2f, 1f) * 0.4f, flareTimeMult);

                Vector3 fire1Source = Vector3.Transform(fireSource1, positionable.Transform);
                Vector3 fire2Source = Vector3.Transform(fireSource2, positionable.Transform);
                Vector3 fire3Source = Vector3.Transform(fireSource3, positionable.Transform);
                if (oldTick != newTick)
                {
                    // Explosions come on every fourth tick (newTick 1, 5, 9, …) until tick 270,
                    // three quarters of deathTicks, and on every tick after that. Each is placed
                    // at a random point within 2.66 of the centre in body space.
                    if ((newTick & 3) == 1 || newTick > deathTicks * 3 / 4)
                    {
                        float distN = rand.NextFloat(0f, 2.66f);
                        Vector3 outward = new Vector3(rand.NextDirection() * distN, 0f);
                        Vector3 pos = Vector3.Transform(outward, positionable.Transform);
                        Level.MakeExplosion(pos, 1.0f, 1.4f, false, rand.NextBool(0.3f) ? 0
: 12);
                    }

                    float fireSpeed = 0.05f;
                    Level.MakeFire(fire1Source, new Vector2(-8, -0.7f) * fireSpeed,
                            new Vector2(-10, 0.7f) * fireSpeed, fireSpeed * 2.5f, fireSpeed * 2.6f, 30);
                    Level.MakeFire(fire2Source, new Vector2(-8, -0.7f) * fireSpeed,
                        new Vector2(-10, 0.7f) * fireSpeed, fireSpeed * 2.5f, fireSpeed * 2.6f, 30);
                    Level.MakeFire(fire3Source, new Vector2(-8, -0.7f) * fireSpeed,
                        new Vector2(-10, 0.7f) * fireSpeed, fireSpeed * 2.5f, fireSpeed * 2.6f, 30);
                }
                // Final blast: 30 large explosions inside an ellipse of radii 14.3 by 9 in body
                // space, ten debris pieces and a shockwave along the body's -Z axis. The looping
                // cue gives way to a one-shot, the indefinite rumbles are replaced by a strong
                // decaying one, and the core is hidden.
                if (tick >= deathTicks)
                {
                    Matrix mat = positionable.Transform;
                    for (int i = 0; i < 30; i++)
                    {
                        Vector3 explosionPos = new Vector3((rand.NextPointInCircle(new Vector2(), 1f) * new Vector2(14.3f, 9f)), 0.0f);
                        explosionPos = Vector3.Transform(explosionPos, mat);
                        Level.MakeExplosion(explosionPos, 4, 5.0f, false, 0);
                    }
                    // quadrant rotates through the four sign quadrants, so the 10 debris pieces
                    // spread evenly around the body from a random starting quadrant.
                    int quadrant = rand.NextInt(4);
                    for (int i = 0; i < 10; i++)
                    {
                        // Absolute values put the piece in the positive quadrant before the switch
                        // flips signs: case 1 mirrors X, case 2 mirrors Y, case 3 mirrors both.
                        // Ten pieces over four quadrants give three each to the starting quadrant
                        // and the next, and two to the other two.
                        Vector3 randPart = Vector3.Abs(new Vector3(rand.NextDirection(), 0f) * rand.NextFloat(0.8f, 1.0f));
                        switch (quadrant)
                        {
                            case 1:
                                randPart.X = -randPart.X;
                                break;
                            case 2:
                                randPart.Y = -randPart.Y;
                                break;
                            case 3:
                                randPart.X = -randPart.X;
                                randPart.Y = -randPart.Y;
                                break;
                        }
                        quadrant = (quadrant + 1) % 4;
                        // Only X and Y are scaled by 4, pushing the spawn point out from the
                        // centre. Velocity follows the same direction at a speed of 1.15 to 1.45.
                        randPart.X *= 4f;
                        randPart.Y *= 4f;
                        Vector3 localVelocity = rand.NextFloat(1.15f, 1.45f) * Vector3.Normalize(randPart);
                        Vector3 loc = Vector3.Transform(randPart, mat);
                        Vector3 vel = Vector3.TransformNormal(localVelocity, mat);

                        Level.SpawnDebris(loc, vel,
                            rand.NextFloat(1.3f, 2.8f), 30, 80, rand.NextInt(0, 5));
                    }

                    Vector3 center = Vector3.Transform(new Vector3(), mat); 
                    Vector3 norm = Vector3.Transform(new Vector3(0, 0f, -1.0f), mat);
                    Level.GenerateShockwave(center, norm, 6f, 5.0f, 60, 45, 45);
                    Level.StopCue(explodeLoop);
                    Level.Play("BossExplosion");
                    for (int i = 0; i < 2; i++)
                    {
                        ProcyonContext.Rumble.RemoveIndefinite(rumbles[i]);
                        ProcyonContext.Rumble.AddRumbleExp(i, 0.8f, 1.0f, 90);
                    }
                    GetFirstComponent<RenderableController>().Renderable.Visible = false;
                    mainMachine.State = "FlareDown";
                }
            };
        }
        /// <summary>
        /// Fades the flare and outer colour from bright values to black over 20 of tick while
        /// holding the flare size at 0.7. Once faded, a delayed change of 300 leads to Dead.
        /// </summary>
        [State("Main")]
        private void FlareDown(StateInfo info)
        {
            float tick = 1f;
            info.OnTick = (dt) =>
            {
                tick += dt;
                float s = Interpolation.SmoothStart(tick / 20f);

                renderer.FlareSize = new Vector2(0.7f, 0.7f);
                renderer.FlareColor = Vector3.Lerp(new Vector3(5f, 4f, 3f), new Vector3(), s);
                renderer.OuterColor = Vector3.Lerp(new Vector3(3f, 2f, 1f), new Vector3(), s);
                if (tick >= 20)
                    mainMachine.DelayedChange("Dead", 60 * 5);
            };
        }
        /// <summary>
        /// Marks the boss killed and inactive and sets EndLevel.
        /// </summary>
        [State("Main")]
        private void Dead(StateInfo info)
        {
            info.OnBegin = () =>
            {
                Killed = true;
                Active = false;
                EndLevel = true;
            };
        }
    }
}
