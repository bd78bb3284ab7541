using System;
using System.Runtime.InteropServices;

namespace RenmeFen.Graphics
{
	public partial class IndexBuffer
	{
		/// <summary>
		/// A dynamic buffer lives in the default pool, which every reset drops along with its
		/// content; a static one lives in the managed pool and is dropped only by a full rebuild.
		/// </summary>
		internal unsafe void PreReset(bool fullRebuild)
		{
			if (ib != null && (dynamic || fullRebuild))
			{
				d3d.AddReleaser(new Releaser((IUnknown *) ib));
				ib = null;
				if (dynamic)
					isContentLost = true;
			}
		}

		/// <summary>
		/// Recreates a dropped buffer; a static one gets its content back from the managed copy.
		/// </summary>
		internal unsafe void PostReset()
		{
			if (ib == null)
			{
				IDirect3DIndexBuffer9 * buffer = null;
				uint usage = dynamic ? Module1.D3DUSAGE_DYNAMIC | Module1.D3DUSAGE_WRITEONLY : Module1.D3DUSAGE_WRITEONLY;
				_D3DPOOL pool = dynamic ? _D3DPOOL.D3DPOOL_DEFAULT : _D3DPOOL.D3DPOOL_MANAGED;
				if (d3d.Device->CreateIndexBuffer((uint)data.Length, usage, format, pool, &buffer, null) < 0)
					throw new InvalidOperationException("Could not create index buffer");
				ib = buffer;
				if (!dynamic)
				{
					void * dest;
					ib->Lock(0, 0, &dest, 0);
					Marshal.Copy(data, 0, (IntPtr)dest, data.Length);
					ib->Unlock();
				}
			}
		}

		/// <summary>
		/// Writes elementCount elements of data, from startIndex on, at offsetInBytes into the
		/// buffer and into the managed copy. The options apply to dynamic buffers only.
		/// </summary>
		public unsafe void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, SetDataOptions options)
			where T : struct
		{
			int byteCount = VertexBuffer.CopyElements(data, startIndex, elementCount, this.data, offsetInBytes);
			if (byteCount != 0)
			{
				void * dest;
				if (ib->Lock((uint)offsetInBytes, (uint)byteCount, &dest, dynamic ? (uint)options : 0) < 0)
					throw new InvalidOperationException("Could not lock index buffer");
				Marshal.Copy(this.data, offsetInBytes, (IntPtr)dest, byteCount);
				ib->Unlock();
			}
			isContentLost = false;
		}
	}
}
