/*
 * Scrolling city background for level two, made of strips tilted 5 degrees about Z and laid side
 * by side, with cloud particle bursts every 10 to 40 units of dt. The loaded strips are split into
 * two halves. Initialize makes the level cycle through the first half, and Notify switches the
 * cycle to the second half, with the strip just before it shown once as a transition.
 * TickBackground keeps three strips in visibleRenderables, oldest first, and UpdateRenderables
 * places them by their order in that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Game.Level;
using DallaLio.Utility;

namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Background)]
    class Level2Background : IBackgroundElement
    {
        private const float scrollSpeed = 0.7f;
        private const float cloudScrollSpeed = 0.36f;
        private const int MinCloudFrequency = 10;
        private const int MaxCloudFrequency = 40;

        private IRenderable[] renderables;
        private List<IRenderable> visibleRenderables = new List<IRenderable>(30);
        /// <summary>
        /// Number of strips shown at once; the first tick makes strips 0 to 2 visible.
        /// </summary>
        private int visibleCount = 3;

        float angle = MathHelper.ToRadians(5);
        private float x;

        float width = 256;

        private IRenderer renderer;
        private ILoader content;
        private bool anyVisible;
        private int nextRenderable;
        private float dist;
        private float cloudticks;

        bool firstTick = true;
        private int minVis;
        private int maxVisExclusive;

        public bool IsFinalStage
        {
            get { return false; }
        }

        public void Notify()
        {
            // With 20 strips, strip 9 comes next and then 10 to 19 repeat. Strip 9 lies outside
            // both cycling ranges, so it appears once after the switch.
            this.nextRenderable = this.renderables.Length / 2 - 1;
            this.minVis = this.renderables.Length / 2;
            this.maxVisExclusive = this.renderables.Length;
        }
        SmallRandom rand = new SmallRandom(39393);

        public Level2Background(IRenderer renderer, ILoader content)
        {
            // Spacing between strips along X: a 256-wide strip tilted by 5 degrees needs 256 / cos
            // 5° ≈ 256.98 units. x starts one spacing to the left.
            dist = width / (float)System.Math.Cos(angle);
            x = -dist;
            this.renderer = renderer;
            this.content = content;
            // Clears any background texture still set, since Level3Background sets one in its
            // Complete.
            renderer.BackgroundTexture = null;
        }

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
            int startTex = rand.NextInt(56, 59);
            float size = rand.NextFloat(0.5f, 1.6f) * 6.8f;
            float color = rand.NextFloat(0.4f, 0.7f);

            renderer.BackgroundParticleSystem.SpawnParticle(position, new Vector3(-21.6f, 0, 0), default(Vector3), new Vector2(size, size), new Vector2(size, size), rot, 0, color, color, startTex, 250, 0, 500);
        }

        private void MakeVisible(IRenderable r)
        {
            r.Visible = true;
            this.visibleRenderables.Add(r);
        }

        /// <summary>
        /// Removing from the list before hiding keeps visibleRenderables equal to the shown strips.
        /// Only the list head is ever removed and new strips are appended, so the head is the
        /// leftmost strip.
        /// </summary>
        private void MakeInvisibile(IRenderable r)
        {
            visibleRenderables.Remove(r);
            r.Visible = false;
        }

        public void TickBackground(float dt)
        {
            if (firstTick)
            {
                firstTick = false;
                ProcyonContext.Music.Play("Level2");
            }

            renderer.BackgroundParticleSystem.BeginUpdate(dt);
            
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

            renderer.BackgroundParticleSystem.EndUpdate();

            if (!anyVisible)
            {
                anyVisible = true;
                for (int i = 0; i < visibleCount; i++)
                {
                    MakeVisible(renderables[i]);
                }
                nextRenderable = visibleCount;
            }
            this.x -= scrollSpeed * dt;

            // When x passes two spacings to the left, one spacing is added back, the oldest strip
            // is dropped and the next one appended, so the three strips stay contiguous. Example:
            // with dist ≈ 256.98, x wraps once below about -513.96 and returns to about -256.98.
            if (x < -dist * 2)
            {
                x += dist;
                MakeInvisibile(this.visibleRenderables[0]);
                MakeVisible(renderables[nextRenderable]);
                nextRenderable++;
                // The cycle wraps only on exact equality with maxVisExclusive and jumps back to
                // minVis. Before Notify that is 0; after it, it is the start of the second half.
                if (nextRenderable == this.maxVisExclusive)
                {
                    nextRenderable = minVis;
                }
            }
        }

        public void UpdateRenderables()
        {
            // Each visible strip gets the same 5° Z rotation and is translated to x plus its list
            // position times dist.
            Matrix rot = Matrix.CreateRotationZ(angle);
            for (int i = 0; i < visibleRenderables.Count; i++)
            {
                IRenderable r = visibleRenderables[i];
                r.Transform = rot * Matrix.CreateTranslation(new Vector3(x + i * dist, 0, 0));
            }
        }

        public void Initialize(Level.Level level)
        {
            this.renderables = content.Load<List<IRenderable>>("Level2City").ToArray();
            this.minVis = 0;            
            // Before Notify, strips 0 through Length/2 - 2 cycle; strip Length/2 - 1 is held back
            // for the switch.
            this.maxVisExclusive = this.renderables.Length / 2 - 1;
            ProcyonContext.Music.Prepare("Level2");
        }

        public void Complete(Level.Level level)
        {
        }
    }
}
