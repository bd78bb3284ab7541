/*
 * Pooled objects store their slot index, and the generic delegate creates new pool items.
 */
namespace DallaLio.Utility
{
	public interface IPoolItem
	{
		int PoolIndex
		{
			get;
			set;
		}
	}

	public delegate T PoolInitializeDelegate<T>() where T : class, IPoolItem;
}
