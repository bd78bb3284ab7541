/*
 * Fades a black quad over the title screen in step with the backdrop transition. It keeps the most
 * recently built instance so that NoFade can switch the fade off.
 */
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Math;
using DallaLio.Layers;

namespace DallaLio.UI.Menus
{
    class MainMenuBackdrop : MenuBackdrop
    {
        ColorQuad fadeoutQuad;
        bool fadeIn;
        bool readyToFade = false;
        bool noFade = false;

        private static MainMenuBackdrop instance;

        public MainMenuBackdrop(IRenderer renderer, ILoader content, IFont font, bool fadeIn)
            : base(renderer, content, font)
        {
            // True only when MenuBackdrop.Add had to push the starfield and title layers itself;
            // otherwise the opening fade from black is skipped.
            this.fadeIn = fadeIn;

            BlockDisplay = false;
            BlockUpdate = false;
            fadeoutQuad = new ColorQuad(renderer, content, 600, 600, 1);
            fadeoutQuad.OriginX = OriginX.Center;
            fadeoutQuad.OriginY = OriginY.Center;
            fadeoutQuad.Color = new Vector4(0, 0, 0, 1);
            AddElement(fadeoutQuad);

            instance = this;
        }

        public static void NoFade()
        {
            if (instance != null)
                instance.noFade = true;
        }

        protected override void PositionBackground(float transitionAmount, float brightness)
        {
            float t = Interpolation.SmoothBoth(1.0f - transitionAmount);
            // Latches once the opening transition has brought t to zero. After that, the closing
            // transition fades to black even when fadeIn is false.
            if (t <= 0)
                readyToFade = true;
            if ((!readyToFade && !fadeIn) || noFade)
                t = 0;
            fadeoutQuad.Color = new Vector4(0, 0, 0, t);
        }
    }
}
