/*
 * Signatures for state actions, ticks that take a time delta, and boolean transition tests.
 */
namespace DallaLio.Utility
{
	public delegate void StateDelegate();
	public delegate void StateTickDelegate(float timeDelta);
	
	public delegate bool StateTransitionDelegate();
}
