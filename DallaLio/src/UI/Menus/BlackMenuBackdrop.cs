/*
 * A menu backdrop that passes its renderer, loader and font to the base and clears the renderer
 * with Color.Transparent for its background.
 */
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Menus
{
    internal class BlackMenuBackdrop : MenuBackdrop
    {
        public BlackMenuBackdrop(IRenderer renderer, ILoader content, IFont font)
            : base(renderer, content, font)
        { }

        /// <summary>
        /// Its only drawing is that single Clear call on the renderer.
        /// </summary>
        protected override void DrawBackground()
        {
            renderer.Clear(Color.Transparent);
        }
    }
}
