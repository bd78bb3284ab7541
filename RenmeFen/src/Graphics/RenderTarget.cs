/*
 * Texture that can be drawn into, with optional multisampling and an optional D24S8 depth-stencil
 * surface. Its native objects are created in PostReset and handed to the device's releaser path in
 * PreReset, disposal and finalization, so a reset discards them and marks the content lost.
 * SetAsTarget binds the color and depth surfaces and records that drawing happened;
 * PrepareForRender later copies a multisampled surface into the texture before it is sampled.
 */
using System.Drawing;
using ProcyonPlatform;

namespace RenmeFen.Graphics
{
	public class RenderTarget : Texture
	{
		protected int multisample;
		protected bool wasRendered;
		protected bool wantDepth;
		protected _D3DFORMAT format;
		protected unsafe IDirect3DSurface9 * rt;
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
	            
	            // A sample count of 1 is stored as 0, so multisample != 0 alone selects the
	            // separate multisampled surface: e.g. 1 becomes 0 and draws straight into the
	            // texture, while 4 stays 4 and needs a resolve.
	            if (multisample == 1)
	                multisample = 0;
	            this.multisample = multisample;
	            
	            // Creation uses the same PostReset that runs after a device reset; a throw there
	            // reaches the finally block and disposes the partly built target.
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
        /// Render targets live in the default pool, so every reset drops them and their content.
        /// </summary>
        internal override unsafe void PreReset(bool fullRebuild)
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
            if(tex!=null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) tex));
                tex=null;
                // Content is marked lost only when a texture existed to lose; SetAsTarget clears
                // the flag again.
                isContentLost=true;
            }
        }

        /// <summary>
        /// Creates the texture and, for a multisampled target, a separate surface that
        /// PrepareForRender resolves into the texture; otherwise the texture's top level is
        /// drawn to directly.
        /// </summary>
        internal override unsafe void PostReset()
        {
            IDirect3DBaseTexture9 * texture = null;
            // A negative HRESULT is failure; the texture has a single mip level in the default
            // pool.
            if(d3d.Device->CreateTexture((uint)width, (uint)height, 1, Module1.D3DUSAGE_RENDERTARGET, format, _D3DPOOL.D3DPOOL_DEFAULT, &texture, null) < 0)
                throw new System.InvalidOperationException("Could not create render target");
            tex = texture;

            IDirect3DSurface9 * surface = null;
            if(multisample != 0)
                d3d.Device->CreateRenderTarget((uint)width, (uint)height, format, multisample, 0, 0, &surface, null);
            else
                tex->GetSurfaceLevel(0, &surface);
            rt = surface;

            if(wantDepth)
            {
                surface = null;
                // Uses the same sample count as the color surface, quality 0, with discard enabled
                // so depth contents are not kept.
                d3d.Device->CreateDepthStencilSurface((uint)width, (uint)height, _D3DFORMAT.D3DFMT_D24S8, multisample, 0, 1, &surface, null);
                depth = surface;
            }
        }

        /// <summary>
        /// A target without depth draws with no depth buffer bound.
        /// </summary>
        internal unsafe void SetAsTarget(IDirect3DDevice9 * device)
        {
            device->SetRenderTarget(0, rt);
            device->SetDepthStencilSurface(depth);
            wasRendered = true;
            isContentLost = false;
        }

        /// <summary>
        /// Resolves the multisampled surface into the texture before it is sampled.
        /// </summary>
        internal override unsafe void PrepareForRender()
        {
            // wasRendered skips the copy when nothing has been drawn since the last resolve.
            if(multisample != 0 && wasRendered)
            {
                IDirect3DSurface9 * level = null;
                tex->GetSurfaceLevel(0, &level);
                // Same-size copy with no filtering resolves the samples into level 0.
                d3d.Device->StretchRect(rt, null, level, null, _D3DTEXTUREFILTERTYPE.D3DTEXF_NONE);
                ((IUnknown *) level)->Release();
                wasRendered = false;
            }
        }

        /// <summary>
        /// Hands off the surfaces here; the base disposal handles tex and removes the resetter.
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

        /// <summary>
        /// Surfaces are handed off here; the base finalization handles tex.
        /// </summary>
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
