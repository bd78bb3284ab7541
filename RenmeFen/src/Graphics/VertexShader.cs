using ProcyonPlatform;

namespace RenmeFen.Graphics
{
    public partial class VertexShader : WarnFinalizer
    {
        byte[] data;
        Resettable reset;
        GraphicsDevice d3d;
        internal unsafe IDirect3DVertexShader9 * shader;
        
	    /// <summary>
	    /// Same order as PixelShader: register the resetter, store the bytecode, then create the
	    /// shader through PostReset.
	    /// </summary>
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
        /// Only the native shader is handed off; the resetter is left registered.
        /// </summary>
        protected override unsafe void InternalDispose()
        {
            if (shader != null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) shader));
                shader = null;
            }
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
