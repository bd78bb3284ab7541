using DallaLio.Game.Entities;

namespace DallaLio.Game
{
    /// <summary>
    /// An enemy as the level drives it. Pooled enemies carry the name of the pool they return to;
    /// others have a null PoolName.
    /// </summary>
    public interface IEnemy
    {
        bool Active { get; set; }
        bool Controlled { get; }
        bool EndLevel { get; set; }
        bool IsGatekeeper { get; set; }
        bool IsSmallEnemy { get; }
        bool KillCalled { get; }
        bool Killed { get; }
        bool KillRegistered { get; set; }
        bool Scored { get; }
        float LightningMultiplier { get; }
        uint CollisionGridMask { get; set; }
        IEnemyCollision[] CollisionStructures { get; }
        Level.Level Level { get; set; }
        Path Path { get; set; }
        string PoolName { get; set; }

        void Initialize(Level.Level level);
        void FinishCreation();
        void Reset();
        void Tick(float dt);
        void UpdateRenderables();
        bool DealDamage(int playerIndex, int amount, int collisionIndex);
        void ApplyDamage(Player[] players);
        void Kill();
    }
}
