using DallaLio.Layers;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Menus
{
	/// <summary>
	/// Shows the screenshot of stage LevelSelection + 1 (0-based, like the stage pivot). All five
	/// screenshots are loaded up front, so changing the selection swaps the picture at once.
	/// </summary>
	public class LevelScreenshotDisplay : Element
	{
		private const int LevelCount = 5;

		public Vector4 Color = new Vector4(1, 1, 1, 1);
		public Matrix Transform = Matrix.Identity;
		public bool UseLayerLayout = true;
		public int LevelSelection;

		ITexture[] screenshots = new ITexture[LevelCount];
		ILayerQuad layerQuad;
		float width, height;
		float offsetScale;

		void Initialize(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			this.width = width;
			this.height = height;
			this.offsetScale = offsetScale;
			for (int i = 0; i < LevelCount; i++)
			{
				screenshots[i] = content.Load<ITexture>(string.Format("Level{0}Screenshot", i + 1));
			}
			layerQuad = renderer.CreateLayerQuad("GamerPictureShader");
		}

		/// <summary>
		/// Width follows the screenshots' aspect, taken from the first one.
		/// </summary>
		public LevelScreenshotDisplay(IRenderer renderer, ILoader content, float height, float offsetScale)
		{
			ITexture t = content.Load<ITexture>("Level1Screenshot");
			Initialize(renderer, content, height * t.Width / t.Height, height, offsetScale);
		}

		public LevelScreenshotDisplay(IRenderer renderer, ILoader content, float width, float height, float offsetScale)
		{
			Initialize(renderer, content, width, height, offsetScale);
		}

		/// <summary>
		/// Like TexturedQuad, Width and Height include Scale.
		/// </summary>
		public override float Width { get { return width * Scale; } }
		public override float Height { get { return height * Scale; } }

		public override void Draw()
		{
			layerQuad.BeginDraw();
			// Same parameters as TexturedQuad, with no rotation.
			layerQuad.SetParameter("OffsetSizeAndAngle", new Vector2(offsetScale, 0));
			layerQuad.SetParameter("samp", screenshots[LevelSelection]);
			layerQuad.Draw(CalculateScreenPosition(), Position, Layer.AdjustedWidth, Layer.AdjustedHeight, width, height, Scale, Transform, Color, 1, UseLayerLayout);
		}
	}
}
