/*
 * Fades out the music once, on its first background tick; every other member of the level
 * lifecycle does nothing.
 */
using DallaLio.Game.Level;

namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Background)]
    class MusicStopper : IBackgroundElement
    {
        public bool IsFinalStage => false;
        /// <summary>
        /// Cleared after the first fade so that later ticks skip it; without it, FadeOut would be
        /// called again on every tick.
        /// </summary>
        bool firstTick = true;

        public void Notify()
        {
        }

        public void TickBackground(float dt)
        {
            if (firstTick)
            {
                ProcyonContext.Music.FadeOut();
                firstTick = false;
            }
        }

        public void Initialize(Level.Level level)
        {
        }

        public void Complete(Level.Level level)
        {
        }

        public void UpdateRenderables()
        {
        }
    }
}
