using System.Drawing;
using IxvaraPlatform;

namespace RenmeFen.Graphics
{
	/// <summary>
	/// Adds a colour surface and an optional depth surface to the base texture; both are released
	/// along with it.
	/// </summary>
	public class RenderTarget : Texture
	{
		protected int multisample;
		protected bool wasRendered;
		protected bool wantDepth;
		/// <summary>
		/// Hides the base class format field, so the base Texture and this class each keep their
		/// own copy.
		/// </summary>
		protected _D3DFORMAT format;
		protected unsafe IDirect3DSurface9 * rt;
		/// <summary>
		/// Hides the base integer depth field with a surface pointer.
		/// </summary>
		protected unsafe IDirect3DSurface9 * depth;
		protected bool isContentLost;
		
		public unsafe RenderTarget(GraphicsDevice d3d, int width, int height, int multisample, TextureFormat format, bool wantDepth)
			: base(d3d)
		{
		    bool success = false;
            try {		        
    		    wasRendered = false;
    		    rt = null;
    		    depth = null;
    		    
                this.width = width;
	            this.height = height;
	            this.d3d = d3d;
	            this.format = (_D3DFORMAT)format;
	            this.wantDepth = wantDepth;
	            
	            // A sample count of 1 is stored as 0, so single-sampled and unsampled targets get
	            // the same value.
	            if (multisample == 1)
	                multisample = 0;
	            this.multisample = multisample;
	            
	            // Builds the native surfaces through the reset path, so first creation and
	            // post-reset creation share one code path.
	            PostReset();
                success = true;
	        }
	        finally {
	            if (!success)
	                Dispose();
	        }
		}

		public bool IsContentLost
		{
			get { return isContentLost; }
		}

        /// <summary>
        /// Releases the surfaces before the base texture, then lets the base remove the resetter.
        /// </summary>
        protected override unsafe void InternalDispose()
        {
            if(rt!=null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) rt));
                rt=null;
            }
            if(depth!=null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) depth));
                depth=null;
            }
            base.InternalDispose();
        }

        protected override unsafe void InternalFinalize()
        {
            if(rt!=null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) rt));
                rt = null;
            }
            if(depth!=null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) depth));
                depth = null;
            }
            base.InternalFinalize();
        }
	}
}
