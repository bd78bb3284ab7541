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
		/// Tests the cursor against the quads' bounding box after Transform.
		/// </summary>
		public bool TestMouse()
		{
			// No quads, nothing to hit.
			if (display.Height == 0) return false;
			return TestMouse(renderer, display.MinX * Scale, Width, Height, Transform, UseLayerLayout);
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
