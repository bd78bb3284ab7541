/*
 * Wraps a native Direct3D vertex shader created from a byte array and registered for device
 * resets. The resetter is added first, then the device and data are stored and PostReset builds
 * the shader; a throw at any step disposes the object. Disposal and finalization pass the native
 * pointer to the device as a Releaser, so the device decides whether to release it now or queue
 * it.
 */
using ProcyonPlatform;

namespace RenmeFen.Graphics
{
    public partial class VertexShader : WarnFinalizer
    {
        byte[] data;
        Resettable reset;
        GraphicsDevice d3d;
        internal unsafe IDirect3DVertexShader9 * shader;
        
	    public unsafe VertexShader(GraphicsDevice d3d, byte[] data)
	    {		    
            bool success = false;
            try {		        
	            reset = new VertexShaderResetter(this);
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
        /// The native shader is handed off and the resetter leaves the device's reset list.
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
