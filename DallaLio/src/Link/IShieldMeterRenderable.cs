/*
 * Renderable shield meter whose position, fill amount, blink and player are set in one call.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
	public interface IShieldMeterRenderable : IRenderable
	{
		void SetData(Vector3 p, float amount, float blink, int playerId);
	}
}
