using DallaLio.Math;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// A shaking fall: over the ticks given to Start the owner sinks from where it is to the far
    /// point in the first half and comes back to the end point in the second, turning from side
    /// to side in a wiggle that dies away. OnCompleted is called at the end; unless survive is
    /// set, the owner is then deactivated.
    /// </summary>
    public class WigglingDeath : Component
    {
        private readonly Vector3 farPoint;
        private readonly Vector3 endPoint;
        private readonly bool survive;
        private Vector3 startPoint;
        private float ticks;
        private float tick;
        private bool active;

        public ComponentTrigger OnCompleted;

        public override void Reset()
        {
            active = false;
        }

        public void Start(int ticks)
        {
            startPoint = GetFirstOwnerComponent<Positionable>().Position3;
            this.ticks = ticks;
            tick = 0;
            active = true;
        }

        public WigglingDeath(ComponentEnemy e, Vector3 farPoint, Vector3 endPoint, bool survive) : base(e)
        {
            this.farPoint = farPoint;
            this.endPoint = endPoint;
            this.survive = survive;

            e.OnTick += (dt) =>
            {
                if (!active)
                {
                    return;
                }
                tick += dt;
                float t = MathHelper.Clamp(tick / ticks, 0, 1);
                Positionable pos = GetFirstOwnerComponent<Positionable>();
                if (t < 0.5f)
                {
                    pos.Position3 = Vector3.Lerp(startPoint, farPoint, Interpolation.SmoothBoth(t * 2));
                }
                else
                {
                    pos.Position3 = Vector3.Lerp(farPoint, endPoint, Interpolation.SmoothBoth(t * 2 - 1));
                }
                // The wiggle is strongest at the start and gone at the end.
                float wiggle = 1 - t;
                pos.Forward = Vector2.Rotate(new Vector2(-1, 0), (float)System.Math.Sin(tick * 0.6f) * 0.15f * wiggle);

                if (tick >= ticks)
                {
                    active = false;
                    pos.Forward = new Vector2(-1, 0);
                    if (OnCompleted != null)
                    {
                        OnCompleted();
                    }
                    if (!survive)
                    {
                        Entity.Active = false;
                    }
                }
            };
        }
    }
}
