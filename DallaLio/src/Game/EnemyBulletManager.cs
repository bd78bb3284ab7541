/*
 * Pools enemy bullets that either fly straight or, for homing shots, fly straight, pause and then
 * steer toward the nearest player. Public Spawn overloads choose trail and blink sprites and a
 * radius. The private Spawn attaches an optional sprite particle, resets a pooled Bullet and moves
 * it to the active list. Each Bullet's Tick advances its lifetime, movement, blinking, trail and
 * expiry burst through the GPU particle system, clearing Active when it expires or leaves the play
 * area. Unspawn moves a bullet back to the free list and releases its particle.
 */
using System;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Game.Entities;
using DallaLio.Game.Level;

namespace DallaLio.Game
{
    /// <summary>
    /// Handles spawning and updating enemy bullets.
    /// </summary>
    public class EnemyBulletManager
    {
        class Bullet : IEnemyBullet
        {
            /// <summary>
            /// Lifetime limit in the same units as dt; reaching it triggers the expiry burst.
            /// </summary>
            const int MaxLifetime = 300;

            /// <summary>
            /// Particle system for trails and bursts.
            /// </summary>
            IGpuParticleSystem system;
            /// <summary>
            /// Velocity per unit dt; moveDir is the unit direction from the spawn angle.
            /// </summary>
            Vector3 moveRate;
            Vector3 moveDir;
            SmallRandom rand = new SmallRandom();

            /// <summary>
            /// Sprite the bullet should start as
            /// </summary>
            int imageIndex;

            /// <summary>
            /// Sprite the bullet should blink to
            /// </summary>
            int blinkIndex;

            /// <summary>
            ///  Speed of the bullet.
            /// </summary>
            float speed;

            /// <summary>
            /// How long this bullet is to play out as a linear regular bullet.
            /// </summary>
            float homingTicks;

            /// <summary>
            /// Ticks to wait before engaging the target
            /// </summary>
            float waitingTicks;

            Player targetPlayer;

            float spinRate;

            float lifeTicks;

            bool everyOther;

            SeekState seekState = new SeekState();
            Level.Level level;

            public bool Collided { get; set; }
            public float Radius { get; private set; }
            public Vector3 Position { get; private set; }
            public bool Active { get; private set; }
            public IEnemy Originator { get; private set; }
            public IParticle Particle { get; private set; }
            public int TrailParticleIndex { get; set; }

            public Bullet(Level.Level level, IGpuParticleSystem system)
            {
                this.level = level;
                this.system = system;
            }

            /// <summary>
            /// Overwritten by every Spawn; when true, trail puffs appear only on every second
            /// whole-number crossing.
            /// </summary>
            bool useEveryOther = true;

            public void Tick(float dt)
            {
                int prev = (int)lifeTicks;
                lifeTicks += dt;
                int curr = (int)lifeTicks;

                // The blink sprite shows while the whole part of lifeTicks mod 8 is 0 or 1: 16.5
                // gives 0 and blinks, 19 gives 3 and does not, so two units of every eight.
                if (Particle != null && ((int)lifeTicks % 8) <= 1)
                {
                    Particle.SpriteIndex = blinkIndex;
                }
                else if (Particle != null)
                {
                    Particle.SpriteIndex = imageIndex;
                }

                // Expiry: ten GPU particles burst outward at 3.5 to 5.2 times the radius, sized
                // two and three times the radius with a duration argument of 20. The bullet then
                // deactivates without moving this tick.
                if (Active && lifeTicks >= MaxLifetime)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        system.SpawnParticle(
                            Position,
                            new Vector3(rand.NextDirection(), 0) * Radius * rand.NextFloat(3.5f, 5.2f),
                            new Vector3(),
                            new Vector2(1, 1) * Radius * 2,
                            new Vector2(1, 1) * Radius * 3,
                            rand.NextFloat(0, 6.28319f),
                            0,
                            0.8f,
                            0,
                            TrailParticleIndex,
                            20,
                            0,
                            1000);
                    }
                    Active = false;
                    return;
                }

                // Homing phase one: fly straight for homingTicks, then keep the current speed,
                // stop, and wait 20 units. Bullets spawned with zero homing ticks skip this and
                // never get a target.
                if (homingTicks > 0)
                {
                    homingTicks -= dt;
                    if (homingTicks <= 0)
                    {
                        speed = moveRate.Length();
                        moveRate = new Vector3();
                        waitingTicks = 20;
                    }
                }
                // Phase two: when the wait runs out, aim straight at the nearest player and start
                // seeking.
                if (waitingTicks > 0)
                {
                    waitingTicks -= dt;
                    if (waitingTicks <= 0)
                    {
                        targetPlayer = level.Players[level.GetNearestTargetPlayer(Position)];
                        moveRate = Vector3.Normalize(targetPlayer.Position - Position) * speed;
                        seekState.Reset(240);
                    }
                }

