/*
 * Shows one tutorial objective line with controller icon quads inside it over a dark backing quad,
 * near the top or bottom of a 160 by 90 layout.
 */
using System.Collections.Generic;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.UI
{
	public class TutorialObjective : Layer
	{
        const float Scale = 7;

		private Text text;
		private SoftQuad quad;

		private string objective;

        /// <summary>
        /// Each icon quad mapped to its offset from the text position, filled by
        /// MenuMessage.BuildQuadsAndSetText.
        /// </summary>
        private Dictionary<TexturedQuad, Vector2> quads = new Dictionary<TexturedQuad, Vector2>();
		
		private IRenderer renderer;
		private ILoader content;

		private bool bottom;

		public string Objective
		{
			get { return objective; }
			set {
                // Old icons leave the layer before the text is rebuilt.
                foreach (KeyValuePair<TexturedQuad, Vector2> quad in quads)
                {
                    RemoveElement(quad.Key);
                }

				objective = value;
                MenuMessage.BuildQuadsAndSetText(renderer, content, PlayerManager.Player1.Controller, objective, text, quads);

                float y;
                if (bottom)
                {
                    y = 90 - text.Height;
                }
                else
                {
                    y = 20;
                }

                // Centred horizontally: width 100 gives x = 30; top placement at y 20, bottom
                // placement with its lower edge at 90.
                text.Position = new Vector2((160 - text.Width) * 0.5f, y);

                foreach (KeyValuePair<TexturedQuad, Vector2> quad in quads)
                {
                    // The offset marks the icon's centre, so half its width is subtracted.
                    quad.Key.Position = quad.Value + text.Position - new Vector2(quad.Key.Width * 0.5f, 0);
                    AddElement(quad.Key);
                }
			
				// 1.2 times the text width and 0.4 taller, starting 0.2 above, leaving 0.2 above
				// and below; width 100 gives 120 at x = 20.
				quad.Resize(text.Width * 1.2f, text.Height + 0.4f);
				quad.Position = new Vector2((160 - quad.Width) * 0.5f, y - 0.2f);
			}
		}

		public TutorialObjective(IRenderer renderer, ILoader content, IFont font, bool bottom): base(LayerOptions.TitleSafe, false, false)
		{
			this.renderer = renderer;
			this.content = content;
			this.bottom = bottom;

			this.text = new Text(renderer, font, 100, Scale);

			quad = new SoftQuad(renderer, content, 1, 1, 0.7f);
			quad.Color = new Vector4(0, 0, 0, 0.9f);
			quad.OriginX = OriginX.Left;
			quad.OriginY = OriginY.Top;
			text.OriginX = OriginX.Left;
			text.OriginY = OriginY.Top;

			if (!bottom)
			{
				text.Color = Colors.Selected;
			}

			AddElement(quad);
			AddElement(text);
		}
	}
}
