/*
 * Runs the boss stage backdrop: a start tile, then a four-tile loop, scrolled on a fixed timeline
 * while a state machine sets per-tile shader values. Each tick the current state runs first.
 * Distance is then recomputed from the elapsed ticks, and its change per dt, plus speedAdder,
 * becomes the scroll speed before the base tick runs. BeginEscape, BeginDeath, SlowDown and
 * SpeedUp only switch the machine to the [State] method of that name.
 */
using DallaLio.Game.Entities;
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Utility;
using DallaLio.Game.Level;
using DallaLio.Math;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.Background)]
    class Boss5Background : TileBackground
    {
        private const float ScrollSpeed = 0.5f;
        private const int SlowdownTicks = 300;
        private const float TrailingDistance = 55.0f;
        private const float StartX = 120.0f;
        private const float ScrollDistance = 1025.0f;
        private const float SlowdownDistance = 75.0f;
        /// <summary>
        /// 950 units in 1900 ticks is 0.5 per tick, the same as ScrollSpeed, and the slowdown curve
        /// starts at that same rate, so the speed does not jump between phases.
        /// </summary>
        private const float ConstVelocityDistance = ScrollDistance - SlowdownDistance;
        private const int ConstVelocityTicks = 1900;
        private const int TotalTicks = ConstVelocityTicks + SlowdownTicks;

        private DallaLio.Utility.SmallRandom rand = new DallaLio.Utility.SmallRandom(101010);

        float brightness = 1.0f;
        float tick = 0.0f;
        Vector4 orangeColor = new Vector4(1.0f, 0.5f, 0.0f, 1.0f);
        Vector4 grayColor = new Vector4(0.2f, 0.2f, 0.25f, 1.0f);
        Vector4 fadingColor = new Vector4(193.0f / 255.0f, 46.0f / 255.0f, 9.0f / 255.0f, 1.0f);

        private StateMachine machine;
        public Level.Level Level;

        private const float LightWaveSpeed = 0.25f / 60.0f;

        /// <summary>
        /// Extra scroll speed added on top of the timeline's rate; only Escape raises it.
        /// </summary>
        private float speedAdder = 0.0f;

        public void BeginEscape()
        {
            machine.State = "Escape";
        }

        public void BeginDeath()
        {
            machine.State = "Death";
        }

        public void SlowDown()
        {
            machine.State = "SlowingDown";
        }

        public const int SpeedUpTicks = 120;

        public void SpeedUp()
        {
            machine.State = "SpeedingUp";
        }

        /// <summary>
        /// Derived each tick from the elapsed tick count, running from -1025 at the start to 0 at
        /// tick 2200.
        /// </summary>
        public float Distance { get; private set; }
        public bool ReachedDestination { get; private set; }

        public Boss5Background(IRenderer renderer, ILoader content)
            : base(renderer, content)
        {
            // Begin switches to Normal on the machine's first tick.
            machine = new StateMachine(this, "Begin");
            Distance = -ScrollDistance;
        }

        protected override void SetupTiles()
        {
            // This scroll speed is overwritten on every tick, and the first tile is pinned to
            // world x 120 rather than to the screen's left edge.
            SetScrollSpeed(ScrollSpeed);
            SetCameraDistance(0.0f);
            SetStartX(StartX);

            Tile("Backgrounds/Level5Back-BossStart");

            BeginLoop();

            Tile("Backgrounds/Level5Back-BossBase");
            Tile("Backgrounds/Level5Back-BossVariant");
            Tile("Backgrounds/Level5Back-BossBase");
            Tile("Backgrounds/Level5Back-BossVariant");

            EndLoop();

            // With only one loop declared, a single Notify ends it and hides every tile.
            RemoveAllAtEnd();
        }

        public override void TickBackground(float dt)
        {
            machine.Tick(dt);

            var lastDistance = Distance;

            tick += dt;

            if (tick < ConstVelocityTicks)
            {
                var interp = tick / ConstVelocityTicks;
                Distance = DallaLio.Math.Interpolation.Linear(-ScrollDistance, -SlowdownDistance, interp);
            }
            else if (tick < TotalTicks)
            {
                // Integral of a speed 0.25*(cos(pi*s/300)+1), which falls from 0.5 to 0; s=0 gives
                // -75 and s=300 gives 0.5*(300*pi)/(2*pi) - 75 = 0.
                var slowdownInterp = (tick - ConstVelocityTicks);
                var interpInv = (float)SlowdownTicks;
                Distance = 0.5f * (interpInv * (float)System.Math.Sin(3.14159f * slowdownInterp / interpInv) + 3.14159f * slowdownInterp) / 6.28319f - SlowdownDistance;
            }
            else
            {
                Distance = 0.0f;
                ReachedDestination = true;
            }

            // For example 0.5 during the linear phase, so the tiles move in step with Distance.
            var scrollSpeed = (Distance - lastDistance) / dt + speedAdder;
            SetScrollSpeed(scrollSpeed);

            base.TickBackground(dt);
        }

        float lightWave = 0.0f;
        float orangeToRed = 1.0f;
        float moveScale = 0.0f;

        protected override void Process(IBackground tile)
        {
            // Every visible tile gets the same values, so one state drives the whole backdrop.
            tile.SetVector1(new Vector4(lightWave, brightness, orangeToRed, moveScale));
        }

        [State]
        void Begin(StateInfo info)
        {
            info.OnTick = dt =>
            {
                machine.State = "Normal";
            };
        }

        [State]
        void Normal(StateInfo info)
        {
            var tick = 0.0f;
            var musicPlayed = false;

            info.OnBegin = () =>
            {
                musicPlayed = false;
                ProcyonContext.Music.FadeOut();

                ProcyonContext.Music.Prepare("FinalBoss");
            };

            info.OnTick = dt =>
            {
                tick += dt;

                if (!musicPlayed && tick >= 346.0)
                {
                    musicPlayed = true;
                    ProcyonContext.Music.Play("FinalBoss");
                }

                // The ease input is 0 at tick 400 and 1 at tick 445, so moveScale ramps in after
                // the music starts at 346.
                var t = (tick - 1 * 400.0f) / (3 * 15);
                t = Interpolation.SmoothBoth(t);

                lightWave += LightWaveSpeed * dt;
                brightness = 1.0f;
                orangeToRed = 0.0f;
                moveScale = t;
            };
        }

        [State]
        void SlowingDown(StateInfo info)
        {
            var tick = 0.0f;

            info.OnBegin = () =>
            {
                tick = 0.0f;
            };

            info.OnTick = dt =>
            {
                tick += dt;

                // Over 230 ticks the wave slows to a stop, brightness and moveScale fall to 0 and
                // orangeToRed rises to 1; after that the machine moves to Nothing.
                const int fadeTicks = 5 * 46;

                var time = Interpolation.SmoothStart(tick / fadeTicks);
                var speed = Interpolation.Linear(LightWaveSpeed, 0.0f, time);
                lightWave += speed * dt;

                brightness = 1.0f - time;
                orangeToRed = time;
                moveScale = 1.0f - time;

                if (tick >= fadeTicks)
                    machine.State = "Nothing";
            };
        }

        /// <summary>
        /// This state sets no handlers, so the shader values stay as the previous state left them.
        /// </summary>
        [State]
        void Nothing(StateInfo info)
        {

        }

        [State]
        void SpeedingUp(StateInfo info)
        {
            var tick = 0.0f;

            info.OnBegin = () =>
            {
                tick = 0.0f;
            };

            info.OnTick = dt =>
            {
                tick += dt;

                // Mirror of SlowingDown over 120 ticks: the wave speeds up to 0.5/60, twice
                // LightWaveSpeed, while brightness and moveScale rise to 1.
                var time = Interpolation.SmoothStart(tick / SpeedUpTicks);
                var speed = Interpolation.Linear(0.0f, 0.5f / 60.0f, time);
                lightWave += speed * dt;

                brightness = time;
                orangeToRed = 1.0f;
                moveScale = time;

                if (tick >= SpeedUpTicks)
                    machine.State = "Fast";
            };
        }

        [State]
        void Fast(StateInfo info)
        {
            info.OnTick = dt =>
            {
                lightWave += 0.5f / 60.0f * dt;

                brightness = 1.0f;
                orangeToRed = 1.0f;
                moveScale = 1.0f;
            };
        }

        [State]
        void Death(StateInfo info)
        {
            var tick = 0.0f;
            
            info.OnBegin = () =>
            {
                tick = 0.0f;
            };

            info.OnTick = dt =>
            {
                tick += dt;

                // Same fade as SlowingDown, but orangeToRed stays at 1 and the state never exits
                // on its own.
                const int fadeTicks = 5 * 46;

                var time = Interpolation.SmoothStart(tick / fadeTicks);
                var speed = Interpolation.Linear(LightWaveSpeed, 0.0f, time);
                lightWave += speed * dt;

                brightness = 1.0f - time;
                orangeToRed = 1.0f;
                moveScale = 1.0f - time;
            };
        }

        [State]
        public void Escape(StateInfo info)
        {
            var t = 0.0f;
            var speed = 0.5f / 60.0f;

            info.OnTick = dt =>
            {
                // t reaches 1 after 120 units of dt and is held there, so speedAdder settles at 1;
                // moveScale keeps whatever value the previous state set.
                t += speed * dt;

                if (t > 1.0f)
                    t = 1.0f;

                speedAdder = Interpolation.SmoothBoth(0.0f, 1.0f, t);

                brightness = 0.0f;
                orangeToRed = 1.0f;
            };
        }
    }
}
