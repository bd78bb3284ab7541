/*
 * Mutable state of one particle: position, rotation, alpha, scale, sprite index and a dead flag.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
	public interface IParticle
	{
		Vector3 Position { get; set; }
		float Rotation { get; set; }
		float Alpha { get; set; }
		int SpriteIndex { get; set; }
		bool Dead { get; set; }
		float Scale { get; set; }
	}
}
