using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Assets;
using DallaLio.UI;
using RenmeFen.Graphics;

namespace DallaLio.Layers
{
	public class Text : Element
	{
		IText textLink;
		IRenderer renderer;
		IFont font;
		public bool Outline;
		public float OutlineSize;
		public int TextLength { get { return textLink.TextLength; } }
		public float Alpha = 1;
		public bool UseLayerLayout = true;
		public Matrix Transform = Matrix.Identity;

		public float FullScale { get { return Scale * ScaleModifier * size; } }
		public override float Width { get { return Scale * ScaleModifier * textLink.Width * size; } }
		/// <summary>
		/// Height does not include ScaleModifier while Width does.
		/// </summary>
		public override float Height { get { return Scale * textLink.Height * size; } }
		public int BufferSize
		{
			get { return textLink.BufferSize; }
			set { textLink.BufferSize = value; }
		}
		public string DisplayText
		{
			get { return textLink.DisplayText; }
			set { textLink.DisplayText = value; }
		}
		/// <summary>
		/// Offsets come back in the same scaled units as Width.
		/// </summary>
		public void GetCharOffsets(int whichChar, out float x, out float y)
		{
			textLink.GetCharOffsets(whichChar, out x, out y);
			x = x * size * ScaleModifier * Scale;
			y = y * size * ScaleModifier * Scale;
		}
		public int DisplayNumberOffset
		{
			get { return textLink.DisplayNumberOffset; }
			set { textLink.DisplayNumberOffset = value; }
		}
		public long DisplayNumber
		{
			set { textLink.DisplayNumber = value; }
		}
		public int MaxDigits
		{
			get { return textLink.MaxDigits; }
			set { textLink.MaxDigits = value; }
		}
		public int MinDigits
		{
			get { return textLink.MinDigits; }
			set { textLink.MinDigits = value; }
		}

		public Vector4 Color = Colors.Normal;
		public Vector2 ShadowOffset = new Vector2(0.25f, 0.25f);
		public Vector4 OutlineColor = new Vector4();
		public Vector4 ShadowColor = Colors.Shadow;

		float size;
		float ScaleModifier = 1;

		/// <summary>
		/// ScaleModifier comes from the font's SubScale and the buffer is sized to numChars.
		/// </summary>
		public Text(IRenderer renderer, IFont f, int numChars, float size = 1.0f)
		{
			this.renderer = renderer;
			this.textLink = f.GetText(numChars, f.SubScale);
			ScaleModifier = f.SubScale;
			DisplayNumberOffset = 0;
			MinDigits = 1;
			MaxDigits = 10;
			this.font = f;
			this.size = size;
			BufferSize = numChars;
		}

		/// <summary>
		/// Shared scratch array, so TestMouse is not reentrant across threads.
		/// </summary>
		static Vector4[] cornerScratch = new Vector4[4];
		/// <summary>
		/// Tests the cursor against the text box after Transform, by counting edges crossed by a
		/// ray from the cursor.
		/// </summary>
		public bool TestMouse()
		{
			if (textLink.TextLength == 0) return false;
			float x = Position.X, y = Position.Y, w = Width, h = Height;
			if (UseLayerLayout)
			{
				Vector2 s = CalculateScreenPosition();
				// Layout positions are turned into 0..1 fractions of the layer.
				x = s.X / Layer.AdjustedWidth;
				y = s.Y / Layer.AdjustedHeight;
				w /= Layer.AdjustedWidth;
				h /= Layer.AdjustedHeight;
			}
			Vector2 pos = ProcyonContext.ControlManager.CursorPosition;
			Vector2 p = (pos - new Vector2(renderer.LetterboxViewport.X, renderer.LetterboxViewport.Y));
			Vector2 mousePosition = new Vector2((float)p.X / renderer.LetterboxViewport.Width, (float)p.Y / renderer.LetterboxViewport.Height);

			// Cursor is mapped to -1..1 with Y up: the letterbox centre becomes (0,0).
			mousePosition = new Vector2(mousePosition.X * 2 - 1, mousePosition.Y * -2 + 1);
			cornerScratch[0] = new Vector4(x, y, 0, 1);
			cornerScratch[1] = cornerScratch[0] + new Vector4(w, 0, 0, 0);
			cornerScratch[2] = cornerScratch[0] + new Vector4(w, h, 0, 0);
			cornerScratch[3] = cornerScratch[0] + new Vector4(0, h, 0, 0);
			for (int i = 0; i < cornerScratch.Length; i++)
			{
				cornerScratch[i].X = cornerScratch[i].X * 2 - 1;
				// Corners are flipped the same way so both are in clip space before Transform.
				cornerScratch[i].Y = -(cornerScratch[i].Y * 2 - 1);
				cornerScratch[i] = Vector4.Transform(cornerScratch[i], Transform);
				// Divides by W so a perspective Transform gives screen positions.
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
				if (b.X < p0.X || a.X > p0.X)
					continue;
				// Vertical edges cannot cross a vertical ray and would divide by zero.
				if (a.X == b.X)
					continue;
				float m = (b.Y - a.Y) / (b.X - a.X);
				float yp = a.Y + (p0.X - a.X) * m;
				if (yp > p0.Y)
				{
					continue;
				}
				rayCasts++;
			}
			// An odd crossing count means the cursor is inside.
			return (rayCasts % 2) == 1;
		}
		public override void Draw()
		{
			textLink.Draw(CalculateScreenPosition(), Position, Layer.AdjustedWidth, Layer.AdjustedHeight, size * Scale, ScaleModifier, Color, ShadowOffset, ShadowColor, Alpha, Transform, Outline, OutlineSize, OutlineColor, UseLayerLayout);
		}
	}
}
