/*
 * Holds one screen mode's width and height, set by the constructor.
 */
namespace DallaLio.Link
{
	public class DisplayMode
	{	
		public int Width;
		public int Height;

		public DisplayMode(int w, int h)
		{
			Width = w;
			Height = h;
		}
	}
}
