/*
 * Wraps a text object that the font creates and forwards the text, number and digit settings to
 * it. Its size is the raw text size times Scale, the font's SubScale and the constructor's size.
 * Draw hands the laid-out position and the layer's adjusted size to that object. TestMouse
 * hit-tests the scaled box through the base class, so Layer must be set by AddElement before
 * either is called.
 */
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

		/// <summary>
		/// For example, Scale 1, SubScale 0.5 and size 5.5 give 2.75.
		/// </summary>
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
			// A raw x of 4 with size 5.5, ScaleModifier 1 and Scale 1 becomes 22.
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

		/// <summary>
		/// Fixed at construction; it multiplies every size and offset this element reports.
		/// </summary>
		float size;
		float ScaleModifier = 1;

		/// <summary>
		/// ScaleModifier comes from the font's SubScale and the buffer is sized to numChars.
		/// </summary>
		public Text(IRenderer renderer, IFont f, int numChars, float size = 1.0f)
		{
			this.renderer = renderer;
			// The same SubScale is passed to the font and kept as ScaleModifier, so both share one
			// scale.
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
		/// Tests the cursor against the text box after Transform.
		/// </summary>
		public bool TestMouse()
		{
			// Empty text has no box, so it never counts as hit.
			if (textLink.TextLength == 0) return false;
			return TestMouse(renderer, 0, Width, Height, Transform, UseLayerLayout);
		}
		public override void Draw()
		{
			// Both the computed screen position and the raw Position are passed, along with
			// UseLayerLayout.
			textLink.Draw(CalculateScreenPosition(), Position, Layer.AdjustedWidth, Layer.AdjustedHeight, size * Scale, ScaleModifier, Color, ShadowOffset, ShadowColor, Alpha, Transform, Outline, OutlineSize, OutlineColor, UseLayerLayout);
		}
	}
}
