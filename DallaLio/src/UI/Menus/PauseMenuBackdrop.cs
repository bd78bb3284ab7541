/*
 * Hands the transition amount and brightness to the renderer's pause texture on each draw. Display
 * blocking is off for the first four ticks and is switched on at the fifth.
 */
using DallaLio.Layers;
using DallaLio.Link;

namespace DallaLio.UI.Menus
{
    public class PauseMenuBackdrop : MenuBackdrop
    {
        private int ticks = 0;
        private float TransitionAmount = 1.0f;
        private float Brightness = 1.0f;

        public PauseMenuBackdrop(IRenderer renderer, ILoader content, IFont font)
            : base(renderer, content, font)
        {
            BlockDisplay = false;
        }

        protected override void PositionBackground(float transitionAmount, float brightness)
        {
            // These are stored because they arrive during the tick but are only used later, in
            // DrawBackground.
            TransitionAmount = transitionAmount;
            Brightness = brightness;
        }

        protected override void DrawBackground()
        {
            renderer.DrawPauseTexture(TransitionAmount, Brightness);
        }
        
        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);

            ticks++;
            if (ticks == 5)
                BlockDisplay = true;
        }
    }
}