                // A respawning target is dropped for good; the bullet keeps its last velocity.
                if (targetPlayer != null && targetPlayer.IsRespawning)
                {
                    targetPlayer = null;
                }

                // seekState adjusts mr in place using the tuning constants passed here; the result
                // is scaled by speed to become the new velocity.
                if (targetPlayer != null)
                {
                    Vector2 mr = Vector2.FromVector3(moveRate);

                    seekState.Update(
                        Vector2.FromVector3(Position),
                        ref mr,
                        Vector2.FromVector3(targetPlayer.Position),
                        0.006f,
                        0.06f,
                        10,
                        5f,
                        20,
                        dt);

                    moveRate = Vector3.FromVector2(mr * speed);
                }

                Position += moveRate * dt;
                // The sprite follows the bullet, spins at spinRate and has its scale jittered
                // between 0.8 and 1.2 each tick.
                if (Particle != null)
                {
                    Particle.Position = Position;
                    Particle.Rotation += (spinRate * dt);
                    Particle.Scale = rand.NextFloat(0.8f, 1.2f);
                }

                // Unspawn if we've gone offscreen.
                if (System.Math.Abs(Position.X) - Radius > 19 ||
                    System.Math.Abs(Position.Y) - Radius > 15)
                {
                    // Leaving the play area: radius 0.5 at X = 19.6 gives 19.1 > 19, so the bullet
                    // deactivates.
                    Active = false;
                    return;
                }

                // Trail puffs are spawned when lifeTicks crosses a whole number, every time or
                // every second crossing depending on useEveryOther.
                if (prev != curr)
                {
                    everyOther = !everyOther;
                    // make a trail...
                    if (everyOther || !useEveryOther)
                    {
                        // Stationary puff sized 0.4 and 0.9 at half brightness with a duration
                        // argument of 10.
                        system.SpawnParticle(
                        Position,
                        new Vector3(),
                        new Vector3(),
                        new Vector2(.4f, .4f),
                        new Vector2(.9f, .9f),
                        rand.NextFloat(0, 6.28319f),
                        0,
                        0.5f,
                        0,
                        TrailParticleIndex,
                        10,
                        0,
                        1000);
                    }
                }
            }

            public void Kill()
            {
                Active = false;
            }

