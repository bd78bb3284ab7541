/*
 * Runs a two-phase boss. The core first hovers while its two wing enemies are fought. Once both
 * wings are destroyed, the shield bursts apart and a faster phase begins in which the core
 * alternates between weaving and stopping to fire a sweeping beam. A StateMachine moves through
 * FirstPhase, ShieldExploding, SecondPhase and Dying. Those moves are driven by component events
 * wired up in the constructor (wing destruction, WigglingDeath completion, kill), while per-tick
 * work runs in each state's OnTick.
 */
using System;
using DallaLio.Game.Components;
using DallaLio.Game.Entities;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using DallaLio;
using DallaLio.UI;
using DallaLio.Math;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.DemoEnemy)]
    public class Boss1 : CompoundComponentEnemy
    {
        public const float Scale = 1.3f;
        /// <summary>
        /// Used as the WeavePause argument and also as the burst count (30) for explosions and
        /// debris in ShieldExploding and Dying, so changing it changes all of these.
        /// </summary>
        const int chargeDuration = 30;
        StateMachine machine;
        Boss1Wing leftWing, rightWing;
        /// <summary>
        /// Incremented once per wing OnEndDestroy; the shield phase starts only when it reaches
        /// exactly 2.
        /// </summary>
        int destroyedWings;
        BossHud myHud;
        /// <summary>
        /// Shared by ShieldExploding and Dying, each of which starts the loop and later stops it
        /// and clears the field.
        /// </summary>
        ICue explosionLoop;
        IRenderer renderer;
        /// <summary>
        /// Read together with firing in SecondPhase; the core turns toward a player only while this
        /// is true and no beam is active.
        /// </summary>
        bool tracking;
        bool firing;

        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        public override float LightningMultiplier
        {
            get { return 0.4f; }
        }

        /// <summary>
        /// Core hit points; also the core's share of the HUD denominator, so it must match the
        /// value given to StandardDamageModel below.
        /// </summary>
        int maxHealth = 13000;


        SmallRandom rand = SmallRandom.Unique();
        public Boss1(IRenderer renderer, ILoader content)
        {
            this.renderer = renderer;

            // Beam timings count in dt units, and the pause range bounds the random Timer restart
            // between beam shots; the switch below overrides them per difficulty.
            int beamChargeDuration = 50;
            int beamDuration = 110;
            int minPauseTime = 20;
            int maxPauseTime = 40;
            float secondPhaseMovementSpeed = 0.004250000F;
            
            switch (DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Hard:
                    beamChargeDuration = 20;
                    beamDuration = 70;
                    minPauseTime = 10;
                    maxPauseTime = 20;
                    secondPhaseMovementSpeed = 0.0052499995F;
                    break;
                case DifficultyLevel.Easy:
                    beamChargeDuration = 60;
                    beamDuration = 170;
                    // Easy keeps the default minPauseTime of 20, so its pause range is the same 20
                    // to 40 as Normal; only the beam timing and speed differ.
                    maxPauseTime = 40;
                    secondPhaseMovementSpeed = 0.003750000F;
                    break;
            }
            myHud = new BossHud(renderer, content);
            myHud.Health = 1f;

            machine = new StateMachine(this, "FirstPhase");

            RegisterComponent(new Positionable(this));
            RegisterComponent(new WeaveMovement(this, 0.0025f, new Vector2(45, 0), 0.2f, 1.1f, new Vector2(10, 0), 360));
            RegisterComponent(new HoverRoll(this, 0.04f, 5.1f, false));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new WeavePause(this, 50, chargeDuration));
            RegisterComponent(new WigglingDeath(this, new Vector3(15, 0f, 8), new Vector3(15, 0f, 0), true));

            // The handler reads leftWing and rightWing, which are only assigned further down, so
            // it relies on ticks starting after construction.
            OnTick += delegate(float dt)
            {
                machine.Tick(dt);
                // The HUD shows combined remaining health across the core and both wings. For
                // example, with both wings at 0 and the core full, it shows 13000 / (leftMax +
                // rightMax + 13000).
                myHud.Health = (leftWing.GetFirstComponent<StandardDamageModel>().HitPoints
                    + rightWing.GetFirstComponent<StandardDamageModel>().HitPoints
                    + GetFirstComponent<StandardDamageModel>().HitPoints)
                    / (float)(leftWing.MaxHealth + rightWing.MaxHealth + maxHealth);
            };

            RegisterComponent(new SweepBeamShot(this));

            // Registration order matters: the death handler below hides RenderableController index
            // 1 (the shield model) and uses CollisionController indices 0 (shield) and 1 (weak
            // core).
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Boss1-Core")));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Boss1-Shield")));
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Boss1-Shield", 0.0F, this)));
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Boss1-Core-Weak", 0.0F, this)));
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Boss1-Core-Invuln", 0.0F, this)));

            RegisterComponent(new StandardDamageModel(this, 10000, 0, maxHealth));
            RegisterComponent(new RenderableFlasher(this));
            RegisterComponent(new Timer(this, 10000));

            // Called after every component is registered and before any GetFirstComponent lookup
            // below.
            FinishRegistration();

            leftWing = new Boss1Wing(renderer, content, this, true);
            rightWing = new Boss1Wing(renderer, content, this, false);
            AddEnemy(leftWing);
            AddEnemy(rightWing);


            OnActivate += delegate
            {
                Level.PrepareMusic("Boss");
                Level.PlayMusic("Boss");

                LayerManager.Push(myHud);
                myHud.Tick(0);
                myHud.IsVisible = true;
                ActivateEnemy(leftWing);
                ActivateEnemy(rightWing);
            };

            WeaveMovement weave = GetFirstComponent<WeaveMovement>();
            // The wings are allowed to fire only once the weave movement reports arrival.
            weave.OnArrived += delegate
            {
                leftWing.AllowFiring = true;
                rightWing.AllowFiring = true;
            };

            leftWing.OnEndDestroy += new Action(WingDestroyed);
            rightWing.OnEndDestroy += new Action(WingDestroyed);

            WigglingDeath wigDeath = GetFirstComponent<WigglingDeath>();
            // Runs after the shield explosion animation. It restarts weaving with a narrow X and
            // tall Y scale at the difficulty's second-phase speed. It also hides the shield model,
            // turns off the shield collision and sets the weak core collision's damage multiplier
            // to 1.
            wigDeath.OnCompleted += delegate
            {
                WeaveMovement weaveMovement = GetFirstComponent<WeaveMovement>();
                weaveMovement.Start(new Vector2(15, 0));
                weaveMovement.XScale = 0.4f;
                weaveMovement.YScale = 5.1f;
                weaveMovement.Speed = secondPhaseMovementSpeed;
                machine.State = "SecondPhase";

                GetComponent<RenderableController>(1).Renderable.Visible = false;
                GetComponent<CollisionController>(0).Collision.Active = false;
                GetComponent<CollisionController>(1).Collision.DamageMultiplier = 1;
            };

            // The beam loop cycles Timer → StartSlowdown → OnPaused fires a beam → OnFinished
            // starts a speedup → OnResumed restarts the Timer with a random pause.
            Timer timer = GetFirstComponent<Timer>();
            timer.OnTimeReached += delegate
            {
                GetFirstComponent<WeavePause>().StartSlowdown();
            };

            GetFirstComponent<WeavePause>().OnPaused += delegate
            {
                float entryRadians = 0;
                float exitRadians = 0;

                int chargeDuration2 = beamChargeDuration;
                int beamDuration2 = beamDuration;

                // Picks one of four sweeps. Case 3 sweeps 120 degrees instead of 60, so charge and
                // beam times are stretched by 3/2 with integer division. For example, on Normal 50
                // and 110 become 75 and 165; on Hard 20 and 70 become 30 and 105.
                switch (rand.NextInt(4))
                {
                    case 0: entryRadians = MathHelper.ToRadians(-30); exitRadians = MathHelper.ToRadians(30); break;
                    case 1: entryRadians = MathHelper.ToRadians(-60); exitRadians = MathHelper.ToRadians(0); break;
                    case 2: entryRadians = MathHelper.ToRadians(60); exitRadians = MathHelper.ToRadians(0); break;
                    case 3:
                        beamDuration2 = beamDuration2 * 3 / 2;
                        chargeDuration2 = chargeDuration2 * 3 / 2;
                        entryRadians = MathHelper.ToRadians(60);
                        exitRadians = MathHelper.ToRadians(-60);
                        break;
                }

                // Randomly reverses the sweep direction by swapping the entry and exit angles.
                if (rand.NextBool())
                {
                    float t = entryRadians;
                    entryRadians = exitRadians;
                    exitRadians = t;
                }

                // Set before the shot begins so SecondPhase stops turning the core while the beam
                // is charging or sweeping.
                firing = true;
                GetFirstComponent<SweepBeamShot>().BeginShot(BeamColor.Green,
                    new Vector2(-3.75f, 0),
                    entryRadians,
                    exitRadians,
                    2f,
                    50,
                    chargeDuration2,
                    beamDuration2,
                    5f);
            };

            GetFirstComponent<SweepBeamShot>().OnFinished += delegate
            {
                firing = false;
                GetFirstComponent<WeavePause>().StartSpeedup();
            };

            GetFirstComponent<WeavePause>().OnResumed += delegate
            {
                GetFirstComponent<Timer>().Start(rand.NextInt(minPauseTime, maxPauseTime));
            };

            // On kill the HUD is hidden and the Dying state takes over the final animation and
            // level end.
            OnKill += delegate
            {
                myHud.IsVisible = false;
                machine.State = "Dying";
            };
        }

        protected override void ResetInternal()
        {
        }

        void WingDestroyed()
        {
            destroyedWings++;
            // Both wings report through this handler. The second report ends their smoke, freezes
            // the weave and plays a 200-length WigglingDeath, whose completion starts SecondPhase.
            if (destroyedWings == 2)
            {
                leftWing.EndSmoke();
                rightWing.EndSmoke();
                machine.State = "ShieldExploding";


                GetFirstComponent<WeaveMovement>().Stop();
                GetFirstComponent<WigglingDeath>().Start(200);
            }
        }

        [State]
        void FirstPhase(StateInfo info)
        {
        }

        [State]
        void ShieldExploding(StateInfo info)
        {
            float deathTick = 0;
            int oldTick = 0;

            // Holds one indefinite rumble per index 0 and 1 so OnEnd can remove the same items it
            // added.
            IRumbleItem[] rumbles = new IRumbleItem[2];

            info.OnBegin = delegate
            {
                explosionLoop = Level.PlayAsCue("ExplosionLoop");
                for (int i = 0; i < 2; i++)
                {
                    rumbles[i] = ProcyonContext.Rumble.AddIndefinite(i, 0.2f, 0.2f);
                }
                // Reset to -1 so the first tick always differs from it and spawns an explosion
                // right away.
                oldTick = -1;
            };

            info.OnTick = delegate(float dt)
            {
                deathTick += dt;

                Matrix trans = GetFirstComponent<Positionable>().Transform;

                // Picks a random point in an ellipse of radii 5.4 by 3.8 centred at local (1.762,
                // 0), then moves it into world space with the boss transform.
                Vector3 randPos = new Vector3(rand.NextPointInCircle(Vector2.Zero, 1) * new Vector2(5.4f, 3.8f) + new Vector2(1.762f, 0), 0);
                randPos = Vector3.Transform(randPos, trans);

                int newTick = (int)deathTick;
                // Spawns one explosion each time the accumulated deathTick crosses a whole number,
                // so the rate depends on total time, not tick count; roughly one in six gets 10 as
                // the last argument instead of 0.
                if (newTick != oldTick)
                    Level.MakeExplosion(randPos, 0.9f, 1.4f, false, rand.NextInt(6) == 0 ? 10 : 0);
                oldTick = newTick;
            };

            info.OnEnd += delegate
            {
                Level.StopCue(explosionLoop);
                explosionLoop = null;

                Matrix trans = GetFirstComponent<Positionable>().Transform;
                // Final burst of chargeDuration (30) explosions in a smaller ellipse of radii 2.25
                // by 3.5 around local (1.55, 0).
                for (int i = 0; i < chargeDuration; i++)
                {
                    Vector3 randPos = new Vector3(rand.NextPointInCircle(Vector2.Zero, 1) * new Vector2(2.25f, 3.5f) + new Vector2(1.550f, 0), 0);
                    randPos = Vector3.Transform(randPos, trans);
                    Level.MakeExplosion(randPos, 2f, 2.4f, false, 2);
                }

                for (int i = 0; i < 2; i++)
                {
                    // Each indefinite rumble is swapped for an exponential rumble so the shaking
                    // tapers off instead of stopping abruptly.
                    ProcyonContext.Rumble.RemoveIndefinite(rumbles[i]);
                    ProcyonContext.Rumble.AddRumbleExp(i, 0.2f, 0.5f, 60);
                }

                Level.Play("LargeExplosion");
                Level.GenerateShockwave(Vector3.Transform(new Vector3(1.550f, 0, 0), trans), new Vector3(-1, 0, -1), 2f, 1f, 8.0f, 8.0f * 0.9250f, 20);
            };
        }

        [State]
        void SecondPhase(StateInfo info)
        {
            // Maximum turn in radians per unit of dt; with dt of 1, closing a 0.1 radian gap takes
            // 25 ticks.
            float turnRate = 0.0040f;

            info.OnBegin += delegate
            {
                rightWing.Active = false;
                leftWing.Active = false;

                // Starts the beam cycle's Timer with 90 on entering this phase; later waits come
                // from the difficulty's pause range.
                GetFirstComponent<Timer>().Start(90);
            };

            info.OnTick = delegate(float dt)
            {
                if (tracking && !firing)
                {
                    Positionable positionable = GetFirstComponent<Positionable>();
                    Vector3 enemyPos = positionable.GetFullPosition();
                    int targetIndex = Level.GetNearestTargetPlayer(enemyPos);
                    Player player = Level.Players[targetIndex];

                    Vector3 target = player.Position;

                    float wantedAngle = (float)System.Math.Atan2(target.Y - enemyPos.Y, target.X - enemyPos.X);
                    float angle = (float)System.Math.Atan2(positionable.Forward.Y, positionable.Forward.X);

                    // WrapAngle keeps the difference within plus or minus pi so the core turns the
                    // short way. For example, wanted 3.1 and current -3.1 give about -0.083, not
                    // 6.2.
                    float angleDifference = MathHelper.WrapAngle(wantedAngle - angle);
                    // Snapping when the gap is smaller than one step stops the core from
                    // overshooting and oscillating around the target.
                    if (System.Math.Abs(angleDifference) < turnRate * dt)
                    {
                        angle = wantedAngle;
                    }
                    else
                    {
                        angle += System.Math.Sign(angleDifference) * turnRate * dt;
                    }

                    positionable.Forward = Vector2.Rotate(new Vector2(1, 0), angle);
                }
            };
        }

        [State]
        void Dying(StateInfo info)
        {
            // For 300 units of dt the core drifts toward (13, 0, 15) while rotating, with
            // SmoothStart easing so the motion speeds up toward the end. After that come the big
            // explosion, fades and the level end at 600.
            int duration = 300;
            Vector3 targetPosition = new Vector3(13f, 0, 15);
            float targetYaw = MathHelper.ToRadians(-30);
            float targetRoll = MathHelper.ToRadians(40);
            float targetPitch = MathHelper.ToRadians(70);

            float tick = 0;


            bool bigTriggered = false;
            bool invisTriggered = false;

            Vector3 originalPosition = default(Vector3);
            // Rebuilt on every tick before duration; after that, it stays at its last value and is
            // used to place the big explosion, the debris and the held pose.
            Matrix trans = Matrix.Identity;

            IRumbleItem[] rumbles = new IRumbleItem[2];

            info.OnBegin = delegate
            {
                bigTriggered = false;
                invisTriggered = false;
                originalPosition = new Vector3(GetFirstComponent<Positionable>().Position, 0.0F);

                Level.Play("LargeExplosion");

                explosionLoop = Level.PlayAsCue("ExplosionLoop");
                for (int i = 0; i < 2; i++)
                {
                    rumbles[i] = ProcyonContext.Rumble.AddIndefinite(i, 0.3f, 0.3f);
                }

                Level.MakeExplosion(originalPosition + new Vector3(-0.83f, 0.0F, 0.0F), 2f, 3f, false);
                Level.MakeExplosion(originalPosition + new Vector3(-0.85f, 0.04f, 0.0F), 2f, 3f, false);
                Level.MakeExplosion(originalPosition + new Vector3(-0.87f, 0.0F, 0.0F), 2f, 3f, false);
                Level.MakeExplosion(originalPosition + new Vector3(-0.85f, -0.04f, 0f), 2f, 3f, false);

                Level.StopMusic();
            };

            info.OnTick = delegate(float dt)
            {
                // Captured before adding dt so the spark check below runs only when the integer
                // part of tick changes.
                int prevTick = (int)tick;
                tick += dt;

                // The flag makes the big explosion, debris, shockwave and rumble switch happen
                // exactly once, on the first tick at or past duration.
                if (!bigTriggered && tick >= duration)
                {
                    bigTriggered = true;

                    Level.StopCue(explosionLoop);
                    explosionLoop = null;

                    for (int i = 0; i < chargeDuration; i++)
                    {
                        Vector3 randPos = new Vector3(rand.NextPointInCircle(Vector2.Zero, 1) * new Vector2(11.3f, 13) + new Vector2(2.78f, 0.0F), 0.0F);
                        randPos = Vector3.Transform(randPos, trans);
                        Level.MakeExplosion(randPos, 4f, 5f, false);
                    }

                    // The starting quadrant is random. Each debris piece then takes the next
                    // quadrant (dir++ then & 3 wraps 3 to 0), so the 30 pieces spread evenly over
                    // all four sign combinations of X and Y.
                    int dir = rand.NextInt(4);

                    for (int i = 0; i < chargeDuration; i++)
                    {
                        // Abs makes both components positive so the quadrant switch alone chooses
                        // the signs.
                        Vector3 randDir = Vector3.Abs(new Vector3(rand.NextDirection(), 0.0F) * rand.NextFloat(0.8f, 1));
                        switch (dir)
                        {
                            case 1: randDir.X = -randDir.X; break;
                            case 2: randDir.Y = -randDir.Y; break;
                            case 3: randDir.X = -randDir.X; randDir.Y = -randDir.Y; break;
                            case 0: break;
                        }

                        dir++;
                        dir &= 3;

                        // The offset is scaled by 8 for the spawn position, while the velocity
                        // uses only the normalized direction times a speed between 1.15 and 1.45.
                        randDir.X *= 8.0f;
                        randDir.Y *= 8.0f;

                        Vector3 velocity = rand.NextFloat(1.15f, 1.45f) * Vector3.Normalize(randDir);

                        Vector3 position = Vector3.Transform(randDir, trans);
                        velocity = Vector3.TransformNormal(velocity, trans);

                        Level.SpawnDebris(position, velocity, rand.NextFloat(2.7f, 4.2f), chargeDuration, 80, rand.NextInt(0, 5));
                    }

                    Vector3 epicentre = Vector3.Transform(new Vector3(2.78f, 0, 0), trans);
                    Vector3 normal = Vector3.TransformNormal(new Vector3(0, 0, -1), trans);
                    Level.GenerateShockwave(epicentre, normal, 10f, 8f, 51.5f * 1.5f, 51.5f * 0.833f * 1.5f, 35);
                    Level.Play("BossExplosion");

                    for (int i = 0; i < 2; i++)
                    {
                        ProcyonContext.Rumble.RemoveIndefinite(rumbles[i]);
                        ProcyonContext.Rumble.AddRumbleExp(i, 0.8f, 1.0f, 90);
                    }
                }

                if (tick >= duration)
                {
                    // Camera jitter falls linearly from 0.5 to 0 over 120 units after duration;
                    // for example, at tick 360 it is (1 - 0.5) × 0.5 = 0.25.
                    Level.CameraJitterScale = (1 - MathHelper.Clamp((float)(tick - duration) / 120f, 0, 1)) * 0.5f;
                    GetFirstComponent<Positionable>().Transform = trans;

                    // The flare fades from (3, 2, 1) to black over the 30 units after duration.
                    renderer.FlareColor = Vector3.Lerp(new Vector3(0, 0, 0),
                        new Vector3(3, 2, 1), 1 - MathHelper.Clamp((float)(tick - duration) / 30f, 0, 1));

                    if (!invisTriggered && tick >= duration + 5)
                    {
                        invisTriggered = true;

                        // Walks RenderableController indices until GetComponent returns null and
                        // hides each one, covering both the core and the shield models.
                        for (int i = 0; ; i++)
                        {
                            RenderableController controller = GetComponent<RenderableController>(i);
                            if (controller == null) break;
                            controller.Renderable.Visible = false;
                        }
                    }

                    // The level ends and the boss deactivates 300 units after the big explosion.
                    // The return below skips the movement code for every tick from duration on.
                    if (tick > duration + 300)
                    {
                        EndLevel = true;
                        Active = false;
                    }

                    return;
                }

                // Fraction of the approach animation completed, from 0 at the start to 1 at
                // duration.
                float lerper = tick / duration;

                Vector3 currentPosition = Vector3.Lerp(originalPosition, targetPosition, Interpolation.SmoothStart(lerper));
                float yaw = Interpolation.SmoothStart(0, targetYaw, lerper);
                float pitch = Interpolation.SmoothStart(0, targetPitch, lerper);
                float roll = Interpolation.SmoothStart(0, targetRoll, lerper);

                trans = Matrix.CreateFromYawPitchRoll(pitch, roll, yaw) *
                    Matrix.CreateTranslation(currentPosition);
                GetFirstComponent<Positionable>().Transform = trans;

                // Projects the core's local point (2.78, 0, 0) through view and projection,
                // divides by W for normalized screen coordinates and negates Y to place the flare.
                Vector4 flarePos = new Vector4(Vector3.Transform(new Vector3(2.78f, 0, 0) * new Vector3(1, -1, 1), trans), 1);
                flarePos = Vector4.Transform(flarePos, renderer.Camera.CreateView() * renderer.Camera.CreateProjNoPortrait(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height));
                renderer.FlareCenter = new Vector2(flarePos.X, -flarePos.Y) / flarePos.W;
                renderer.FlareSize = new Vector2(0.7f, 1.0f);
                // Flare brightness grows with lerper squared; halfway through it is a quarter of
                // (3, 2, 1).
                renderer.FlareColor = Vector3.Lerp(new Vector3(0, 0, 0),
                    new Vector3(3, 2, 1), lerper * lerper);

                // SPARKS
                int intTick = (int)tick;
                if (intTick != prevTick)
                {
                    // Spark frequency rises as the animation progresses: every 10th whole tick,
                    // then every 4th from halfway (tick 150 with duration 300), then every 2nd
                    // from three quarters (tick 225).
                    if (intTick % (10) == 0
                        || (lerper >= 0.50f && intTick % (4) == 0)
                        || (lerper >= 0.75f && intTick % (2) == 0))
                    {
                        Vector3 sparkPos = new Vector3(rand.NextPointInCircle(Vector2.Zero, 1) * new Vector2(6.3f, 4.3f) + new Vector2(2.78f, 0.0F), 0.0F);
                        sparkPos = Vector3.Transform(sparkPos, trans);
                        Level.MakeExplosion(sparkPos, 1f, 1.4f, false, rand.NextInt(5) == 0 ? 10 : 0);
                    }
                }
            };

            info.OnEnd = delegate
            {
                // Ending the state by any route also ends the level and deactivates the boss.
                EndLevel = true;
                Active = false;
            };
        }
    }
}
