/*
 * Gathers engine-wide frame statistics in static counters and shows them as on-screen numbers.
 * TickGame is meant for each game update, TickRender for each rendered frame and DrawPrim for each
 * draw call; these turn counts into rates, and each layer tick copies the latest figures into the
 * text elements.
 */
namespace DallaLio.UI
{
    using System.Diagnostics;
    using System.Text;

    using DallaLio;
    using DallaLio.Layers;
    using DallaLio.Link;
    using DallaLio.Utility;

    using ProcyonPlatform.Math;

    public class StatHud : Layer
    {
        /// <summary>
        /// Static, so every instance shows the same figures.
        /// </summary>
        private static int GameTicks = 0;
        private static int RenderTicks = 0;

        private static Stopwatch gameWatch = new Stopwatch();
        private static Stopwatch renderWatch = new Stopwatch();

        private static int gameRate = 0;
        private static int renderRate = 0;

        private static int drawPrimCalls = 0;
        private static int frameCount = 0;
        private static int drawPrimsPerFrame = 0;
        
        private Text gameFps;
        private Text movement;
        private Text drawCalls;
        private Text traces;
        private IFont font;
        StringBuilder builder = new StringBuilder(6000);

        public StatHud(IRenderer renderer, IFont font) : base(LayerOptions.TitleSafe, false, false)
        {
            this.font = font;
            this.traces = new Text(renderer, font, 6000, 6);
            gameFps = new Text(renderer, font, 16, 5);
            movement = new Text(renderer, font, 64, 5);
            drawCalls = new Text(renderer, font, 16, 5);

            AddElement(gameFps);
            AddElement(movement);
            AddElement(drawCalls);
            AddElement(this.traces);

            // Trace text in yellow.
            this.traces.Color = new Vector4(1, 1, 0, 1); 

            // FPS sits bottom-left, movement bottom-right and draw calls at the middle of the
            // right edge; every position is zero, so the origin alone places each.
            gameFps.OriginX = OriginX.Left;
            gameFps.OriginY = OriginY.Bottom;
            gameFps.Position = new Vector2(0, 0);

            movement.OriginX = OriginX.Right;
            movement.OriginY = OriginY.Bottom;
            movement.Position = new Vector2(0, 0);

            drawCalls.OriginX = OriginX.Right;
            drawCalls.OriginY = OriginY.Center;
            drawCalls.Position = new Vector2(0, 0);
        }

        /// <summary>
        /// Starts the watch on first use; once more than 500 ms have passed, the count becomes
        /// ticks per second: 31 ticks over 510 ms gives 31000 / 510 = 60 after integer division.
        /// Restarting the watch and zeroing the count opens a fresh window.
        /// </summary>
        public static void TickGame()
        {
            if(!gameWatch.IsRunning)
            {
                gameWatch.Start();
            }

            GameTicks++;
            if (gameWatch.ElapsedMilliseconds > 500)
            {
                gameRate = GameTicks * 1000 / (int)gameWatch.ElapsedMilliseconds;
                gameWatch.Reset();
                gameWatch.Start();
                GameTicks = 0;
            }
        }

        public static void DrawPrim()
        {
            drawPrimCalls++;
        }

        public static void TickRender()
        {
            if (!renderWatch.IsRunning)
            {
                renderWatch.Start();
            }

            RenderTicks++;
            if (renderWatch.ElapsedMilliseconds > 500)
            {
                renderRate = RenderTicks * 1000 / (int)renderWatch.ElapsedMilliseconds;
                renderWatch.Reset();
                renderWatch.Start();
                RenderTicks = 0;
            }

            // Averages draw calls over each block of 10 frames: 250 calls give 25 per frame,
            // keeping the integer part.
            frameCount++;
            if (frameCount >= 10)
            {
                drawPrimsPerFrame = drawPrimCalls / frameCount;
                drawPrimCalls = 0;
                frameCount = 0;
            }
        }

        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);
            gameFps.DisplayNumber = gameRate;
            movement.DisplayText = "";
            drawCalls.DisplayNumber = drawPrimsPerFrame;
            traces.DisplayText = "";
        }

    }
}