            /// <summary>
            /// Resets every per-shot field so a pooled bullet carries nothing over. Spin and a
            /// random start rotation are applied only when there is a sprite particle and
            /// homingTicks is nonzero. The velocity is the unit X vector rotated by angle, times
            /// speed.
            /// </summary>
            public void Spawn(
                IParticle particle, 
                IEnemy originator,
                Vector3 spawnPosition,
                float speed,
                float angle,
                float radius,
                int imageIndex,
                int blinkIndex,
                int trailIndex,
                int homingTicks,
                bool useEveryOther)
            {
                this.useEveryOther = useEveryOther;
                lifeTicks = 0;
                if (particle != null && homingTicks != 0)
                {
                    particle.Rotation = rand.NextFloat() * 6.28319f;
                    particle.SpriteIndex = imageIndex;
                    spinRate = rand.NextFloat(0.09f, 0.12f) * (rand.NextBool() ? -1 : 1);
                }
                else
                {
                    spinRate = 0;
                }
                seekState.Reset(240);
                targetPlayer = null;
                waitingTicks = 0;
                this.homingTicks = homingTicks;
                this.imageIndex = imageIndex;
                this.blinkIndex = blinkIndex;
                this.Particle = particle;
                this.Originator = originator;
                this.Collided = false;
                this.Radius = radius;
                this.Active = true;
                this.Position = spawnPosition;
                Vector2 dir = Vector2.Rotate(new Vector2(1, 0), angle);
                moveDir = new Vector3(dir.X, dir.Y, 0);
                moveRate = moveDir * speed;
                TrailParticleIndex = trailIndex;
            }
        }

        /// <summary>
        /// Sprite particle source; when null, bullets have no Particle and Unspawn has nothing to
        /// release.
        /// </summary>
        IParticleSystem system;
        Level.Level level;
        OrderlessList<Bullet> availableBullets;
        OrderlessList<Bullet> activeBullets;

        public IEnemyBullet Spawn(
            IEnemy originator,
            Vector3 spawnPosition,
            float speed,
            float angle,
            float radius,
            int imageIndex)
        {
            // Default: a trail puff on every whole-number crossing.
            return Spawn(originator, spawnPosition, speed, angle, radius, imageIndex, false);
        }
        public IEnemyBullet Spawn(
            IEnemy originator,
            Vector3 spawnPosition,
            float speed,
            float angle,
            float radius,
            int imageIndex,
            bool useEveryOther)
        {
            int trailIndex, blinkIndex;
            // Known shot images get their own trail and blink sprites; any other image uses the
            // default pair.
            if (imageIndex == ParticleIndex.GreenEnemyShotIndex)
            {
                trailIndex = 76; blinkIndex = ParticleIndex.SmallBlackShotIndex;
            }
            else if (imageIndex == ParticleIndex.PinkEnemyShotIndex)
            {
                trailIndex = 79; blinkIndex = ParticleIndex.LargeBlackShotIndex;
            }
            else
            {
                trailIndex = 77; blinkIndex = ParticleIndex.SmallBlackShotIndex;
            }
            return Spawn(originator, spawnPosition, speed, angle, radius, imageIndex, blinkIndex, trailIndex, 0, useEveryOther);
        }
        public IEnemyBullet SpawnHoming(
            IEnemy originator,
            Vector3 spawnPosition,
            float speed,
            float angle,
            int homingTicks)
        {
            // Homing shots use radius 0.5 and the same sprite for normal and blink frames, so they
            // show no blink.
            return Spawn(originator, spawnPosition, speed, angle, 0.5f, ParticleIndex.PurpleEnemyShotIndex, ParticleIndex.PurpleEnemyShotIndex, 75, homingTicks, false);
        }
        private IEnemyBullet Spawn(
            IEnemy originator,
            Vector3 spawnPosition,
            float speed,
            float angle,
            float radius,
            int imageIndex,
            int blinkIndex,
            int trailIndex,
            int homingTicks,
            bool useEveryOther)
        {
            IParticle particle = null;

            if (system != null)
            {
                // The sprite starts at the spawn point, rotated to the firing angle, at scale 1.
                particle = system.GetParticle();
                particle.Position = spawnPosition;
                particle.SpriteIndex = imageIndex;
                particle.Rotation = angle;
                particle.Scale = 1;
            }

            // The bullet is reset, then added to the active list that Length and the indexer read.
            Bullet bullet = availableBullets.PullOne();
            bullet.Spawn(particle, originator, spawnPosition, speed, angle, radius, imageIndex, blinkIndex, trailIndex, homingTicks, useEveryOther);
            activeBullets.Add(bullet);

            return bullet;
        }

        /// <summary>
        /// Kills all spawned bullets.
        /// </summary>
        public void UnspawnAll()
        {
            // Removes from the end so the remaining indices stay valid.
            while (activeBullets.Length > 0)
            {
                Unspawn(activeBullets.Length - 1);
            }
        }

        /// <summary>
        /// Index into the active list, as used by the indexer; the bullet returns to the free list
        /// and its sprite particle to the system.
        /// </summary>
        public void Unspawn(int index)
        {
            Bullet bullet = activeBullets[index];
            activeBullets.Remove(index);
            availableBullets.Add(bullet);
            if (bullet.Particle != null)
            {
                system.ReturnParticle(bullet.Particle);
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public EnemyBulletManager(
            Level.Level level,
            IParticleSystem system,
            IGpuParticleSystem gpuSystem,
            int maxBullets)
        {
            // Every bullet is allocated here, and each gets the GPU system for its trail and burst
            // effects.
            this.system = system;
            this.level = level;
            availableBullets = new OrderlessList<Bullet>(maxBullets);
            activeBullets = new OrderlessList<Bullet>(maxBullets);

            for (int i = 0; i < maxBullets; i++)
            {
                availableBullets.Add(new Bullet(level, gpuSystem));
            }
        }

        /// <summary>
        /// Number of spawned bullets.
        /// </summary>
        public int Length
        {
            get
            {
                return activeBullets.Length;
            }
        }

        /// <summary>
        /// Access to spawned bullets.
        /// </summary>
        /// <param name="index">Index of the bullet, between 0 and Length</param>
        /// <returns>Bullet at the index, exposing the IEnemyBullet interface</returns>
        public IEnemyBullet this[int index]
        {
            get
            {
                return activeBullets[index];
            }
        }
    }
}
