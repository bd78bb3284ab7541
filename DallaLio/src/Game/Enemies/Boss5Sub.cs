/*
 * A title-safe overlay layer that shows one line of subtitle text over a translucent black strip,
 * both anchored bottom-centre just above the lower edge.
 */
using DallaLio.Layers;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Enemies
{
    class Boss5Sub : Layer
    {
        private Text text;
        private ColorQuad subtitleBackQuad;

        /// <summary>
        /// Makes the backing strip visible at 60% opacity along with the new text; nothing in this
        /// class hides it again.
        /// </summary>
        public void SetSubtitle(string s)
        {
            subtitleBackQuad.Color = new Vector4(0f, 0f, 0f, 0.6f);
            text.DisplayText = s;
        }

        public Boss5Sub(IRenderer renderer, ILoader content, IFont font, IController controller) :
            base(LayerOptions.TitleSafe, false, false)
        {
            text = new Text(renderer, font, 200, 5.5f);
            // The strip is 600 wide and 1.2 times the text's full scale tall, so it frames the
            // text.
            subtitleBackQuad = new ColorQuad(renderer, content, 600, text.FullScale * 1.2f, 0f);
            AddElement(subtitleBackQuad);
            AddElement(text);

            subtitleBackQuad.OriginX = OriginX.Center;
            subtitleBackQuad.OriginY = OriginY.Bottom;
            subtitleBackQuad.Position = new Vector2(0f, -5f);
            // Alpha 0 keeps the strip invisible until the first SetSubtitle.
            subtitleBackQuad.Color = new Vector4(0f, 0f, 0f, 0f);

            text.OriginX = OriginX.Center;
            text.OriginY = OriginY.Bottom;
            text.Position = new Vector2(0f, -5f);
            text.Color = UI.Colors.Subtitle;
        }
    }
}
