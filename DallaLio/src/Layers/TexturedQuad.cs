/*
 * Draws a textured quad through GamerPictureShader. The texture can be given directly, loaded by
 * asset name, or, with WithHeight, loaded with its width derived from the texture's aspect ratio.
 * Width and Height include Scale for layout. Draw passes the offset scale and Angle to the shader,
 * then draws with Brightness and Color.
 */
using DallaLio.Link;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;

namespace DallaLio.Layers
{
	public class TexturedQuad : Element
	{
		public ITexture Texture;
		public float Angle;
		public Matrix Transform = Matrix.Identity;
		ILayerQuad layerQuad;
		IRenderer renderer;
		protected float width;
		protected float height;
		float offsetScale;
		public float Brightness = 1;
		public Vector4 Color = new Vector4(1, 1, 1, 1);
		public bool UseLayerLayout = true;
		void Initialize(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			this.renderer = renderer;
			this.offsetScale = offsetScale;
			this.width = width;
			this.height = height;
			layerQuad = renderer.CreateLayerQuad("GamerPictureShader");
		}

		public TexturedQuad(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			Initialize(renderer, content, width, height, offsetScale);
		}
		public TexturedQuad(IRenderer renderer, ILoader content, float width, float height, float offsetScale, ITexture tex)
		{
			Initialize(renderer, content, width, height, offsetScale);
			Texture = tex;
		}
		public TexturedQuad(IRenderer renderer, ILoader content, float width, float height, float offsetScale, string assetName)
		{
			Initialize(renderer, content, width, height, offsetScale);
			Texture = content.Load<ITexture>(assetName);
		}
		public static TexturedQuad WithHeight(IRenderer renderer, ILoader content, float height, float offsetScale, string assetName)
		{
			ITexture t = content.Load<ITexture>(assetName);
			// Keeps the texture's aspect ratio: a 200x100 texture drawn 50 high gets a width of
			// 50*200/100 = 100.
			return new TexturedQuad(renderer, content, height * t.Width / t.Height, height, offsetScale, t);
		}

		/// <summary>
		/// Scaled here so origin alignment uses the drawn size, while Draw gets the raw width and
		/// height and Scale as a separate argument.
		/// </summary>
		public override float Width { get { return width * Scale; } }
		/// <summary>
		/// Changes only the height, so the width stays as it was and the aspect ratio can change.
		/// </summary>
		public void SetRawHeight(float height)
		{
			this.height = height;
		}
		public override float Height { get { return height * Scale; } }

		public override void Draw()
		{
			// Without a texture nothing is drawn, although Width and Height still take part in
			// layout.
			if (Texture == null) return;
			layerQuad.BeginDraw();
			layerQuad.SetParameter("OffsetSizeAndAngle", new Vector2(offsetScale, Angle));
			layerQuad.SetParameter("samp", Texture);
			layerQuad.Draw(CalculateScreenPosition(), Position, Layer.AdjustedWidth, Layer.AdjustedHeight, width, height, Scale, Transform, Color, Brightness, UseLayerLayout);
		}
	}
}
