/*
 * Fires a burst of enemy bullets from a fixed offset on the enemy: FireCount shots per Fire call,
 * one every FireDelay ticks, counted down on each enemy tick. Reset stops any burst in progress.
 */
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    public class BulletBurst : Component
    {
        readonly int FireDelay, FireCount;

        public override void Reset()
        {
            fireCountdown = 0;
            tickCountdown = 0f;
        }

        int fireCountdown;
        float tickCountdown;
        int shotIndex;
        
        public void Fire()
        {
            Fire(ParticleIndex.GreenEnemyShotIndex);
        }

        public void Fire(int shotIndex)
        {
            fireCountdown = FireCount;
            // The countdown starts at the full delay, so the first shot comes one delay after
            // Fire; for example, repeatCount 3 with repeatDelay 10 shoots at ticks 10, 20 and 30.
            tickCountdown = FireDelay;
            this.shotIndex = shotIndex;
        }

        public BulletBurst(ComponentEnemy e, Vector3 offset, int repeatCount, int repeatDelay, float angleOffsetDegrees, bool useSound) : base(e)
        {
            this.FireDelay = repeatDelay;
            this.FireCount = repeatCount;
            e.OnTick += (float dt) =>
            {
                if (fireCountdown > 0)
                {
                    tickCountdown -= dt;
                    if (tickCountdown <= 0)
                    {
                        fireCountdown--;
                        // Adding the delay instead of assigning it carries any overshoot into the
                        // next interval.
                        tickCountdown += FireDelay;

                        Positionable position = GetFirstOwnerComponent<Positionable>();
                        // The offset is in the enemy's local space, and the Positionable transform
                        // moves it into world space; the angle offset then rotates the bullet's
                        // heading.
                        Vector3 spawnPoint = Vector3.Transform(offset, position.Transform);
                        if (useSound)
                        {
                            Entity.Level.Play("AimedShot");
                        }
                        float fullAngle = position.GetFullAngle() + MathHelper.ToRadians(angleOffsetDegrees);
                        Entity.Level.SpawnEnemyBullet(Entity, spawnPoint, DifficultyManager.BurstBulletSpeed, fullAngle, 0.15f, shotIndex);
                    }
                }
            };
        }
    }
}
