using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Leaves a puff of smoke at a point on the owner once per whole tick, starting delay ticks
    /// after activation. Puffs grow from minScale to maxScale and fade over lifetime ticks.
    /// </summary>
    public class SmokeTrail : Component
    {
        private SmallRandom rand = SmallRandom.Unique();
        private float tick;
        private bool stopped;

        public override void Reset()
        {
            tick = 0;
            stopped = false;
        }

        /// <param name="stopOnKill">Stops the trail when the owner is killed.</param>
        /// <param name="greySmoke">Uses the grey smoke sprites instead of the dark ones.</param>
        public SmokeTrail(ComponentEnemy e, Vector3 offset, int delay, float minScale, float maxScale, int lifetime, bool stopOnKill, bool greySmoke) : base(e)
        {
            e.OnKill += () =>
            {
                if (stopOnKill)
                {
                    stopped = true;
                }
            };

            e.OnTick += (dt) =>
            {
                if (stopped)
                {
                    return;
                }
                int oldTick = (int)tick;
                tick += dt;
                if (tick < delay || oldTick == (int)tick)
                {
                    return;
                }
                Vector3 position = Vector3.Transform(offset, GetFirstOwnerComponent<Positionable>().Transform);
                int sprite = greySmoke ? rand.NextInt(60, 63) : rand.NextInt(56, 59);
                Entity.Level.SpawnParticle(position, new Vector3(), new Vector3(), new Vector2(minScale, minScale), new Vector2(maxScale, maxScale), rand.NextFloat(0, MathHelper.TwoPi), rand.NextFloat(-0.6f, 0.6f), 0.5f, 0f, sprite, lifetime, 0, lifetime);
            };
        }
    }
}
