/*
 * Hands out particles, takes them back through ReturnParticle, and advances the system on Update.
 */
namespace DallaLio.Link
{
	public interface IParticleSystem
	{
		IParticle GetParticle();
		void ReturnParticle(IParticle particle);

		void Update();
	}
}
