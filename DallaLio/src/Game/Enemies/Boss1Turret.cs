/*
 * Drives one boss turret that follows a parent enemy at a fixed offset, turns toward a player and
 * fires either a bullet wave or an aimed burst at random intervals. The constructor picks wave and
 * burst settings from the difficulty and registers the components. It then wires a Timer whose
 * expiry fires one attack and rearms itself with a random delay. The tick handler rotates the
 * Positionable's forward vector toward the target by a capped step. AllowFiring only gates the
 * attacks, so the timer keeps cycling while firing is off.
 */
using System;
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Enemies
{
    public class Boss1Turret : ComponentEnemy
    {
        #region Members
        /// <summary>
        /// Random rearm delay ranges, in the same time units as the tick dt; the wave pair applies
        /// after a wave and the single pair after an aimed burst.
        /// </summary>
        public int MinWaveTimer = 180;
        public int MaxWaveTimer = 350;
        public int MinSingleTimer = 120;
        public int MaxSingleTimer = 300;

        SmallRandom rand = SmallRandom.Unique();
        Positionable pos;
        /// <summary>
        /// Sign of the offset's Y, passed to Level.GetVerticalTargetPlayer to choose which player
        /// to track; turrets on opposite sides of the wing get opposite signs.
        /// </summary>
        float turretSign = 1.0f;
        /// <summary>
        /// Records the last attack kind so SetTimer picks the matching delay range; it starts
        /// false, so the first delay comes from the single range.
        /// </summary>
        bool shotWaves = false;

        int aimedFireCount = 3;
        int aimedFireDelay = 6;

        public bool AllowFiring
        {
            get; set;
        }

        public bool ShootWaves
        {
            get
            {
                // ShootWaves is a view over WavesChance: setting it stores 1 or 0, and reading it
                // tests the chance against 0.5.
                return WavesChance > 0.5f;
            }

            set
            {
                WavesChance = value ? 1 : 0;
            }
        }

        public float WavesChance
        {
            get; set;
        }
        #endregion

        public Boss1Turret(IRenderer renderer, ILoader content, ComponentEnemy parent, Vector3 relativePosition)
        {
            float waveSpeed = 0.2f;
            float waveSpread = 45;
            int waveCount = 20;
            turretSign = System.Math.Sign(relativePosition.Y);

            // Difficulties other than Hard and Easy keep the defaults above: 20 bullets over a
            // spread of 45 at speed 0.2, and an aimed burst count of 3 with a delay of 6.
            switch (DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Hard:
                    waveSpread = 75;
                    waveCount = 50;
                    waveSpeed = 0.35f;
                    aimedFireCount = 5;
                    aimedFireDelay = 8;
                    break;
                case DifficultyLevel.Easy:
                    waveSpeed = 0.18f;
                    waveSpread = 30;
                    waveCount = 15;
                    aimedFireCount = 3;
                    aimedFireDelay = 3;
                    break;
            }

            RegisterComponent(new Positionable(this));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new MatchParentMovement(this, parent, relativePosition));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/GeneralTurret")));
            RegisterComponent(new AimedBulletShot(this, 0));
            RegisterComponent(new WaveBulletShot(this, new Vector2(-1.64136f, 0), 0, waveCount, waveSpread, waveSpeed, 1, 0f));
            // The start value of 1000 is replaced once creation finishes, when SetTimer restarts
            // the timer with a random delay.
            RegisterComponent(new Timer(this, 1000));

            FinishRegistration();

            Timer t = GetFirstComponent<Timer>();
            t.OnTimeReached += delegate ()
            {
                if (AllowFiring)
                {
                    // A roll below WavesChance fires a wave; WavesChance 0 never picks a wave.
                    if (rand.NextFloat() < WavesChance)
                    {
                        shotWaves = true;
                        FireWave();
                    }
                    else
                    {
                        shotWaves = false;
                        FireAimed();
                    }
                }

                // Rearms even while firing is off, so attacks resume on the first expiry after
                // AllowFiring turns true.
                SetTimer();
            };

            OnFinishCreation += delegate ()
            {
                SetTimer();
            };

            pos = GetFirstComponent<Positionable>();
            float turnRate = 0.02f;
            OnTick += delegate (float dt)
            {
                var pPos = pos.GetFullPosition();

                int target = Level.GetVerticalTargetPlayer(turretSign);
                var player = Level.Players[target];
                var tPos = player.Position;

                float targetAngle = (float)System.Math.Atan2(tPos.Y - pPos.Y, tPos.X - pPos.X);
                float currentAngle = (float)System.Math.Atan2(pos.Forward.Y, pos.Forward.X);
                // Wrapping keeps the turn on the shorter side: for a target of 170° and a current
                // angle of -170°, the raw difference of 340° becomes -20°.
                float delta = MathHelper.WrapAngle(targetAngle - currentAngle);
                // The turn is capped at turnRate * dt radians per tick (0.02 at dt 1); a smaller
                // remaining gap snaps straight to the target, so the turret does not overshoot and
                // jitter.
                if (System.Math.Abs(delta) < turnRate * dt)
                {
                    currentAngle = targetAngle;
                }
                else
                {
                    currentAngle += System.Math.Sign(delta) * turnRate * dt;
                }

                // Forward is rebuilt from the angle as a unit vector rather than rotated in place.
                pos.Forward = Vector2.Rotate(new Vector2(1, 0), currentAngle);
            };
        }

        protected override void ResetInternal()
        {
        }

        #region Functions
        public void FireAimed()
        {
            var aBS = GetFirstComponent<AimedBulletShot>();
            // Aimed is cleared before every burst, then the difficulty's count and delay are
            // passed to Fire.
            aBS.Aimed = false;
            aBS.Fire(aimedFireCount, aimedFireDelay);
        }

        public void FireWave()
        {
            GetFirstComponent<WaveBulletShot>().Activate();
        }

        void SetTimer()
        {
            Timer t = GetFirstComponent<Timer>();
            if (shotWaves)
            {
                t.Start(rand.NextInt(MinWaveTimer, MaxWaveTimer));
            }
            else
            {
                t.Start(rand.NextInt(MinSingleTimer, MaxSingleTimer));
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
    }
}
