/*
 * Contract for a player bullet that is advanced with Tick, ended with Kill, and read for hit
 * testing through its position, radius and damage. Collided and CollisionGridMask are the only
 * members callers can write.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    public interface IPlayerBullet
    {
        bool Active { get; }
        int OriginatorIndex { get; }
        bool Collided { get; set; }
        int DamageAmount { get; }
        float Radius { get; }
        Vector3 Position { get; }
        uint CollisionGridMask { get; set; }
        
        void Tick(float dt);
        void Kill();
    }
}
