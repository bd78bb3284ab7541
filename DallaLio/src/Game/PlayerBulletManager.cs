/*
 * Keeps a fixed pool of player bullets and moves them between a free list and an active list. The
 * constructor creates all the bullets up front. Spawn takes a free bullet, attaches a particle
 * when a particle system exists, sets its heading and puts it on the active list. Unspawn moves a
 * bullet back by its active index and hands its particle back to the system. Callers read active
 * bullets through Length and the indexer, and a Bullet's Tick moves it and clears Active once it
 * leaves the play area.
 */
using ProcyonPlatform.Math;

using DallaLio.Link;
using DallaLio.Game.Entities;
using DallaLio.Game.Level;
using DallaLio.Utility;

namespace DallaLio.Game
{
    public class PlayerBulletManager
    {

        #region Bullet Class

        /// <summary>
        /// A pooled bullet. Spawn resets every per-shot field, so a reused instance keeps only
        /// Level and CollisionGridMask from its last use.
        /// </summary>
        private class Bullet : IPlayerBullet
        {

            #region Accessors

            public Level.Level Level { get; set; }

            public IParticle Particle { get; private set; }
            public int Identifier { get; set; }
            public bool Active { get; private set; }
            public int OriginatorIndex { get; private set; }
            public bool Collided { get; set; }
            public int DamageAmount { get; set; }
            public float Radius { get; private set; }

            public Vector3 Position { get; private set; }
            private Vector3 moveRate;

            public uint CollisionGridMask { get; set; }

            #endregion

            public void Spawn(IParticle particle, int id, int damageAmount, float radius,
                              Vector3 spawnPosition, Vector3 moveRate)
            {
                this.Particle = particle;
                this.moveRate = moveRate;
                this.Identifier = id;
                this.Active = true;
                // The owner index comes from the id through Player.GetPlayerId, not from the
                // playerIndex the manager was given.
                this.OriginatorIndex = Player.GetPlayerId(id);
                this.Collided = false;
                this.DamageAmount = damageAmount;
                this.Radius = radius;
                this.Position = spawnPosition;
            }

            /// <summary>
            /// Moves by moveRate times dt and keeps any particle at the same spot. For example,
            /// angle 0 gives a moveRate of (0.5, 0, 0), so a dt of 2 moves the bullet 1 unit along
            /// X.
            /// </summary>
            public void Tick(float dt)
            {
                Position += moveRate * dt;
                if (Particle != null) { Particle.Position = Position; }

                // The bullet goes inactive past X 21 or outside Y -16 to 16, and there is no lower
                // X limit. Going inactive does not return it to the pool; only Unspawn does that.
                if (Position.X > 21 || Position.Y < -16 || Position.Y > 16)
                {
                    Active = false;
                }
            }

            public void Kill()
            {
                Active = false;
            }

        }

        #endregion
        #region Installation

        /// <summary>
        /// Bullets move between this list and activeBullets, and none are created after the
        /// constructor.
        /// </summary>
        private OrderlessList<Bullet> availableBullets;
        private OrderlessList<Bullet> activeBullets;
        /// <summary>
        /// May be null, in which case bullets get no particle and Unspawn returns none.
        /// </summary>
        private IParticleSystem system;

        #endregion

        // Creation methods

        public IPlayerBullet Spawn(int playerIndex, int id, int damageAmount, float radius,
                                   Vector3 spawnPosition, float angle)
        {
            IParticle particle = null;
            if (this.system != null)
            {
                particle = system.GetParticle();
                particle.Position = spawnPosition;
                // Player index 0 gets the normal bullet sprite, and any other index gets the red
                // one.
                particle.SpriteIndex = (playerIndex == 0) ? ParticleIndex.PlayerBulletIndex : ParticleIndex.PlayerBulletRedIndex;
                particle.Rotation = angle;
                particle.Scale = 1;
            }

            // Speed is always 0.5 units per unit of dt, and only the direction depends on angle.
            Vector2 moveRate2 = Vector2.Rotate(new Vector2(0.5f, 0), angle);
            Vector3 moveRate = new Vector3(moveRate2, 0);

            Bullet bullet = availableBullets.PullOne();
            bullet.Spawn(particle, id, damageAmount, radius, spawnPosition, moveRate);

            activeBullets.Add(bullet);
            return bullet;
        }

        // Destruction

        public void Unspawn(int index)
        {
            // If we've been selected for removal, just remove us
            Bullet bullet = activeBullets[index];
            activeBullets.Remove(index);

            availableBullets.Add(bullet);
            // Particle is non-null only when a system existed at spawn, so system is not touched
            // otherwise.
            if (bullet.Particle != null) { this.system.ReturnParticle(bullet.Particle); }
        }

        // Constructor

        public PlayerBulletManager(IParticleSystem system, int maxBullets)
        {
            this.system = system;

            // Initialize structures
            availableBullets = new OrderlessList<Bullet>(maxBullets);
            activeBullets = new OrderlessList<Bullet>(maxBullets);
            for (int i = 0; i < maxBullets; i += 1)
            {
                availableBullets.Add(new Bullet());
            }
            
        }

        // Accessors

        public int Length { get { return activeBullets.Length; } }
        /// <summary>
        /// Indexes the active list, using the same index that Unspawn takes.
        /// </summary>
        public IPlayerBullet this[int index] { get { return activeBullets[index]; } }

    }
}
