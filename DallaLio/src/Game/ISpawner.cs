/*
 * Contract for a spawner: an object that can be switched on or off, is ticked against a level, and
 * takes its finish behaviour from IFinishable.
 */
using DallaLio.Game.Level;

namespace DallaLio.Game
{
    public interface ISpawner : IFinishable
    {
        bool Active { get; set; }
        /// <summary>
        /// The parameter is written as Level.Level because the using directive brings in a
        /// namespace also named Level.
        /// </summary>
        void Tick(Level.Level level);
    }
}
