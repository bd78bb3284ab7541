using DallaLio.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// When activated, eases the owner's ConstantSpin2D from its current speed to the target speed
    /// (keeping the spin direction) over the given ticks, then calls OnSpeedReached once.
    /// </summary>
    public class Spin2DSpeedChange : Component
    {
        private readonly float targetSpeed;
        private readonly int ticks;
        private ConstantSpin2D spin;
        private float startSpeed;
        private float endSpeed;
        private float tick;
        private bool active;

        public ComponentTrigger OnSpeedReached;

        public override void Reset()
        {
            active = false;
        }

        public void Activate()
        {
            spin = GetFirstOwnerComponent<ConstantSpin2D>();
            startSpeed = spin.SpinSpeed;
            endSpeed = startSpeed < 0 ? -targetSpeed : targetSpeed;
            tick = 0;
            active = true;
        }

        public Spin2DSpeedChange(ComponentEnemy e, float targetSpeed, int ticks) : base(e)
        {
            this.targetSpeed = targetSpeed;
            this.ticks = ticks;

            // A killed owner never reaches the speed.
            e.OnKill += () =>
            {
                active = false;
            };
            e.OnTick += (dt) =>
            {
                if (!active)
                {
                    return;
                }
                tick += dt;
                spin.SpinSpeed = Interpolation.SmoothBoth(startSpeed, endSpeed, tick / ticks);
                if (tick >= ticks)
                {
                    active = false;
                    if (OnSpeedReached != null)
                    {
                        OnSpeedReached();
                    }
                }
            };
        }
    }
}
