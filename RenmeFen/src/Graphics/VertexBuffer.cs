/*
 * Vertex buffer whose layout comes from the vertex type by reflection: static Elements and Stride
 * properties, public or not, are read once at construction. It keeps a managed byte array of the
 * requested length, registers a resetter so the native buffer can be recreated after a device
 * reset, and builds the native buffer through PostReset. Disposal and finalization hand the native
 * buffer to the device's releaser path and remove the resetter.
 */
using System;
using System.Reflection;
using ProcyonPlatform;

namespace RenmeFen.Graphics
{
	public partial class VertexBuffer : WarnFinalizer
	{
	    byte[] data;
	    GraphicsDevice d3d;
	    bool dynamic;
	    Resettable reset;
	    int lengthInBytes;
	    bool isContentLost;
	    internal unsafe IDirect3DVertexBuffer9 * vb;
	    internal unsafe IDirect3DVertexDeclaration9 * decl;
	    internal int stride;
	    internal VertexElement[] elements;
	    internal Type vertexType;

		public VertexBuffer(GraphicsDevice d3d, Type vertexType, bool dynamic, int lengthInBytes)
		{		    
            bool success = false;
            try {		        
	            this.d3d = d3d;
	            reset = new VertexBufferResetter(this);
	            d3d.AddResettable(reset);
	            data = new byte[lengthInBytes];
	            isContentLost = false;
	            
	            // If the type lacks either property, GetProperty returns null and the GetValue
	            // call below throws, so the finally block disposes the partial buffer.
	            PropertyInfo elementProperty = vertexType.GetProperty("Elements",
	                bindingAttr: BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
	            PropertyInfo strideProperty = vertexType.GetProperty("Stride",
	                bindingAttr: BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
	            
	            this.vertexType = vertexType;
	            // A null target works because both properties are static.
	            this.elements = (VertexElement[]) elementProperty.GetValue(null, null);
                this.stride = (int) strideProperty.GetValue(null, null);
	            
	            this.d3d = d3d;
	            this.dynamic = dynamic;
	            this.lengthInBytes = lengthInBytes;
	            PostReset();
                success = true;
	        }
	        finally {
	            if (!success)
	                Dispose();
	        }
        }
        
        public void SetData<T>(T[] data)
            where T : struct
        {
        	// Forwards the whole array, start 0 and count data.Length, with no options.
        	SetData(0, data, 0, data.Length, SetDataOptions.None);
        }

		public int ByteCount
		{
			get { return lengthInBytes; }
		}

		public bool IsContentLost
		{
			get { return isContentLost; }
		}
        
       protected override unsafe void InternalDispose()
        {
            if (vb != null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) vb));
                vb = null;
            }

            // reset is null if the constructor failed before creating it.
            if (reset != null)
            {
                d3d.RemoveResettable(reset);
            }
        }
                
       protected override unsafe void InternalFinalize()
        {
            if (vb != null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) vb));
                vb = null;
            }

            if (reset != null)
            {
                d3d.RemoveResettable(reset);
            }
        }
	}
}
