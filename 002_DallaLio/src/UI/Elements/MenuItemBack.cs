using DallaLio.Layers;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Elements
{
	/// <summary>
	/// The strip behind a menu item, built from quads in units of Scale: Color0 tints the outline,
	/// Color1 the fill. Width is the right edge of the furthest quad; quads may start left of 0.
	/// </summary>
	public class MenuItemBack : Element
	{
		IMenuItemDisplay display;
		IRenderer renderer;
		public Vector4 Color0 = Colors.ItemBack;
		public Vector4 Color1 = Colors.BackNormal;
		public Matrix Transform = Matrix.Identity;
		public bool UseLayerLayout = true;

		public MenuItemBack(IRenderer renderer)
		{
			this.renderer = renderer;
			display = renderer.CreateMenuItemDisplay();
		}

		/// <summary>
		/// x0..x1 is the quad's span and u0..u1 the part of the back texture stretched over it.
		/// </summary>
		public void AddQuad(float x0, float x1, float u0, float u1)
		{
			display.AddQuad(x0, x1, u0, u1);
		}

		public void ClearQuads()
		{
			display.ClearQuads();
		}

		public override float Width { get { return display.Width * Scale; } }
		public override float Height { get { return display.Height * Scale; } }

		/// <summary>
		/// Shared scratch array, so TestMouse is not reentrant across threads.
		/// </summary>
		static Vector4[] cornerScratch = new Vector4[4];
		/// <summary>
		/// Tests the cursor against the quads' bounding box after Transform, the same way
		/// Text.TestMouse tests a text box.
		/// </summary>
		public bool TestMouse()
		{
			// No quads, nothing to hit.
			if (display.Height == 0) return false;
			float left = display.MinX * Scale;
			float x = Position.X + left, y = Position.Y, w = Width - left, h = Height;
			if (UseLayerLayout)
			{
				Vector2 s = CalculateScreenPosition();
				x = (s.X + left) / Layer.AdjustedWidth;
				y = s.Y / Layer.AdjustedHeight;
				w /= Layer.AdjustedWidth;
				h /= Layer.AdjustedHeight;
			}
			Vector2 pos = ProcyonContext.ControlManager.CursorPosition;
			Vector2 p = (pos - new Vector2(renderer.LetterboxViewport.X, renderer.LetterboxViewport.Y));
			Vector2 mousePosition = new Vector2((float)p.X / renderer.LetterboxViewport.Width, (float)p.Y / renderer.LetterboxViewport.Height);

			// Cursor and corners go to -1..1 with Y up before the corners are transformed.
			mousePosition = new Vector2(mousePosition.X * 2 - 1, mousePosition.Y * -2 + 1);
			cornerScratch[0] = new Vector4(x, y, 0, 1);
			cornerScratch[1] = cornerScratch[0] + new Vector4(w, 0, 0, 0);
			cornerScratch[2] = cornerScratch[0] + new Vector4(w, h, 0, 0);
			cornerScratch[3] = cornerScratch[0] + new Vector4(0, h, 0, 0);
			for (int i = 0; i < cornerScratch.Length; i++)
			{
				cornerScratch[i].X = cornerScratch[i].X * 2 - 1;
				cornerScratch[i].Y = -(cornerScratch[i].Y * 2 - 1);
				cornerScratch[i] = Vector4.Transform(cornerScratch[i], Transform);
				cornerScratch[i] /= cornerScratch[i].W;
			}
			int rayCasts = 0;
			for (int i = 0; i < cornerScratch.Length; i++)
			{
				int next = (i + 1) % cornerScratch.Length;
				Vector2 a = new Vector2(cornerScratch[i].X, cornerScratch[i].Y);
				Vector2 b = new Vector2(cornerScratch[next].X, cornerScratch[next].Y);
				if (a.X > b.X)
				{
					Vector2 tmp = a;
					a = b;
					b = tmp;
				}
				if (b.X < mousePosition.X || a.X > mousePosition.X)
					continue;
				if (a.X == b.X)
					continue;
				float m = (b.Y - a.Y) / (b.X - a.X);
				float yp = a.Y + (mousePosition.X - a.X) * m;
				if (yp > mousePosition.Y)
				{
					continue;
				}
				rayCasts++;
			}
			// An odd crossing count means the cursor is inside.
			return (rayCasts % 2) == 1;
		}

		/// <summary>
		/// Callers fold brightness into the colours, so the display gets a brightness of 1.
		/// </summary>
		public override void Draw()
		{
			display.Draw(CalculateScreenPosition(), Position, Layer.AdjustedWidth, Layer.AdjustedHeight, Scale, Transform, Color0, Color1, 1, UseLayerLayout);
		}
	}
}
