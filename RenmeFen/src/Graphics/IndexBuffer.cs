/*
 * Wraps a native index buffer holding 16-bit or 32-bit indices and keeps a managed byte copy
 * beside it. The constructor registers a resetter with the device, sets the format and index size,
 * then calls PostReset. Dispose and finalization both hand the native pointer to the device's
 * releaser queue and take the resetter off the device's reset list.
 */
using System;
using ProcyonPlatform;

namespace RenmeFen.Graphics
{
	public partial class IndexBuffer : WarnFinalizer
	{
	    byte[] data;
	    GraphicsDevice d3d;
	    bool dynamic;
	    _D3DFORMAT format;
	    UInt32 elementSize;
	    Resettable reset;
	    int elementCount;
	    bool isContentLost;
	    internal unsafe IDirect3DIndexBuffer9 * ib;

		public IndexBuffer(GraphicsDevice d3d, bool dynamic, int elementCount, bool is32bit)
		{		    
            bool success = false;
            try {		        
	            // The resetter is registered first, so a constructor that fails later still
	            // removes it during Dispose.
	            reset = new IndexBufferResetter(this);
	            d3d.AddResettable(reset);
                isContentLost = false;
                
                // The index size sets both the D3D format and the bytes per index: 4 for 32-bit, 2
                // for 16-bit.
                if (is32bit)
                {
                    format = _D3DFORMAT.D3DFMT_INDEX32;
                    elementSize = 4;
                }
                else
                {
                    format = _D3DFORMAT.D3DFMT_INDEX16;
                    elementSize = 2;
                }
	            // Shadow copy sized in bytes, for example 1000 16-bit indices give 2000 bytes.
	            data = new byte[elementSize * elementCount];
    		    
	            // These fields are stored before PostReset runs, so they are already set when it
	            // is called.
	            this.d3d = d3d;
	            this.dynamic = dynamic;
	            this.elementCount = elementCount;
	            PostReset();
                success = true;
	        }
	        finally {
	            // When the constructor fails, ib may still be null, so InternalDispose skips the
	            // release and only removes the resetter.
	            if (!success)
	                Dispose();
	        }
        }
        
        public void SetData<T>(T[] data)
            where T : struct
        {
            // Writes the whole array starting at index 0.
            SetData<T>(0, data, 0, data.Length, SetDataOptions.None);
        }

		public int IndexCount
		{
			get { return elementCount; }
		}

		public bool IsContentLost
		{
			get { return isContentLost; }
		}
        
       /// <summary>
       /// Nulling the pointer after queuing makes a repeat call harmless.
       /// </summary>
       protected override unsafe void InternalDispose()
        {
            if (ib != null)
            {
                // AddReleaser releases the buffer at once on the creating thread. On any other
                // thread it queues the release until RunReleasers runs.
                d3d.AddReleaser(new Releaser((IUnknown *) ib));
                ib = null;
            }

            if (reset != null)
            {
                d3d.RemoveResettable(reset);
            }
        }
                
       /// <summary>
       /// Finalization takes the same path as dispose, so a buffer finalized off the main thread is
       /// queued rather than released there.
       /// </summary>
       protected override unsafe void InternalFinalize()
        {
            if (ib != null)
            {
                d3d.AddReleaser(new Releaser((IUnknown *) ib));
                ib = null;
            }

            if (reset != null)
            {
                d3d.RemoveResettable(reset);
            }
        }
	}
}
