/*
 * Base for items placed on a Layer. Each element gives its Width and Height, and
 * CalculateScreenPosition aligns it inside the layer by OriginX and OriginY, then adds Position
 * and the layer's adjusted origin. Subclasses draw themselves at that position. TestMouse maps the
 * cursor and the element's transformed box into the same clip space and decides whether the cursor
 * is inside by an even-odd crossing count.
 */
using DallaLio.Link;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;
using DallaLio.Assets;
using RenmeFen;

namespace DallaLio.Layers
{
	public abstract class Element
	{
		public Layer Layer { get; set; }
		public Vector2 Position = new Vector2();
		public float Scale = 1;

		public OriginX OriginX;
		public OriginY OriginY;

		public abstract void Draw();

		public virtual void Update()
		{
		}

		/// <summary>
		/// Example: Layer.Width 100, Width 20 and OriginX.Center give an X of 40, before Position
		/// and the layer's adjusted origin are added.
		/// </summary>
		protected Vector2 CalculateScreenPosition()
		{
			Vector2 originPosition = new Vector2();

			switch (OriginX)
			{
				case OriginX.Left:
					originPosition.X = 0;
					break;
				case OriginX.Right:
					originPosition.X = Layer.Width - Width;
					break;
				case OriginX.Center:
					originPosition.X = (Layer.Width - Width) * 0.5f;
					break;
			}
			switch (OriginY)
			{
				case OriginY.Top:
					originPosition.Y = 0;
					break;
				case OriginY.Bottom:
					originPosition.Y = Layer.Height - Height;
					break;
				case OriginY.Center:
					originPosition.Y = (Layer.Height - Height) * 0.5f;
					break;
			}

			return originPosition + Position + new Vector2(Layer.AdjustedOriginX, Layer.AdjustedOriginY);
		}
		public abstract float Width { get; }
		public abstract float Height { get; }

		/// <summary>
		/// One array shared by all Elements; each TestMouse call overwrites it.
		/// </summary>
		static Vector4[] cornerScratch = new Vector4[4];
		/// <summary>
		/// Tests the cursor against the box from left to right by height (in Position units) after
		/// Transform, by counting edges crossed by a ray from the cursor.
		/// </summary>
		protected bool TestMouse(IRenderer renderer, float left, float right, float h, Matrix transform, bool useLayerLayout)
		{
			float x = Position.X + left, y = Position.Y, w = right - left;
			// With layer layout, the box is moved to its aligned screen position and expressed as
			// fractions of the layer's adjusted size; otherwise the inputs are taken to be in
			// those fraction units already.
			if (useLayerLayout)
			{
				Vector2 s = CalculateScreenPosition();
				x = (s.X + left) / Layer.AdjustedWidth;
				y = s.Y / Layer.AdjustedHeight;
				w /= Layer.AdjustedWidth;
				h /= Layer.AdjustedHeight;
			}
			Vector2 p = (ProcyonContext.ControlManager.CursorPosition - new Vector2(renderer.LetterboxViewport.X, renderer.LetterboxViewport.Y));
			Vector2 mousePosition = new Vector2(p.X / renderer.LetterboxViewport.Width, p.Y / renderer.LetterboxViewport.Height);

			// Maps the viewport fraction to clip space with Y flipped: the viewport centre (0.5,
			// 0.5) becomes (0, 0) and the top-left corner becomes (-1, 1).
			mousePosition = new Vector2(mousePosition.X * 2 - 1, mousePosition.Y * -2 + 1);
			cornerScratch[0] = new Vector4(x, y, 0, 1);
			cornerScratch[1] = cornerScratch[0] + new Vector4(w, 0, 0, 0);
			cornerScratch[2] = cornerScratch[0] + new Vector4(w, h, 0, 0);
			cornerScratch[3] = cornerScratch[0] + new Vector4(0, h, 0, 0);
			for (int i = 0; i < cornerScratch.Length; i++)
			{
				cornerScratch[i].X = cornerScratch[i].X * 2 - 1;
				cornerScratch[i].Y = -(cornerScratch[i].Y * 2 - 1);
				cornerScratch[i] = Vector4.Transform(cornerScratch[i], transform);
				// Divides by W so perspective in the transform is applied before comparing with
				// the cursor.
				cornerScratch[i] /= cornerScratch[i].W;
			}
			int rayCasts = 0;
			for (int i = 0; i < cornerScratch.Length; i++)
			{
				int next = (i + 1) % cornerScratch.Length;
				Vector2 a = new Vector2(cornerScratch[i].X, cornerScratch[i].Y);
				Vector2 b = new Vector2(cornerScratch[next].X, cornerScratch[next].Y);
				Vector2 p0 = mousePosition;
				if (a.X > b.X)
				{
					Vector2 tmp = a;
					a = b;
					b = tmp;
				}
				// Only edges whose X span covers the cursor can cross a vertical ray through it;
				// vertical edges are skipped because their slope is undefined.
				if (b.X < p0.X || a.X > p0.X)
					continue;
				if (a.X == b.X)
					continue;
				float m = (b.Y - a.Y) / (b.X - a.X);
				float yp = a.Y + (p0.X - a.X) * m;
				// Counts the edge only when it passes at or below the cursor, so the ray points
				// downward.
				if (yp > p0.Y)
				{
					continue;
				}
				rayCasts++;
			}
			// An odd number of crossings means the cursor is inside the quadrilateral.
			return (rayCasts % 2) == 1;
		}
	}
}
