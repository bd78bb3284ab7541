/*
 * Drawable object that can be copied, with a transform matrix, three Vector4 values and a
 * visibility flag.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
	public interface IRenderable
	{
        IRenderable Copy();

        Matrix Transform { get; set; }
        Vector4 Vector0 { get; set; }
        Vector4 Vector1 { get; set; }
        Vector4 Vector2 { get; set; }
        bool Visible { get; set; }
	}
}
