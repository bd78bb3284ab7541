/*
 * Shows a 1 by 1 level screenshot element colored black, with alpha eased between 0 and 0.65 by
 * the transition amount. It blocks input but turns off update and display blocking, and
 * SetTargetScreenshot records an index in a field.
 */
using DallaLio.Layers;
using DallaLio.Math;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Menus
{
    class ScreenshotBackdrop : MenuBackdrop
    {
        LevelScreenshotDisplay screen;

        int targetScreenshot;

        public ScreenshotBackdrop(IRenderer renderer, ILoader content, IFont font)
            : base(renderer, content, font)
        {
            BlockUpdate = false;
            BlockDisplay = false;
            BlockInput = true;

            screen = new LevelScreenshotDisplay(renderer, content, 1, 1, 0);
            screen.UseLayerLayout = false;
            AddElement(screen);
        }

        public void SetTargetScreenshot(int which)
        {
            targetScreenshot = which;
        }
        
        protected override void PositionBackground(float transitionAmount, float brightness)
        {
            screen.Color = new Vector4(0, 0, 0, Interpolation.SmoothBoth(0, 0.65f, transitionAmount));
        }
    }
}
