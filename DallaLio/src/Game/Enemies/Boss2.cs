/*
 * Runs a two-claw boss as a compound enemy built from components that are looked up by
 * registration index, so the order of RegisterComponent calls fixes what GetComponent<Timer>(n)
 * and GetComponent<HomingBulletShot>(n) refer to. When the weave movement arrives, attack timer 0
 * starts and ChooseAttack steps a cycling counter to set the state machine to an attack state or
 * to restart the timer. Each attack state ends in Timing, which restarts timer 0 and so closes the
 * loop. A separate self-restarting timer fires wave bullets only while shootBullets is set,
 * between the first claw opening and the claws closing. Killing the boss kills the claws and
 * enters Dying, which animates the wreck and ends the level through another timer.
 */
using System;
using static DallaLio.ProcyonContext;
using DallaLio.Link;
using DallaLio.Game.Components;
using ProcyonPlatform.Math;
using DallaLio.Utility;
using DallaLio.Layers;
using DallaLio.Math;
using DallaLio.UI;

namespace DallaLio.Game.Enemies
{
    /// <summary>
    /// The second boss.
    /// </summary>
    [Entity(EntityType.Enemy)]
    public class Boss2 : CompoundComponentEnemy
    {
        /// <summary>
        /// Serves both as the damage model's hit points and as the HUD ratio's denominator, so 6500
        /// remaining hit points shows the bar at 0.5.
        /// </summary>
        private int maxHealth = 13000;
        /// <summary>
        /// Index 0 is built with false and index 1 with true, and only claws[0]'s OnOpened turns on
        /// bullet fire.
        /// </summary>
        private Boss2Claw[] claws = new Boss2Claw[2];
        private SmallRandom rand = SmallRandom.Unique();

        /// <summary>
        /// Its result is used directly as an index into the six HomingBulletShot components in
        /// SingleHomingAttack.
        /// </summary>
        private FilteredRandomInts singleHatchSelector;
        /// <summary>
        /// Its result is the first hatch index n, and the shot at n + 3 is fired with it.
        /// </summary>
        private FilteredRandomInts doubleHatchSelector;
        /// <summary>
        /// ShootBullets maps 0 to -30, 1 to 0 and any other value to 30.
        /// </summary>
        private FilteredRandomInts bulletAngleSelector;

        /// <summary>
        /// multiAttackCount indexes the six-entry order array in MultiHomingAttack, so it must stay
        /// at most 6, and multiAttackDelay is the sleep between those shots.
        /// </summary>
        private int multiAttackCount = 6, multiAttackDelay = 15;

        /// <summary>
        /// The strings assigned to State match the names of the [State] methods below, and the boss
        /// starts in Nothing.
        /// </summary>
        private StateMachine machine;

        private BossHud myHud;

        /// <summary>
        /// Read once in the constructor, so a later difficulty change does not affect this boss.
        /// </summary>
        private DifficultyLevel difficulty;

        private IRenderer renderer;

        private bool shootBullets;

        private int openHatches;

        /// <summary>
        /// Advanced after every ChooseAttack; the default case returns it to the start of the
        /// cycle.
        /// </summary>
        private int attackCount;

        /// <summary>
        /// Whether or not this enemy is a small enemy.
        /// </summary>
        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        /// <summary>
        /// The multiplier for lightning damage.
        /// </summary>
        public override float LightningMultiplier
        {
            // Lightning damage to this boss is scaled to 35%.
            get { return 0.35f; }
        }

        protected override void ResetInternal()
        {
        }

