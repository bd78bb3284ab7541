/*
 * Draws a header of up to three side-by-side columns: an optional first-player icon, a
 * second-player icon that is always present, and an optional "Total" label, each on a translucent
 * backing quad. Each column slides from Y = 7 to the item's Y over 1.2 seconds, with starts
 * delayed 200, 240 and 280 ms after construction. All positions are computed in PrepareDraw, so
 * changes to X and Y take effect on the next draw.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using ProcyonPlatform.Math;

namespace DallaLio.UI {
	class LevelEndHeader : MenuItem {
		Text totalText;

		SoftQuad p1Back;
		SoftQuad p2Back;
		SoftQuad totalBack;

		TexturedQuad p1;
		TexturedQuad p2;

		IRenderer renderer;

		float spacing;

		/// <summary>
		/// Builds a label whose buffer is sized exactly to s, drawn in the header color.
		/// </summary>
		Text GetText(IFont f, string s) {
			Text t = new Text(renderer, f, s.Length);
			t.DisplayText = s;
			t.OriginX = OriginX.Left;
			t.OriginY = OriginY.Top;
			t.UseLayerLayout = false;
			t.Scale = 0.15384616f;
			t.ShadowOffset = new Vector2(-0.01f, 0.01f);
			t.Color = Colors.Header;
			return t;
		}

		float XModifier = -0.96153843f;

		/// <summary>
		/// Started in the constructor, so the slide-in timing counts from creation.
		/// </summary>
		Stopwatch watch = new Stopwatch();

		public LevelEndHeader(
			IRenderer renderer, ILoader content, IFont font,
			ITexture p1Tex, ITexture p2Tex,
			bool hasTotal)
			: base(false) {
				char groupSeparator = NumberFormatInfo.CurrentInfo.NumberGroupSeparator[0];
				this.renderer = renderer;
				// The column pitch is the width of 14 '3' glyphs plus three of the current
				// culture's group separators, at 80% of the menu text scale; each backing takes
				// 10/12 of it.
				spacing = (14 * font.GetWidth('3') + 3 * font.GetWidth(groupSeparator)) * MenuBase.MenuTextScale * 0.8f;
				Vector4 backColor = new Vector4(0.1f, 0.1f, 0.2f, 0.4f);
				Vector4 p2BackColor = new Vector4(0.05f, 0.05f, 0.1f, 0.4f);

				if (hasTotal) {
					totalText = GetText(font, "Total");
					totalBack = new SoftQuad(renderer, content, spacing *10.0f / 12.0f, 2.1153846f, 0.95f);
					totalBack.Color = backColor;
					totalBack.UseLayerLayout = false;
				}

				// p1 and p1Back exist only when a first-player texture is given; PrepareDraw,
				// AddItem and RemoveItem test p1 for null.
				if (p1Tex != null) {
					p1Back = new SoftQuad(renderer, content, spacing * 10.0f / 12.0f, 2.1153846f, 0.95f);
					p1Back.Color = backColor;
					p1Back.UseLayerLayout = false;
					p1 = new TexturedQuad(renderer, content, 0.3846154f, 0.3846154f, 0.02f);
					p1.Texture = p1Tex;
					p1.UseLayerLayout = false;
				}

				// The second column is always built, with a darker backing; Width and Height are
				// taken from it.
				p2Back = new SoftQuad(renderer, content, spacing * 10.0f / 12.0f, 1.9230769f, 0.95f);
				p2Back.Color = p2BackColor;
				p2Back.UseLayerLayout = false;
				p2 = new TexturedQuad(renderer, content, 0.3846154f, 0.3846154f, 0.02f);
				p2.Texture = p2Tex;
				p2.UseLayerLayout = false;

				Brightness = 1;

				watch.Start();
		}

		public override void HandleInput(IController controller) { }
		public override bool TestMouse() { return false; }
		public override bool Hilight { get; set; }

		float Timer(int offset) {
			// Returns progress clamped to 0..1 over 1200 ms, delayed by -offset ms. With offset
			// -200 at 800 ms elapsed, this gives 600 / 1200 = 0.5; before 200 ms it clamps to 0.
			float time = (watch.ElapsedMilliseconds + offset) / 1200.0f;
			if (time < 0)
				time = 0;

			if (time > 1)
				time = 1;

			return time;
		}

		public override void PrepareDraw(ProcyonPlatform.Math.Matrix transform) {
			float p1Time = Timer(-200);
			float p2Time = Timer(-240);
			float totalTime = Timer(-280);

			// With p1Time at 0 the column sits at 7. As p1Time reaches 1 it slides to Y.
			float tY = Interpolation.SmoothEnd(7, Y, p1Time);

			// Columns start one twelfth of a column left of XModifier, and each later column adds
			// spacing.
			float tX = XModifier - spacing / 12.0f;

			if (p1 != null) {
				p1Back.Position = new Vector2(tX + X, tY);
				p1Back.Transform = transform;
				p1.Position = new Vector2(tX + X + (p1Back.Width - p1.Width) / 2, tY + p1.Height * 0.25f);
				p1.Transform = transform;
			}

			tY = Interpolation.SmoothEnd(7, Y, p2Time);
			// The advance happens even without p1, so the second column keeps its slot.
			tX += spacing;

			p2Back.Position = new Vector2(tX + X, tY);
			p2Back.Transform = transform;
			p2.Position = new Vector2(tX + X + (p2Back.Width - p2.Width) / 2, tY + p2.Height * 0.25f);
			p2.Transform = transform;

			tY = Interpolation.SmoothEnd(7, Y, totalTime);
			tX += spacing;

			if (totalText != null) {
				totalBack.Position = new Vector2(tX + X, tY);
				totalBack.Transform = transform;
				// The label is centered horizontally on its backing and vertically within the band
				// the icons occupy, using p2's height.
				totalText.Position = new Vector2(tX + X + (totalBack.Width - totalText.Width) / 2, tY + p2.Height * 0.25f + (p2.Height - totalText.Height) * 0.5f);
				totalText.Transform = transform;
			}
		}

		public override float Width {
			get {
				return p2Back.Width;
			}
		}

		public override float Height {
			get {
				return p2.Height * 3.0f/2.0f;
			}
		}

		public override float Brightness { get; set; }
		public override float X { get; set; }
		public override float Y { get; set; }

		public override void AddItem(MenuBase menu) {
			if (p1 != null) {
				menu.AddElement(p1Back);
				menu.AddElement(p1);
			}

			menu.AddElement(p2Back);
			menu.AddElement(p2);

			if (totalText != null) {
				menu.AddElement(totalBack);
				menu.AddElement(totalText);
			}
		}

		public override void RemoveItem(MenuBase menu) {
			if (p1 != null) {
				menu.RemoveElement(p1Back);
				menu.RemoveElement(p1);
			}

			menu.RemoveElement(p2Back);
			menu.RemoveElement(p2);

			if (totalText != null) {
				menu.RemoveElement(totalBack);
				menu.RemoveElement(totalText);
			}
		}
	}
}
