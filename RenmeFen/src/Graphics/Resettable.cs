/*
 * Abstract pair of hooks, PreReset with a full-rebuild flag and PostReset, bracketing a reset.
 */
namespace RenmeFen.Graphics
{
	internal abstract class Resettable
	{
		public abstract void PreReset(bool fullRebuild);
		
		public abstract void PostReset();
	}
}
