/*
 * Spawns shockwave rings from a position, normal, inner and outer radii and lifetime; Update
 * advances them.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
	public interface IShockwaveSystem
	{
		void Update(float dt);

		void GenerateShockwave(
			Vector3 position,
			Vector3 normal,
			float startRadOuter,
			float startRadInner,
			float endRadOuter,
			float endRadInner,
			int lifetime);
	}
}
