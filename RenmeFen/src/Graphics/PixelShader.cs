/*
 * Wraps a native Direct3D pixel shader built from a byte array and kept alive across device resets
 * by a resetter registered with the device. The constructor registers the resetter, stores the
 * device and bytes, then calls PostReset to create the shader, disposing itself if any step
 * throws. Disposal and finalization never release the native pointer directly: they hand it to the
 * device as a Releaser, which releases it now or queues it.
 */
using ProcyonPlatform;

namespace RenmeFen.Graphics
{
    public partial class PixelShader : WarnFinalizer
    {
        byte[] data;
        Resettable reset;
        GraphicsDevice d3d;
        internal unsafe IDirect3DPixelShader9 * shader;
        
	    public unsafe PixelShader(GraphicsDevice d3d, byte[] data)
	    {		    
            bool success = false;
            try {		        
	            reset = new PixelShaderResetter(this);
	            d3d.AddResettable(reset);
	            shader = null;
    		    
	            this.d3d = d3d;
	            this.data = data;

	            PostReset();
                success = true;
	        }
	        finally {
	            if (!success)
	                Dispose();
	        }
        }
        
        /// <summary>
        /// The resetter leaves the device's reset list too, so no later reset recreates the shader.
        /// </summary>
        protected override unsafe void InternalDispose()
        {
            if (shader != null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) shader));
                shader = null;
            }
            d3d.RemoveResettable(reset);
        }
        
        protected override unsafe void InternalFinalize()
        {
            if (shader != null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) shader));
                shader = null;
            }
        }
    }
}
