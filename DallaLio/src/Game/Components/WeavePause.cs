using DallaLio.Math;
using DallaLio.Utility;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Brings the owner's WeaveMovement to a smooth stop and back, the weave counterpart of
    /// PathPause. StartSlowdown eases the weave speed to zero over the slowdown ticks, then sets
    /// Paused and calls OnPaused; StartSpeedup eases it back to the speed it had, then calls
    /// OnResumed.
    /// </summary>
    public class WeavePause : Component
    {
        readonly int SlowdownTicks;
        readonly int SpeedupTicks;

        StateMachine machine;
        WeaveMovement weave;
        float speed;

        public ComponentTrigger OnPaused;
        public ComponentTrigger OnResumed;

        public bool Paused { get; private set; }

        public override void Reset()
        {
            machine.Reset();
            Paused = false;
        }

        public void StartSlowdown()
        {
            // The speed is taken now, so a speed changed between pauses is the one restored.
            weave = GetFirstOwnerComponent<WeaveMovement>();
            speed = weave.Speed;
            machine.State = "SlowDown";
        }

        public void StartSpeedup()
        {
            machine.State = "SpeedUp";
        }

        public WeavePause(ComponentEnemy e, int slowdownTicks, int speedupTicks) : base(e)
        {
            SlowdownTicks = slowdownTicks;
            SpeedupTicks = speedupTicks;

            machine = new StateMachine(this, "Nothing");

            e.OnTick += (dt) =>
            {
                machine.Tick(dt);
            };
            e.OnKill += () =>
            {
                machine.State = "Nothing";
            };
        }

        [State]
        void Nothing(StateInfo info) { }

        [State]
        void SlowDown(StateInfo info)
        {
            float t = 0;
            info.AddTransition("Wait", () =>
            {
                return t >= SlowdownTicks;
            });
            info.OnBegin = () =>
            {
                t = 0;
            };
            info.OnTick = (dt) =>
            {
                t += dt;
                weave.Speed = Interpolation.SmoothBoth(speed, 0, t / SlowdownTicks);
            };
        }

        [State]
        void Wait(StateInfo info)
        {
            info.OnBegin = () =>
            {
                weave.Speed = 0;
                Paused = true;
                if (OnPaused != null)
                {
                    OnPaused();
                }
            };
        }

        [State]
        void SpeedUp(StateInfo info)
        {
            float t = 0;
            info.OnBegin = () =>
            {
                t = 0;
                Paused = false;
            };
            info.OnTick = (dt) =>
            {
                t += dt;
                weave.Speed = Interpolation.SmoothBoth(0, speed, t / SpeedupTicks);
                if (t >= SpeedupTicks)
                {
                    machine.State = "Nothing";
                    if (OnResumed != null)
                    {
                        OnResumed();
                    }
                }
            };
        }
    }
}
