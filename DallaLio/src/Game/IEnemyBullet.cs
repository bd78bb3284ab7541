using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    /// <summary>
    /// An enemy shot as the level sees it: ticked, tested against players and shields, and ended
    /// with Kill.
    /// </summary>
    public interface IEnemyBullet
    {
        bool Active { get; }
        bool Collided { get; set; }
        Vector3 Position { get; }
        float Radius { get; }
        int TrailParticleIndex { get; }

        void Tick(float dt);
        void Kill();
    }
}
