/*
 * Base for 2D, cube and volume textures that recreate their native texture after a device reset.
 * Each factory runs the protected constructor, which registers the resetter, then sets dimensions,
 * format and a face-by-level MipLevelData array through an object initializer, then calls Rebuild.
 * PostReset rebuilds only when no native texture exists, and disposal or finalization hands tex to
 * the device's releaser path.
 */
using System.Drawing;
using ProcyonPlatform;

namespace RenmeFen.Graphics
{
	public partial class Texture : WarnFinalizer
	{
		enum TexType
		{
			TwoD,
			Cube,
			Volume,
		}
		
		TextureResetter reset = null;
		TexType type;
		protected GraphicsDevice d3d;
		internal unsafe IDirect3DBaseTexture9 * tex = null;
		internal int width, height, depth;
		internal _D3DFORMAT format;
		internal MipLevelData[,] levelData;
		
		protected unsafe Texture(GraphicsDevice d3d)
		{
		    bool success = false;
		    try {
		        this.d3d = d3d;
		        reset = new TextureResetter(this);
		        tex = null;
		        d3d.AddResettable(reset);
		        success = true;
		    }
		    finally {
		        if (!success)
		            Dispose();
		    }
		}
		
		public static Texture Create2D(GraphicsDevice d3d, int width, int height, int levels, TextureFormat format)
		{
			// levels sets the second dimension of levelData; e.g. levels 3 gives a 1×3 array.
			Texture texture = new Texture(d3d) {
				levelData = new MipLevelData[1,levels],
				type = TexType.TwoD,
				width = width,
				height = height,
				depth = 1,
				format = (_D3DFORMAT)format,
			};
			texture.Rebuild();
			return texture;
		}
		
		public static Texture CreateCube(GraphicsDevice d3d, int size, int levels, TextureFormat format)
		{
			Texture texture = new Texture(d3d) {
				levelData = new MipLevelData[6,levels],
				type = TexType.Cube,
				width = size,
				height = size,
				depth = size,
				format = (_D3DFORMAT)format,
			};
			texture.Rebuild();
			return texture;
		}

		public static Texture CreateVolume(GraphicsDevice d3d, int width, int height, int depth, int levels, TextureFormat format)
		{
			Texture texture = new Texture(d3d) {
				levelData = new MipLevelData[1,levels],
				type = TexType.Volume,
				width = width,
				height = height,
				depth = depth,
				format = (_D3DFORMAT)format,
			};
			texture.Rebuild();
			return texture;
		}
		
		public int Width
		{
			get { return width; }
		}

		public int Height
		{
			get { return height; }
		}

		public int Depth
		{
			get { return depth; }
		}

		/// <summary>
		/// No-op here; RenderTarget overrides it to resolve multisampled content before sampling.
		/// </summary>
		internal virtual void PrepareForRender()
		{
		}
		
		internal virtual unsafe void PostReset()
		{
		    // A texture that survived the reset is kept, so no second native texture is created.
		    if (this.tex == null)
		        Rebuild();
		}

		protected override unsafe void InternalDispose()
		{
		    if (tex != null)
		    {
	            d3d.AddReleaser(new Releaser((IUnknown *) tex));
		        this.tex = null;
		    }
		    d3d.RemoveResettable(reset);
		}

		protected override unsafe void InternalFinalize()
		{
		    if (tex != null)
		    {
	            d3d.AddReleaser(new Releaser((IUnknown *) tex));
		        this.tex = null;
		    }
		    d3d.RemoveResettable(reset);
		}
	}
}
