/*
 * Anything that carries a settable integer identifier.
 */
namespace DallaLio.Utility
{
	public interface IIdentified
	{
		int Identifier { get; set; }
	}
}
