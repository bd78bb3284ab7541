using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Menus
{
	/// <summary>
	/// Full-screen picture behind a help page: Index picks one of the eleven pictures
	/// (HelpBackground1 to HelpBackground11). They load on an asset thread; nothing is drawn until
	/// Loaded is true.
	/// </summary>
	public class HelpBackgroundDisplay : Element
	{
		private const int PageCount = 11;

		/// <summary>
		/// Loads every page, then marks the display loaded.
		/// </summary>
		private class PageLoad : IAssetThreadItem
		{
			HelpBackgroundDisplay owner;
			ILoader content;

			public PageLoad(HelpBackgroundDisplay owner, ILoader content)
			{
				this.owner = owner;
				this.content = content;
			}

			public void Run()
			{
				for (int i = 0; i < PageCount; i++)
				{
					owner.pages[i] = content.Load<ITexture>(string.Format("HelpBackground{0}", i + 1));
				}
				owner.loaded = true;
			}
		}

		public Vector4 Color = new Vector4(1, 1, 1, 1);
		public int Index;

		ITexture[] pages = new ITexture[PageCount];
		ILayerQuad layerQuad;
		volatile bool loaded;

		public bool Loaded { get { return loaded; } }

		public HelpBackgroundDisplay(IRenderer renderer, ILoader content)
		{
			layerQuad = renderer.CreateLayerQuad("GamerPictureShader");
			ProcyonContext.ThreadPool.EnqueueAsset(new PageLoad(this, content));
		}

		/// <summary>
		/// The whole screen, title-safe margins included; Layer must be set.
		/// </summary>
		public override float Width { get { return Layer.AdjustedWidth; } }
		public override float Height { get { return Layer.AdjustedHeight; } }

		public override void Draw()
		{
			if (!loaded) return;
			layerQuad.BeginDraw();
			layerQuad.SetParameter("OffsetSizeAndAngle", new Vector2(0, 0));
			layerQuad.SetParameter("samp", pages[Index]);
			// Drawn from the screen's corner, not the layer's title-safe origin.
			layerQuad.Draw(Vector2.Zero, Position, Layer.AdjustedWidth, Layer.AdjustedHeight, Width, Height, 1, Matrix.Identity, Color, 1, true);
		}
	}
}
