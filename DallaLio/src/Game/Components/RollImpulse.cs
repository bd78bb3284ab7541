using DallaLio.Math;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Kicks the owner's roll out by the given degrees and back again over the given ticks, on
    /// top of the roll other components set that tick.
    /// </summary>
    public class RollImpulse : Component
    {
        private float radians;
        private float ticks;
        private float tick;
        private bool active;

        public override void Reset()
        {
            active = false;
        }

        public void Impulse(float degrees, int ticks)
        {
            radians = MathHelper.ToRadians(degrees);
            this.ticks = ticks;
            tick = 0;
            active = true;
        }

        public RollImpulse(ComponentEnemy e) : base(e)
        {
            e.OnTick += (dt) =>
            {
                if (!active)
                {
                    return;
                }
                tick += dt;
                if (tick >= ticks)
                {
                    active = false;
                    return;
                }
                // Out to the full angle at the halfway point, back to none at the end.
                float t = tick / ticks;
                float amount = t < 0.5f ? Interpolation.SmoothEnd(t * 2) : Interpolation.SmoothBoth(1, 0, t * 2 - 1);
                GetFirstOwnerComponent<Positionable>().Roll += radians * amount;
            };
        }
    }
}
