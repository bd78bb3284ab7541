/*
 * Scrolling canyon background for level one: two neighboring 400-wide terrain pieces from a ring
 * of 16 slide left while bursts of cloud particles are spawned in the background particle system.
 * Initialize must run first, since it loads the pieces and prepares the music. TickBackground then
 * advances the scroll offset and the cloud timer, and UpdateRenderables places the current piece
 * at x and the next one 400 units to its right.
 */
using System.Collections.Generic;
using System.Linq;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Game.Level;
using DallaLio.Utility;

namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Background)]
    class Level1Background : IBackgroundElement
    {
        private const int TerrainSize = 16;
        private IRenderable[] renderables;

        private const float cloudScrollSpeed = 0.35f;
        private const float scrollSpeed = 0.5f;
        private const int MinCloudFrequency = 30;
        private const int MaxCloudFrequency = 90;

        private int visibleRenderable = 0;
        private bool anyVisible = false;
        private IRenderer renderer;
        private ILoader content;
        private float cloudticks;

        /// <summary>
        /// Scroll offset of the current piece. It starts at -193 and, at 0.5 per unit of dt, passes
        /// -400 after a little over 414 units.
        /// </summary>
        float x = -400 / 2f + 7;

        bool firstTick = true;

        public bool IsFinalStage
        {
            get { return false; }
        }

        public void Notify()
        {

        }

        SmallRandom rand = new SmallRandom(487373);

        /// <summary>
        /// Places one particle inside an ellipse around (cloudX, cloudY): a random direction is
        /// stretched by scaleX and scaleY and shrunk by a random factor. Depth lands between 3 and
        /// 8.6 and size between 3.4 and 10.88.
        /// </summary>
        private void SpawnCloudParticle(float cloudX, float cloudY, float scaleX, float scaleY)
        {
            Vector2 dir = rand.NextDirection();

            float scale = rand.NextFloat(0, 1);

            dir.X *= scaleX * scale;
            dir.Y *= scaleY * scale;

            float dx = dir.X;
            float dy = dir.Y;
            float dz = rand.NextFloat(-3.8f, 1.8f) + 6.8f;

            float rot = rand.NextFloat(0, MathHelper.Pi * 2);

            Vector3 position = new Vector3(dx + cloudX, dy + cloudY, dz);
            int startTex = rand.NextInt(64, 67);
            float size = rand.NextFloat(0.5f, 1.6f) * 6.8f;
            float color = rand.NextFloat(0.4f, 0.7f);

            renderer.BackgroundParticleSystem.SpawnParticle(position, new Vector3(-21, 0, 0), default(Vector3), new Vector2(size, size), new Vector2(size, size), rot, 0, color, color, startTex, 250, 0, 500);
        }

        public Level1Background(IRenderer renderer, ILoader content)
        {
            this.renderer = renderer;
            this.content = content;
        }

        public void TickBackground(float dt)
        {
            renderer.BackgroundParticleSystem.BeginUpdate(dt);

            // Music starts on the first tick rather than in Initialize, which only prepares it.
            if (firstTick)
            {
                firstTick = false;
                ProcyonContext.Music.Play("Level1");
            }

            // cloudticks starts at zero, so a 30-particle cloud is spawned on the very first tick;
            // after that the wait is redrawn from the 30 to 90 range in units of dt.
            if (cloudticks <= 0)
            {
                float dy = rand.NextFloat(-12, 12);

                float scaleX = rand.NextFloat(8, 4) * 1.5f;
                float scaleY = rand.NextFloat(5, 2) * 1.5f;

                for (int i = 0; i < 30; i++)
                {
                    SpawnCloudParticle(36, dy, scaleX, scaleY);
                }

                cloudticks = rand.NextInt(MinCloudFrequency, MaxCloudFrequency);
            }
            cloudticks -= dt;

            // The first two pieces are shown once here; after that, visibility only changes when
            // the offset wraps.
            if (!anyVisible)
            {
                anyVisible = true;
                renderables[0].Visible = true;
                renderables[1].Visible = true;
            }

            this.x -= scrollSpeed * dt;

            // Adding 400 back keeps the two pieces seamless: the piece that left the screen is
            // hidden, the index advances with wrap-around at 16, and the new right-hand neighbor
            // is shown. With visibleRenderable at 15 it wraps to 0 and piece 1 becomes visible.
            if (x < -400f)
            {
                x += 400f;
                renderables[visibleRenderable].Visible = false;
                visibleRenderable++;
                if (visibleRenderable >= TerrainSize)
                {
                    visibleRenderable = 0;
                }
                renderables[(visibleRenderable + 1) % TerrainSize].Visible = true;
            }

            renderer.BackgroundParticleSystem.EndUpdate();
        }

        public void UpdateRenderables()
        {
            renderables[visibleRenderable].Transform = Matrix.CreateTranslation(new Vector3(x, 0, 180));
            renderables[(visibleRenderable + 1) % TerrainSize].Transform = Matrix.CreateTranslation(new Vector3(x + 400, 0, 180));
        }

        public void Initialize(Level.Level level)
        {
            renderer.SetBackgroundParticleSize(BackgroundParticleSize.Default);            
            // The loaded list must hold at least TerrainSize pieces, because indices up to 15 are
            // used.
            this.renderables = content.Load<List<IRenderable>>("Level1Canyon").ToArray();
            ProcyonContext.Music.Prepare("Level1");
        }

        public void Complete(Level.Level level)
        {
        }
    }
}
