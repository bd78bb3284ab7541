using System;

namespace RenmeFen.Graphics
{
	public partial class Texture
	{
		/// <summary>
		/// Textures live in the managed pool, which survives a plain reset; only a full rebuild
		/// drops them (PostReset then rebuilds them from the kept level data).
		/// </summary>
		internal virtual unsafe void PreReset(bool fullRebuild)
		{
			if (fullRebuild && tex != null)
			{
				d3d.AddReleaser(new Releaser((IUnknown *) tex));
				tex = null;
			}
		}

		/// <summary>
		/// Creates the native texture of this type, size and format with as many levels as
		/// levelData holds, and uploads every level already given.
		/// </summary>
		internal unsafe void Rebuild()
		{
			uint levels = (uint)levelData.GetLength(1);
			IDirect3DBaseTexture9 * texture = null;
			int hr;
			switch (type)
			{
				case TexType.Cube:
					hr = d3d.Device->CreateCubeTexture((uint)width, levels, 0, format, _D3DPOOL.D3DPOOL_MANAGED, &texture, null);
					break;
				case TexType.Volume:
					hr = d3d.Device->CreateVolumeTexture((uint)width, (uint)height, (uint)depth, levels, 0, format, _D3DPOOL.D3DPOOL_MANAGED, &texture, null);
					break;
				default:
					hr = d3d.Device->CreateTexture((uint)width, (uint)height, levels, 0, format, _D3DPOOL.D3DPOOL_MANAGED, &texture, null);
					break;
			}
			if (hr < 0)
				throw new InvalidOperationException("Could not create texture");
			tex = texture;

			for (int face = 0; face < levelData.GetLength(0); face++)
				for (int level = 0; level < levelData.GetLength(1); level++)
					if (levelData[face, level] != null)
						Upload(face, level);
		}

		/// <summary>
		/// Keeps one level's data (so it can be uploaded again after a rebuild) and uploads it.
		/// The face is 0 except for cube textures; blockPitch is the bytes in one row of blocks
		/// (pixels, or 4x4 blocks for compressed formats) and blockHeight the rows per slice.
		/// </summary>
		public unsafe void SetLevelData(int face, int level, int blockPitch, int blockHeight, byte[] data)
		{
			levelData[face, level] = new MipLevelData(blockPitch, blockHeight, data);
			if (tex != null)
				Upload(face, level);
		}

		/// <summary>
		/// Copies row by row, as the locked level's pitch may differ from the data's.
		/// </summary>
		unsafe void Upload(int face, int level)
		{
			MipLevelData mip = levelData[face, level];
			_D3DLOCKED_BOX box;
			if (tex->LockBox((uint)face, (uint)level, &box, 0) < 0)
				throw new InvalidOperationException("Could not lock texture");
			int rowBytes = Math.Min(mip.blockPitch, box.RowPitch);
			int rows = mip.data.Length / mip.blockPitch;
			fixed (byte * source = mip.data)
			{
				for (int row = 0; row < rows; row++)
				{
					byte * dest = (byte *) box.pBits + (row / mip.blockHeight) * box.SlicePitch + (row % mip.blockHeight) * box.RowPitch;
					Buffer.MemoryCopy(source + row * mip.blockPitch, dest, rowBytes, rowBytes);
				}
			}
			tex->UnlockBox((uint)face, (uint)level);
		}
	}
}
