/*
 * Viewport rectangle with integer position and size, plus a float depth range.
 */
namespace DallaLio.Link
{
	public struct Viewport
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;
		public float MinDepth;
		public float MaxDepth;
	}
}
