using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    /// <summary>
    /// One hit zone of an enemy. Identifier is its index in the owner's CollisionStructures, and
    /// setting Transform moves TransformedCenter with it.
    /// </summary>
    public interface IEnemyCollision
    {
        bool Active { get; set; }
        float DamageMultiplier { get; set; }
        IEnemy Owner { get; }
        int Identifier { get; set; }
        Vector3 Center { get; }
        float BoundRadius { get; }
        Vector3 TransformedCenter { get; }
        Vector3 BeamCenterOffset { get; }
        float MinXHack { get; }
        float BeamHackRadius { get; }
        Matrix Transform { get; set; }

        bool Collides(Vector3 sphereCenter, float sphereRadius);
        bool Collides(ref Vector3 segmentA, ref Vector3 segmentB, out float t);
    }
}
