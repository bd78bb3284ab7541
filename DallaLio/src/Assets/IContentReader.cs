using System.IO;

namespace DallaLio.Assets
{
	/// <summary>
	/// Implemented by classes marked with ContentReaderAttribute; the loader registers the reader
	/// under T and calls Read by reflection, with a new reader instance for every read.
	/// </summary>
	public interface IContentReader<T>
	{
		T Read(string filename, BinaryReader reader, ContentZone zone);
	}
}
