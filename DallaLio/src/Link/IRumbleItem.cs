/*
 * Handle for changing the left and right strength of a running rumble.
 */
namespace DallaLio.Link
{
	public interface IRumbleItem
	{
		void ChangeValue(float left, float right);
	}
}
