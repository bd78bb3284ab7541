/*
 * Width and height pair with sequential layout; ToString renders, e.g., "MonRes(1920 x 1080)".
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace RenmeFen.Graphics
{
	[StructLayout(LayoutKind.Sequential)]
	public struct MonitorResolution
	{
		public int Width;
		public int Height;
		
		public override string ToString()
		{
			return string.Format("MonRes({0} x {1})", Width, Height);
		}
	}
}