        /// <summary>
        /// Constructs a new Boss2 enemy.
        /// </summary>
        /// <param name="renderer">The renderer.</param>
        /// <param name="content">The loader to use.</param>
        public Boss2(IRenderer renderer, ILoader content)
        {
            this.renderer = renderer;

            // These values apply to any difficulty other than Hard or Easy.
            int attackCooldown = 80;
            float homingSpeed = 0.22f;
            int attackRestTime = 45;
            float weaveSpeed = 0.15f;
            float radialSpeed = 20f;

            difficulty = DifficultyManager.Difficulty;

            // Hard shortens both rest times and speeds up the bullets, while Easy lengthens the
            // rests, slows the bullets and lowers multiAttackCount to 3.
            switch (difficulty)
            {
                case DifficultyLevel.Hard:
                    attackCooldown = 40;
                    attackRestTime = 20;
                    weaveSpeed = 0.25f;
                    radialSpeed = 26.5f;
                    homingSpeed = 0.4f;
                    break;

                case DifficultyLevel.Easy:
                    attackCooldown = 120;
                    attackRestTime = 60;
                    weaveSpeed = 0.1f;
                    homingSpeed = 0.17f;
                    multiAttackCount = 3;
                    radialSpeed = 14f;
                    break;

                default:
                    break;
            }

            myHud = new BossHud(renderer, content);
            myHud.Health = 1;

            machine = new StateMachine(this, "Nothing");

            RegisterComponent(new Positionable(this));
            RegisterComponent(new WeaveMovement(this, 0.0025f, new Vector2(36, 0), 0.2f, 1.1f, new Vector2(8, 0), 240));
            RegisterComponent(new StandardTransform(this));

            // GetFirstComponent is resolved on each tick rather than here, so the damage model
            // being registered later in the constructor is fine.
            OnTick += (dt) =>
            {
                machine.Tick(dt);
                int health = GetFirstComponent<StandardDamageModel>().HitPoints;
                myHud.Health = (float)health / maxHealth;
            };

            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Boss2New-Front")));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Boss2New-Mid")));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Boss2New-Back")));
            // Only the front weak-point lines get 1.0; the invulnerable front, mid and back lines
            // get 0.
            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss2New-FrontWeak", 1.0f, this)));
            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss2New-FrontInvuln", 0, this)));
            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss2New-Mid", 0, this)));
            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss2New-Back", 0, this)));

            RegisterComponent(new WaveBulletShot(this, new Vector2(-6.77073f, 0), 0, 18, radialSpeed, weaveSpeed, 0, 1.4f));

            // Indices 0 to 2 sit at positive Y, and indices 3 to 5 mirror them with Y and the last
            // argument negated. Index n and n + 3 therefore form the mirrored pair that
            // DoubleHomingAttack fires.
            RegisterComponent(new HomingBulletShot(this, new Vector2(-2.88092f, 5.17666f) * 1.3f, homingSpeed, -5));
            RegisterComponent(new HomingBulletShot(this, new Vector2(-0.77398f, 5.99073f) * 1.3f, homingSpeed, -10));
            RegisterComponent(new HomingBulletShot(this, new Vector2(1.23459f, 6.30044f) * 1.3f, homingSpeed, -15));

            RegisterComponent(new HomingBulletShot(this, new Vector2(-2.88092f, -5.17666f) * 1.3f, homingSpeed, 5));
            RegisterComponent(new HomingBulletShot(this, new Vector2(-0.77398f, -5.99073f) * 1.3f, homingSpeed, 10));
            RegisterComponent(new HomingBulletShot(this, new Vector2(1.23459f, -6.30044f) * 1.3f, homingSpeed, 15));

            RegisterComponent(new StandardDamageModel(this, 20000, 0, maxHealth));

            RegisterComponent(new RenderableFlasher(this));

            // Timer indices follow this order: 0 is the attack cooldown, 1 the bullet rest, 2 the
            // 300-tick end-level delay and 3 the 180-tick claw-close delay.
            RegisterComponent(new Timer(this, attackCooldown));
            RegisterComponent(new Timer(this, attackRestTime));
            RegisterComponent(new Timer(this, 300));
            RegisterComponent(new Timer(this, 180));

            claws[0] = new Boss2Claw(renderer, content, this, false);
            claws[1] = new Boss2Claw(renderer, content, this, true);

            AddEnemy(claws[0]);
            AddEnemy(claws[1]);

            // The attack cycle does not begin until the weave movement reports arrival.
            GetFirstComponent<WeaveMovement>().OnArrived += GetComponent<Timer>(0).Start;

            GetComponent<Timer>(0).OnTimeReached += ChooseAttack;
            // ShootBullets restarts timer 1 itself, so it keeps firing every attackRestTime ticks.
            GetComponent<Timer>(1).OnTimeReached += ShootBullets;
            // Started at the end of the Dying sequence, this timer deactivates the boss and ends
            // the level 300 ticks later.
            GetComponent<Timer>(2).OnTimeReached += () =>
            {
                Active = false;
                EndLevel = true;
            };
            // Closes the claws 180 ticks after activation, because activation starts this timer.
            GetComponent<Timer>(3).OnTimeReached += () =>
            {
                Level.Play("Boss02_ClawsClose");
                claws[0].Close();
                claws[1].Close();
            };

            singleHatchSelector = new FilteredRandomInts(rand, 0, 5);
            doubleHatchSelector = new FilteredRandomInts(rand, 0, 2);
            bulletAngleSelector = new FilteredRandomInts(rand, 0, 2);

            claws[0].OnOpened += () => { shootBullets = true; };

            OnActivate += () =>
            {
                ActivateEnemy(claws[0]);
                ActivateEnemy(claws[1]);
                GetComponent<Timer>(3).Start();
            };

            OnActivate += () =>
                {
                    Level.PrepareMusic("Boss");
                    Level.PlayMusic("Boss");
                    LayerManager.Push(myHud);
                    myHud.Tick(0);
                    myHud.IsVisible = true;
                };

            // The guard makes a second kill while already dying do nothing, so the bullets are not
            // cleared, the claws killed or Dying re-entered twice.
            OnKill += () =>
            {
                if (machine.State == "Dying")
                {
                    return;
                }
                Level.RemoveAllBullets();

                myHud.IsVisible = false;

                foreach (Boss2Claw claw in claws)
                {
                    claw.Kill();
                }

                machine.State = "Dying";
            };

            OnDeactivate += () =>
                {
                    foreach (Boss2Claw claw in claws)
                    {
                        claw.Active = false;
                    }
                };

            // The bullet timer starts at creation rather than activation, and shots stay gated by
            // shootBullets until claws[0] opens.
            OnFinishCreation += () =>
                {
                    GetComponent<Timer>(1).Start();
                };

            // Called after every component and handler is attached.
            FinishRegistration();
        }

        private void ShootBullets()
        {
            // Restarts the timer before checking the flag, so the loop keeps running while bullets
            // are off.
            GetComponent<Timer>(1).Start();
            if (shootBullets)
            {
                float angleDelta;
                switch (bulletAngleSelector.Next())
                {
                    case 0:
                        angleDelta = -30;
                        break;
                    case 1:
                        angleDelta = 0;
                        break;
                    default:
                        angleDelta = 30;
                        break;
                }
                // For example, a selector value of 0 fires the wave shot with a -30 angle delta.
                GetFirstComponent<WaveBulletShot>().Activate(angleDelta);
            }
        }

        private void ResetTimer()
        {
            // Used as a skip turn: the next ChooseAttack runs after attackCooldown ticks with no
            // attack.
            GetComponent<Timer>(0).Start();
        }

        /// <summary>
        /// attackCount is incremented after the switch, so case N handles the Nth step. On Normal,
        /// steps 0 to 7 are single shots and 8 is a double shot. Step 9 opens the claws, 11 rests
        /// and 13 jumps to 17 to close them. Step 14 jumps to default, which resets the counter and
        /// replays case 0, leaving attackCount at 1.
        /// </summary>
        private void ChooseAttack()
        {
            switch (attackCount)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    // Easy rests on step 7, Hard fires mirrored pairs, and Normal and Easy
                    // otherwise fire single shots.
                    if (difficulty == DifficultyLevel.Easy && attackCount == 7)
                    {
                        ResetTimer();
                    }
                    else if (difficulty == DifficultyLevel.Hard)
                    {
                        machine.State = "DoubleHomingAttack";
                    }
                    else
                    {
                        machine.State = "SingleHomingAttack";
                    }
                    break;
                case 8:
                    if (difficulty == DifficultyLevel.Hard)
                    {
                        machine.State = "MultiHomingAttack";
                    }
                    else
                    {
                        machine.State = "DoubleHomingAttack";
                    }
                    break;
                case 9:
                    // Opening the claws lets claws[0]'s OnOpened enable wave bullets. On Easy this
                    // step only rests.
                    Level.Play("Boss02_ClawsOpen");
                    claws[0].Open();
                    claws[1].Open();
                    if (difficulty != DifficultyLevel.Easy)
                    {
                        machine.State = "SingleHomingAttack";
                    }
                    else
                    {
                        ResetTimer();
                    }
                    break;
                // Easy rests on these steps, so its open-claw phase has no homing shots.
                case 10:
                case 12:
                case 16:
                    if (difficulty != DifficultyLevel.Easy)
                    {
                        machine.State = "SingleHomingAttack";
                    }
                    else
                    {
                        ResetTimer();
                    }
                    break;
                case 11:
                case 15:
                    ResetTimer();
                    break;
                // Hard rests here and goes on to close the claws at step 17, while Normal and Easy
                // close them now.
                case 13:
                    if (difficulty == DifficultyLevel.Hard)
                    {
                        goto case 11;
                    }
                    else
                    {
                        goto case 17;
                    }
                // On Normal and Easy, step 14 restarts the cycle; Hard fires a single shot here
                // and continues to 18, which hits default.
                case 14:
                    if (difficulty == DifficultyLevel.Hard)
                    {
                        goto case 10;
                    }
                    else
                    {
                        goto default;
                    }
                case 17:
                    Level.Play("Boss02_ClawsClose");
                    claws[0].Close();
                    claws[1].Close();
                    // Clearing the flag stops ShootBullets firing until the claws open again.
                    shootBullets = false;
                    if (difficulty != DifficultyLevel.Easy)
                    {
                        machine.State = "SingleHomingAttack";
                    }
                    else
                    {
                        ResetTimer();
                    }
                    break;
                default:
                    // Reset to 0 before running case 0, then the trailing increment makes it 1, so
                    // the next call handles step 1.
                    attackCount = 0;
                    goto case 0;
            }
            attackCount++;
        }

        [State]
        private void Nothing(StateInfo info) { }

        [State]
        private void Timing(StateInfo info)
        {
            // Every attack state ends here, and entering it schedules the next ChooseAttack.
            info.OnBegin = () =>
            {
                ResetTimer();
            };
        }

        [State]
        private void SingleHomingAttack(StateInfo info)
        {
            info.OnBegin = () =>
            {
                // Fires one homing shot from the hatch picked by singleHatchSelector.
                GetComponent<HomingBulletShot>(singleHatchSelector.Next()).Fire(1, 100);
            };

            info.AddTransition("Timing", () => { return openHatches == 0; });
        }

        [State]
        private void DoubleHomingAttack(StateInfo info)
        {
            // These locals are captured by the lambdas and persist across entries, so OnBegin must
            // reset them.
            bool shots = false;
            int configuration = 0;

            info.OnBegin = () =>
            {
                configuration = doubleHatchSelector.Next();
                shots = false;
            };

            info.OnTick = (dt) =>
            {
                // The first tick fires the pair and sleeps 20, and the following tick switches to
                // Timing.
                if (!shots)
                {
                    GetComponent<HomingBulletShot>(configuration).Fire(1, 100);
                    GetComponent<HomingBulletShot>(configuration + 3).Fire(1, 100);

                    machine.Sleep(20);
                    shots = true;
                    return;
                }
                machine.State = "Timing";
            };
        }

        [State]
        private void MultiHomingAttack(StateInfo info)
        {
            // The array is reused, so each shuffle starts from the previous entry's order.
            int count = 0;
            int[] order = new int[] { 0, 1, 2, 3, 4, 5 };

            info.OnBegin = () =>
            {
                count = 0;
                // generates a random permutation of the sequence 0,1,2,3,4,5.
                for (int i = 0; i < order.Length - 1; i++)
                {
                    int randInt = rand.NextInt(i, order.Length - 1);
                    int tmp = order[i];
                    order[i] = order[randInt];
                    order[randInt] = tmp;
                }
            };

            info.OnTick = (dt) =>
            {
                // Each tick fires the next hatch in the shuffled order. With six shots, the state
                // changes to Timing right after the sixth, without the trailing delay.
                GetComponent<HomingBulletShot>(order[count]).Fire(1, 100);
                
                count++;
                if (count == multiAttackCount)
                {
                    machine.State = "Timing";
                }
                else
                {
                    machine.Sleep(multiAttackDelay);
                }
            };
            
        }

        [State]
        private void Dying(StateInfo info)
        {
            // Over the first 600 ticks the wreck drifts and turns toward targetPosition while
            // small explosions speed up. At tick 600 a single large blast fires. By tick 606
            // everything is hidden and timer 2 starts.
            int duration = 600;

            Vector3 targetPosition = new Vector3(13, 0, 15);
            float targetYaw = MathHelper.ToRadians(30);
            float targetRoll = MathHelper.ToRadians(-40);
            float targetPitch = MathHelper.ToRadians(70);

            float tick = 0;
            Vector3 originalPosition = new Vector3();

            IRumbleItem[] rumbles = new IRumbleItem[2];
            ICue loop = null;
            bool bigTriggered = false;
            bool invisTriggered = false;

            // Holds the last eased transform; after the duration it stays frozen and is reapplied
            // every tick.
            Matrix trans = Matrix.Identity;

            info.OnBegin = () =>
            {
                bigTriggered = false;
                invisTriggered = false;
                Level.StopMusic();

                originalPosition = new Vector3(GetFirstComponent<Positionable>().Position, 0);

                for (int i = 0; i < 10; i++)
                {
                    // Ten explosions land within radius 1 of local (-6.77, 0), and every
                    // even-numbered one passes 10 instead of 0 as its last argument.
                    Level.MakeExplosion(originalPosition + new Vector3(rand.NextPointInCircle(new Vector2(-6.77f, 0), 1), 0), 3, 4, false, i % 2 == 0 ? 10 : 0);
                }
                Level.Play("LargeExplosion");
                loop = Level.PlayAsCue("ExplosionLoop");
                for (int i = 0; i < 2; i++)
                {
                    // One indefinite rumble is added for each of indices 0 and 1, and they are
                    // swapped for a decaying rumble at the big blast.
                    rumbles[i] = Rumble.AddIndefinite(i, 0.3f, 0.3f);
                }
            };

            info.OnTick = (dt) =>
            {
                // The whole-tick value before dt is added, so the later check can detect crossing
                // into a new integer tick.
                int oldTick = (int)tick;
                tick += dt;

                // bigTriggered makes the large blast fire only once even though tick stays above
                // duration.
                if (!bigTriggered && tick >= duration)
                {
                    bigTriggered = true;
                    for (int i = 0; i < 50; i++)
                    {
                        // Fifty explosions fall inside a radius-17 disc, placed through the frozen
                        // wreck transform.
                        Vector3 position = new Vector3(rand.NextPointInCircle(new Vector2(), 1) * new Vector2(17, 17), 0);
                        position = Vector3.Transform(position, trans);
                        Level.MakeExplosion(position, 4, 5, false, 0);
                    }
                    int quadrant = rand.NextInt(4);

                    for (int i = 0; i < 30; i++)
                    {
                        // Abs folds each direction into the +X/+Y quadrant, and quadrant then flips it
                        // into one of four quadrants in turn. The 30 pieces are thus spread evenly
                        // round the wreck, starting from a random quadrant.
                        Vector3 position = Vector3.Abs(new Vector3(rand.NextDirection(), 0) * rand.NextFloat(0.8f, 1f));
                        switch (quadrant)
                        {
                            case 1:
                                position.X *= -1;
                                break;
                            case 2:
                                position.Y *= -1;
                                break;
                            case 3:
                                position.X *= -1;
                                position.Y *= -1;
                                break;
                            default:
                                break;
                        }
                        quadrant = (quadrant + 1) % 4;
                        position.X *= 8;
                        position.Y *= 8;
                        Vector3 velocity = rand.NextFloat(1.15f, 1.45f) * Vector3.Normalize(position);
                        Vector3 debrisPos = Vector3.Transform(position, trans);
                        Vector3 debrisVel = Vector3.TransformNormal(velocity, trans);
                        Level.SpawnDebris(debrisPos, debrisVel, rand.NextFloat(2.7f, 4.2f), 30, 80, rand.NextInt(0, 5));
                    }
                    
                    
                    // Same local point (2.78, 0, 0) that the flare is centred on during the drift.
                    Vector3 epicentre = Vector3.Transform(new Vector3(2.78f, 0, 0), trans);

                    Vector3 normal = Vector3.TransformNormal(new Vector3(0, 0, -1), trans);

                    Level.GenerateShockwave(epicentre, normal, 10, 8f, 56, 44, 60);

                    Level.Play("BossExplosion");

                    for (int i = 0; i < 2; i++)
                    {
                        Rumble.RemoveIndefinite(rumbles[i]);
                        Rumble.AddRumbleExp(i, 0.8f, 1f, 90);
                    }

                    Level.StopCue(loop);
                }

                if (tick >= duration)
                {
                    // Jitter fades linearly over 120 ticks. At tick 660 it is (1 - 0.5) * 0.65 =
                    // 0.325, and from 720 on it is 0.
                    Level.CameraJitterScale = (1 - MathHelper.Clamp(((tick - duration) / 120), 0, 1)) * 0.65f;

                    // The flare fades over 30 ticks; at tick 615 it is halfway, (2.5, 2, 1.5). The
                    // outer colour fades over 10 ticks.
                    renderer.FlareColor = Vector3.Lerp(Vector3.Zero, new Vector3(5, 4, 3), 1 - MathHelper.Clamp(((tick - duration) / 30), 0, 1));
                    renderer.OuterColor = Vector3.Lerp(Vector3.Zero, new Vector3(2, 1, 0), 1 - MathHelper.Clamp(((tick - duration) / 10), 0, 1));

                    GetFirstComponent<Positionable>().Transform = trans;

                    if (!invisTriggered && tick >= duration + 6)
                    {
                        invisTriggered = true;
                        // The loop walks RenderableController indices until GetComponent returns
                        // null, hiding all three model parts.
                        int i = 0;
                        while (true)
                        {
                            RenderableController c = GetComponent<RenderableController>(i);

                            if (c == null)
                            {
                                break;
                            }

                            c.Renderable.Visible = false;
                            i++;
                        }

                        foreach (var claw in claws)
                        {
                            claw.Hide();
                        }
                        GetComponent<Timer>(2).Start();
                    }

                    return;
                }
                // Runs from 0 toward 1 during the drift; for example, tick 300 gives 0.5.
                float scaledTick = tick / duration;
                Vector3 currentPosition = Vector3.Lerp(originalPosition, targetPosition, Interpolation.SmoothStart(scaledTick));
                float yaw = Interpolation.SmoothStart(0, targetYaw, scaledTick);
                float pitch = Interpolation.SmoothStart(0, targetPitch, scaledTick);
                float roll = Interpolation.SmoothStart(0, targetRoll, scaledTick);

                trans = Matrix.CreateFromYawPitchRoll(pitch, roll, yaw) * Matrix.CreateTranslation(currentPosition);

                GetFirstComponent<Positionable>().Transform = trans;

                // Y is negated before projecting and negated again after the divide by W, so the
                // flare centre comes out in projected screen coordinates.
                Vector4 center = new Vector4(Vector3.Transform(new Vector3(2.78f, 0, 0), trans) * new Vector3(1, -1, 1), 1);
                center = Vector4.Transform(center, renderer.Camera.CreateView() * renderer.Camera.CreateProjNoPortrait(Renderer.LetterboxViewport.Width, Renderer.LetterboxViewport.Height));
                renderer.FlareCenter = new Vector2(center.X, -center.Y) / center.W;
                // The flare grows with the square of progress, so at scaledTick 0.5 it is only a
                // quarter of the way to its full size.
                renderer.FlareSize = Vector2.Lerp(new Vector2(0.6f, 0.9f), new Vector2(1.1f, 1.7f), scaledTick * scaledTick);

                renderer.FlareColor = Vector3.Lerp(Vector3.Zero, new Vector3(3, 2, 1), scaledTick * scaledTick);

                int newTick = (int)tick;
                if (newTick != oldTick)
                {
                    // Explosions fire on every fourth whole tick at first, every second one from
                    // halfway, and every tick from 75%. At tick 302 (scaled 0.503), 302 % 2 == 0
                    // fires.
                    if ((newTick % 4 == 0) || (scaledTick >= 0.5f && newTick % 2 == 0) || scaledTick >= 0.75f)
                    {
                        // A cluster centre is picked inside a 12-by-7 ellipse, two blasts fall
                        // within radius 1 of it, and each has a one-in-five chance of passing 6
                        // instead of 2.
                        Vector3 clusterCenter = new Vector3(rand.NextPointInCircle(new Vector2(), 1) * new Vector2(12, 7), 0);
                        for (int i = 0; i < 2; i++)
                        {
                            Vector3 explosionPos = Vector3.Transform(clusterCenter + new Vector3(rand.NextPointInCircle(new Vector2(), 1), 0), trans);
                            Level.MakeExplosion(explosionPos, 1.4f, 2.8f, false, rand.NextInt(5) == 0 ? 6 : 2);
                        }
                    }
                }
                return;
            };

            info.OnEnd = () =>
            {
                // Leaving Dying deactivates the boss.
                Active = false;
            };
        }
    }
}
