/*
 * Draws a quad through a layer quad made from SoftQuadShader. Its width and height can change
 * after construction through Resize. Draw passes the offset scale and Brightness as one shader
 * parameter, then places the quad by Element's origin-based screen position and the owning Layer's
 * adjusted size.
 */
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Assets;
using RenmeFen.Graphics;

namespace DallaLio.Layers
{
	public class SoftQuad : Element
	{
		public Vector4 Color = new Vector4();
		public Matrix Transform = Matrix.Identity;
		
		ILayerQuad layerQuad;
		IRenderer renderer;
		public bool UseLayerLayout = true;
		float width, height;
		float offsetScale;
		public float Brightness = 1;

		void Initialize(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			this.renderer = renderer;
			this.offsetScale = offsetScale;
			this.width = width;
			this.height = height;
			layerQuad = renderer.CreateLayerQuad("SoftQuadShader");
		}

		public SoftQuad(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			Initialize(renderer, content, width, height, offsetScale);
		}

		/// <summary>
		/// Changes the size used both for origin alignment and for drawing from the next frame on;
		/// Scale is not applied to these values.
		/// </summary>
		public void Resize(float w, float h)
		{
			width = w;
			height = h;
		}

		public override float Width { get { return width; } }
		public override float Height { get { return height; } }

		public override void Draw()
		{
			layerQuad.BeginDraw();
			layerQuad.SetParameter("OffsetSizeBright", new Vector2(offsetScale, Brightness));
			layerQuad.Draw(CalculateScreenPosition(), Position, Layer.AdjustedWidth, Layer.AdjustedHeight, width, height, Scale, Transform, Color, 1, UseLayerLayout);
		}
	}
}
