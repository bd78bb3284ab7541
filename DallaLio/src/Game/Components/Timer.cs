
/*
 * Counts down on each owner tick and fires OnTimeReached once when the count runs out. Start arms
 * it, Stop pauses it, and the owner's kill disarms it until Reset restores the constructor's tick
 * count.
 */
namespace DallaLio.Game.Components
{
    public class Timer : Component
    {
        public ComponentTrigger OnTimeReached;
        private readonly int defaultTickCount;
        private int TickCount;
        private bool killed;
        public bool running;

        public override void Reset()
        {
            TickCount = defaultTickCount;
            killed = false;
            ticks = 0f;
            running = false;
        }

        private float ticks;
        public void Start()
        {
            ticks = TickCount;
            running = true;
        }
        public void Start(int tickCount)
        {
            // After the owner is killed a new count is ignored; Reset clears this flag.
            if (killed)
                return;
            TickCount = tickCount;
            Start();
        }
        public void Stop()
        {
            running = false;
        }

        public Timer(ComponentEnemy e, int tickCount) : base(e)
        {
            defaultTickCount = TickCount = tickCount;

            e.OnTick += (dt) =>
            {
                if (!running)
                    return;
                ticks -= dt;
                // With a count of 30 and dt of 1, ticks reaches 0 on the 30th tick; running is
                // cleared first, so it fires once per Start.
                if(ticks <= 0f)
                {
                    running = false;
                    if (OnTimeReached != null)
                        OnTimeReached.Invoke();
                    
                }
            };
            e.OnKill += () =>
            {
                killed = true;
                running = false;
            };
        }
    }
}
