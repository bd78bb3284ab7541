using System;

namespace DallaLio.Assets
{
	[Flags]
	public enum ContentReaderFlags
	{
		None = 0,
		/// <summary>
		/// The reader runs on every load and the loader neither caches nor disposes the result.
		/// </summary>
		AlwaysReload = 1,
		/// <summary>
		/// No file is opened; the reader gets a null BinaryReader.
		/// </summary>
		NoFile = 2,
		GraphicsRead = 4,
		GraphicsReady = 8,
	}
}
