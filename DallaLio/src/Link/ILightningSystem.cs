/*
 * Contract for a lightning manager that hands out bolts and takes them back, and is updated with a
 * ThreadPool and a frame time.
 */
using DallaLio.Game;

namespace DallaLio.Link
{
    public interface ILightningSystem
    {
        void Update(ThreadPool pool, float dt);
        ILightningBolt GetBolt();
        void ReturnBolt(ILightningBolt bolt);
    }
}
