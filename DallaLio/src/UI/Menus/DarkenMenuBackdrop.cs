/*
 * Lays a centered 600 by 600 black quad over the layers below. Its alpha comes from the base
 * class's transition amount, eased between 0 and 0.65, so the screen dims as a menu opens and
 * clears again as it closes.
 */
using DallaLio.Layers;
using DallaLio.Math;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Menus
{
    class DarkenMenuBackdrop : MenuBackdrop
    {
        ColorQuad fadeoutQuad;

        public DarkenMenuBackdrop(IRenderer renderer, ILoader content, IFont font)
            : base(renderer, content, font)
        {
            BlockUpdate = false;
            BlockDisplay = false;
            BlockInput = true;

            fadeoutQuad = new ColorQuad(renderer, content, 600, 600, 1);
            fadeoutQuad.OriginX = OriginX.Center;
            fadeoutQuad.OriginY = OriginY.Center;
            fadeoutQuad.Color = new Vector4(0, 0, 0, 1);
            AddElement(fadeoutQuad);
        }

        protected override void PositionBackground(float transitionAmount, float brightness)
        {
            fadeoutQuad.Color = new Vector4(0, 0, 0, Interpolation.SmoothBoth(0, 0.65f, transitionAmount));
        }
    }
}
