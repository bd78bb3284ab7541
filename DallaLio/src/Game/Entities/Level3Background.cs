/*
 * Level-three space background with no geometry: it scrolls a starfield texture by moving the
 * renderer's texture-coordinate window and spawns passing particle streaks. Initialize stores the
 * level, loads the texture and sets the particle depth. Complete then installs the texture, the
 * full window and the Level3Stars particle size. TickBackground records dt and spawns particles,
 * and UpdateRenderables reads that stored dt, so the scroll only advances once a tick has set it.
 */
using DallaLio.Link;
using DallaLio.Game.Level;
using ProcyonPlatform.Math;
using DallaLio.Utility;

namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Background)]
    class Level3Background : IBackgroundElement
    {
        const int ScreenWidth = 4;

        private ILoader content;
        private IRenderer renderer;
        private Level.Level level;

        public bool IsFinalStage
        {
            get { return false; }
        }

        public void Notify()
        {
        }

        float tick = 0;
        private float dt;

        float scrollValue = 0;

        SmallRandom rand = new SmallRandom(1020193);

        bool firstTick = true;

        public Level3Background(IRenderer renderer, ILoader content)
        {
            this.renderer = renderer;
            this.content = content;
        }

        /// <summary>
        /// Spawns a batch whenever the accumulated time passes 2 units. Subtracting 2 rather than
        /// zeroing keeps the remainder, so batches stay evenly spaced.
        /// </summary>
        private void SpawnParticles(float dt)
        {
            tick += dt;
            if (tick > 2)
            {
                tick -= 2;

                // Two large round particles per batch, scale 10, start at x = 24 and move left at
                // 4.5 × 4 = 18 units.
                float speed = 4.5f * 4;
                for (int i = 0; i < 2; i++)
                {
                    Vector3 p = new Vector3(24, rand.NextFloat(-16, 16), rand.NextFloat(0, 6));
                    Vector3 v = new Vector3(-speed, 0, 0);
                    float scale = 10;
                    float color = rand.NextFloat(0.4f, 0.5f);
                    renderer.BackgroundParticleSystem.SpawnParticle(p, v, default(Vector3), new Vector2(scale, scale), new Vector2(scale, scale), rand.NextFloat(0, 6.28319f), 0, color, color, rand.NextInt(68, 71), 400, 0, 10000);
                }

                // Five thin streaks share one speed per batch, between 21 and 49. Their lengths
                // run from 3.3 to 6.6, with height 0.08 and brightness from 0.208 to 0.48.
                speed = rand.NextFloat(0.3f, 0.7f) * 70;
                for (int i = 0; i < 5; i++)
                {
                    Vector3 p = new Vector3(24, rand.NextFloat(-16, 16), rand.NextFloat(0, 9));
                    Vector3 v = new Vector3(-speed, 0, 0);
                    float brightness = rand.NextFloat(0.13f, 0.3f)*1.6f;
                    float scale = rand.NextFloat(3, 6) * 1.1f;
                    renderer.BackgroundParticleSystem.SpawnParticle(p, v, default(Vector3), new Vector2(scale, 0.08f), new Vector2(scale, 0.08f), 0, 0, brightness, brightness, 78, 400, 0, 1000, true);
                }                
            }
        }

        public void TickBackground(float dt)
        {
            this.dt = dt;

            if (firstTick)
            {
                firstTick = false;
                ProcyonContext.Music.Play("Level3");
            }

            renderer.BackgroundParticleSystem.BeginUpdate(dt);
            SpawnParticles(dt);
            renderer.BackgroundParticleSystem.EndUpdate();
        }

        public void UpdateRenderables()
        {
            // The horizontal window is a quarter of the texture wide (1 / ScreenWidth) and slides
            // right as scrollValue grows by 0.0004074074 per unit of dt.
            scrollValue += 0.0004074074f * dt;            
            // The vertical window is 0.94 high and shifts with the camera. A CameraMovementNorm of
            // 1 gives s = 0 and a window from 0 to 0.94, while -1 gives s = 1 and a window from
            // 0.06 to 1.
            float s = (1 - (level.CameraMovementNorm * 0.5f+0.5f));
            float t = 0.060000002f * s;
            Vector2 min = new Vector2(scrollValue / ScreenWidth, t);
            Vector2 max = new Vector2((scrollValue + 1) / ScreenWidth, t + 0.94f);
            renderer.MinBackgroundTex = min;
            renderer.MaxBackgroundTex = max;            
        }

        ITexture backgroundTex;

        public void Complete(Level.Level level)
        {
            renderer.SetBackgroundParticleSize(BackgroundParticleSize.Level3Stars);
            renderer.MinBackgroundTex = new Vector2(0, 0);
            renderer.MaxBackgroundTex = new Vector2(1, 1);

            renderer.BackgroundTexture = backgroundTex;
        }

        public void Initialize(Level.Level level)
        {
            ProcyonContext.Music.Prepare("Level3");
            this.level = level;
            backgroundTex = content.Load<ITexture>("Textures/StarfieldNewLarge.Diffuse");
            renderer.BackgroundParticleSystem.BackgroundDepth = 1;            
        }
    }
}
