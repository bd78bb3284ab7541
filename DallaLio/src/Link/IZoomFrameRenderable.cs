/*
 * Renderable frame around a center point, with screen size, thickness, center lerp and color.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
	public interface IZoomFrameRenderable : IRenderable
	{
		Vector3 Center { get; set; }
		float ScreenSize { get; set; }
		float Thickness { get; set; }
		float CenterLerp { get; set; }
		Vector4 Color { get; set; }
	}
}
