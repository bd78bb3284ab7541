using System;
using System.Runtime.InteropServices;

namespace RenmeFen.Graphics
{
	public partial class VertexBuffer
	{
		/// <summary>
		/// A dynamic buffer lives in the default pool, which every reset drops along with its
		/// content; a static one lives in the managed pool and is dropped only by a full rebuild.
		/// </summary>
		internal unsafe void PreReset(bool fullRebuild)
		{
			if (vb != null && (dynamic || fullRebuild))
			{
				d3d.AddReleaser(new Releaser((IUnknown *) vb));
				vb = null;
				if (dynamic)
					isContentLost = true;
			}
		}

		/// <summary>
		/// Recreates a dropped buffer; a static one gets its content back from the managed copy.
		/// The declaration is looked up again, as a full rebuild drops the device's declarations.
		/// </summary>
		internal unsafe void PostReset()
		{
			if (vb == null)
			{
				IDirect3DVertexBuffer9 * buffer = null;
				uint usage = dynamic ? Module1.D3DUSAGE_DYNAMIC | Module1.D3DUSAGE_WRITEONLY : Module1.D3DUSAGE_WRITEONLY;
				_D3DPOOL pool = dynamic ? _D3DPOOL.D3DPOOL_DEFAULT : _D3DPOOL.D3DPOOL_MANAGED;
				if (d3d.Device->CreateVertexBuffer((uint)lengthInBytes, usage, 0, pool, &buffer, null) < 0)
					throw new InvalidOperationException("Could not create vertex buffer");
				vb = buffer;
				if (!dynamic)
				{
					void * dest;
					vb->Lock(0, 0, &dest, 0);
					Marshal.Copy(data, 0, (IntPtr)dest, lengthInBytes);
					vb->Unlock();
				}
			}
			decl = (IDirect3DVertexDeclaration9 *) d3d.GetDeclaration(vertexType);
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
				if (vb->Lock((uint)offsetInBytes, (uint)byteCount, &dest, dynamic ? (uint)options : 0) < 0)
					throw new InvalidOperationException("Could not lock vertex buffer");
				Marshal.Copy(this.data, offsetInBytes, (IntPtr)dest, byteCount);
				vb->Unlock();
			}
			isContentLost = false;
		}

		/// <summary>
		/// Copies elementCount elements of source, from startIndex on, into dest at destOffset;
		/// returns the bytes copied. Shared with IndexBuffer.SetData.
		/// </summary>
		internal static int CopyElements<T>(T[] source, int startIndex, int elementCount, byte[] dest, int destOffset)
			where T : struct
		{
			int elementSize = Marshal.SizeOf(typeof(T));
			GCHandle handle = GCHandle.Alloc(source, GCHandleType.Pinned);
			try
			{
				Marshal.Copy(handle.AddrOfPinnedObject() + startIndex * elementSize, dest, destOffset, elementSize * elementCount);
			}
			finally
			{
				handle.Free();
			}
			return elementSize * elementCount;
		}
	}
}
