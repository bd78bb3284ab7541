/*
 * Draws a flat quad through a layer quad made from ColorQuadShader. Its size is fixed at
 * construction. Draw passes the offset scale and Brightness as one shader parameter, then places
 * the quad using Element's origin-based screen position and the owning Layer's adjusted size.
 */
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Assets;
using RenmeFen.Graphics;

namespace DallaLio.Layers
{
	public class ColorQuad : Element
	{
		public Vector4 Color = new Vector4();
		public Matrix Transform = Matrix.Identity;
		ILayerQuad layerQuad;
		IRenderer renderer;
		float width, height;
		float offsetScale;
		public float Brightness = 1;
		public bool UseLayerLayout = true;
		void Initialize(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			this.renderer = renderer;
			this.offsetScale = offsetScale;
			this.width = width;
			this.height = height;
			layerQuad = renderer.CreateLayerQuad("ColorQuadShader");
		}

		public ColorQuad(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			Initialize(renderer, content, width, height, offsetScale);
		}

		public override float Width { get { return width; } }
		public override float Height { get { return height; } }

		public override void Draw()
		{
			layerQuad.BeginDraw();
			layerQuad.SetParameter("OffsetSizeBright", new Vector2(offsetScale, Brightness));
			// Layer must be set before drawing, since both the screen position and the adjusted
			// sizes come from it. Brightness reaches the shader only through the parameter above;
			// the argument after Color is fixed at 1.
			layerQuad.Draw(CalculateScreenPosition(), Position, Layer.AdjustedWidth, Layer.AdjustedHeight, width, height, Scale, Transform, Color, 1, UseLayerLayout);
		}
	}
}
