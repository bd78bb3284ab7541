/*
 * Contract for a pooled work item that runs once and exposes the Pool it belongs to.
 */
using DallaLio.Utility;

namespace DallaLio.Game
{
    public interface IThreadSyncItem : IPoolItem
    {
        Pool<IThreadSyncItem> Owner { get; }
        void Run();
    }
}
