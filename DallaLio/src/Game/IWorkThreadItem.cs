/*
 * Contract for a unit of work with a single Run method and no pool ownership.
 */
using DallaLio.Utility;

namespace DallaLio.Game
{
    public interface IWorkThreadItem
    {
        void Run();
    }
}
