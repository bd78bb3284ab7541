/*
 * Owns the Direct3D 9 device and its presentation parameters, and coordinates the native resources
 * that must be rebuilt or released around a device reset. Resources register Resettable objects
 * through AddResettable and remove them when disposed. Native COM objects are handed over as
 * Releasers: on the creating thread, or once the device is disposed, they are released at once,
 * but calls from other threads are queued under a lock until RunReleasers drains them. The
 * constructor records the creating thread and sets every field before calling Set, and disposes
 * itself if setup fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ProcyonPlatform;

namespace RenmeFen.Graphics
{
	public partial class GraphicsDevice : Unfinalizeable
	{
	    Thread mainThread;
	    bool begun;
	    unsafe IDirect3D9 * d3d9;
	    unsafe IDirect3DDevice9 * device;
	    unsafe _D3DPRESENT_PARAMETERS_ * d3dpp;
	    unsafe IDirect3DSurface9 * defaultColorTarget;
	    unsafe IDirect3DSurface9 * defaultDepthTarget;
	    int adapter;
	    float refreshRate;
	    List<Resettable> resettables;
	    List<Releaser> releasers;
	    Window renderWindow;
	    bool supportsHdr;
	    internal RenderTarget CurrentRenderTarget;
	    
	    internal Dictionary<Type, IntPtr> declList;
	    internal Dictionary<Type, int> strideList;
	    Dictionary<TypePair, IntPtr> doubleDeclList;
	    /// <summary>
	    /// Key for declarations built from two vertex types. The hash is symmetric in vertexType
	    /// and instanceType, but Equals is order-sensitive, so (A,B) and (B,A) are distinct keys
	    /// that share a bucket.
	    /// </summary>
	    struct TypePair : IEquatable<TypePair>
	    {
	        public Type vertexType;
	        public Type instanceType;
	        
	        public bool Equals(TypePair other)
	        {
	            return (this.vertexType == other.vertexType && this.instanceType == other.instanceType);
	        }
	        
	        public override int GetHashCode()
	        {
	            // Both types must be non-null, since GetHashCode is called on each.
	            return (instanceType.GetHashCode() + vertexType.GetHashCode());
	        }
	    }
	    
		public unsafe GraphicsDevice(Window window, bool fullscreen, int adapter, int width, int height, int numSamples, bool vSync)
		{
		    bool success = false;

		    try
		    {
	            /* Init vars */
	            mainThread = Thread.CurrentThread;
                begun = false;
                d3d9 = null;
                device = null;
                // AllocHGlobal does not zero the block, so its contents are undefined until
                // something writes them.
                d3dpp = (_D3DPRESENT_PARAMETERS_ * ) Marshal.AllocHGlobal(sizeof(_D3DPRESENT_PARAMETERS_));
                defaultColorTarget = null;
                defaultDepthTarget = null;
                renderWindow = window;
                supportsHdr = false;
                resettables = new List<Resettable>();
                releasers = new List<Releaser>();
                CurrentRenderTarget = null;
                declList = new Dictionary<Type, IntPtr>();
                strideList = new Dictionary<Type, int>();
                doubleDeclList = new Dictionary<TypePair, IntPtr>();
	            
                /* Called after init vars */
                if (!Set(fullscreen, adapter, width, height, numSamples, vSync))
                    throw new InvalidOperationException("Could not create D3D device");

                // Reached only when Set succeeded; any throw above leaves success false, so the
                // finally block disposes the half-built device before the exception propagates.
                success = true;
            }
            finally
            {
                if (!success)
                    Dispose();
            }
        }

		public float RefreshRate
		{
			get { return refreshRate; }
		}

		public int CurrentAdapter
		{
			get { return adapter; }
		}

		public bool SupportsHdr
		{
			get { return supportsHdr; }
		}

		public unsafe bool IsFullscreen
		{
			// Windowed is an integer BOOL, and zero means fullscreen.
			get { return (d3dpp->Windowed==0); }
		}

		public unsafe int BackBufferWidth
		{
			get { return d3dpp->BackBufferWidth; }
		}
		
		public unsafe int BackBufferHeight
		{
			get { return d3dpp->BackBufferHeight; }
		}

		public void SetVertexBuffer(VertexBuffer vb)
		{
			SetVertexBuffers(vb, null);
		}
		
        internal void AddReleaser(Releaser releaser)
        {
            // Queues only for a live device called off the creating thread; otherwise the object
            // is released right here.
            if(!IsDisposed && Thread.CurrentThread!=mainThread)
            {
                // Same lock as RunReleasers, so an item is never added while the list is being
                // drained.
                lock(this)
                {
                    releasers.Add(releaser);
                }
            }
            else
                releaser.Release();
        }

        internal unsafe IDirect3DDevice9 * Device
        {
        	get { return device; }
        }

        internal void AddResettable(Resettable resettable)
        {
            resettables.Add(resettable);
        }

        internal void RemoveResettable(Resettable resettable)
        {
            resettables.Remove(resettable);
        }        
        
        /// <summary>
        /// Releases every queued object and then empties the list under one lock, so items added
        /// concurrently are neither lost nor released twice.
        /// </summary>
        protected void RunReleasers()
        {
            lock(this)
            {
                foreach(Releaser releaser in releasers)
                    releaser.Release();
                releasers.Clear();
            }
        }
	}
}
