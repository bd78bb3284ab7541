using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// A burning spot on a damaged hull: while active it emits fire and smoke at Offset, placed by
    /// the given Positionable, once per whole tick, drifting backwards as the scene scrolls.
    /// </summary>
    public class SmokeGenerator : Component
    {
        private readonly Positionable pos;
        private readonly float scale;
        private readonly int lifetime;
        private bool active;
        private float tick;

        public Vector3 Offset { get; private set; }

        public override void Reset()
        {
            active = false;
            tick = 0;
        }

        public void Activate()
        {
            active = true;
        }

        public void Deactivate()
        {
            active = false;
        }

        public SmokeGenerator(ComponentEnemy e, Vector3 offset, Positionable pos, float scale, int lifetime) : base(e)
        {
            Offset = offset;
            this.pos = pos;
            this.scale = scale;
            this.lifetime = lifetime;

            e.OnTick += (dt) =>
            {
                if (!active)
                {
                    return;
                }
                int oldTick = (int)tick;
                tick += dt;
                if (oldTick != (int)tick)
                {
                    Vector3 source = Vector3.Transform(Offset, pos.Transform);
                    Entity.Level.MakeFire(source, new Vector2(-8, -0.7f) * 0.5f, new Vector2(-10, 0.7f) * 0.5f, scale, scale, lifetime);
                }
            };
        }
    }
}
