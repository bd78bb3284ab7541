/*
 * Texture handle that exposes only its width and height.
 */
namespace DallaLio.Link
{
	public interface ITexture
	{
		int Width { get; }
		int Height { get; }
	}
}
