/*
 * Fires a fan-shaped burst of enemy bullets while active. Each owner tick counts down a rate
 * limit, and on each firing tick it spawns up to BulletsPerTick bullets, stepping the angle across
 * the sweep. Once FireCount bullets are out it deactivates and raises OnFinished. Activate
 * restarts the sweep; the owner's kill or Reset stops it.
 */
using System;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    public class WaveBulletShot : Component
    {
        public ComponentTrigger OnFinished;
        private readonly float BulletSpeed;
        private int BulletsPerTick, FireRate, FireCount;
        private float FireAngle, FireRotation;
        public void Activate(float angle)
        {
            FireAngle = angle;
            Activate();
        }
        public void Activate()
        {
            active = true;
            // Centers the sweep on FireAngle: with FireAngle 0 and FireRotation 90 the first
            // bullet is at -45 degrees, and each later one is FireRotation / FireCount further.
            fireAngle = FireAngle - FireRotation * 0.5f;
            fireCount = 0;
            rateLimit = 0f;
        }

        private bool active;
        private float fireAngle;
        private int fireCount;
        private float rateLimit;

        public override void Reset()
        {
            active = false;
        }

        public WaveBulletShot(ComponentEnemy e, Vector2 originOffset, int defaultFireRate, int defaultFireCount, float defaultRotation, float defaultSpeed, int defaultPerTick, float directionOffset) :
            this(e, originOffset, defaultFireRate, defaultFireCount, defaultRotation, defaultSpeed, defaultPerTick, directionOffset, true)
        { }
        public WaveBulletShot(ComponentEnemy e, Vector2 originOffset, int defaultFireRate, int defaultFireCount, float defaultRotation, float defaultSpeed, int defaultPerTick, float directionOffset, bool useSound) : base(e)
        {
            FireRate = defaultFireRate;
            FireCount = defaultFireCount;
            FireAngle = 0f;
            FireRotation = defaultRotation;
            BulletSpeed = defaultSpeed;
            BulletsPerTick = defaultPerTick;

            e.OnFinishCreation += () =>
            {
                // A fire rate of 0 puts the whole burst into one firing tick.
                if(FireRate == 0)
                    BulletsPerTick = FireCount;
            };
            e.OnKill += () =>
            {
                active = false;
            };
            e.OnTick += (dt) =>
            {
                if(!active)
                    return;

                rateLimit -= dt;
                if(rateLimit >= 0f)
                    return;

                // With FireRate 3 and dt 1 the counter goes -1 (fire), 2, 1, 0, -1 (fire), so one
                // volley every 3 ticks.
                rateLimit = FireRate - 1;

                Positionable position = GetFirstOwnerComponent<Positionable>();

                if (useSound)
                    Entity.Level.Play("WaveShot");

                for(int i = 0; i < BulletsPerTick; i++)
                {
                    // Converts degrees to radians, then offsets by the owner's facing, so the
                    // sweep is relative to Forward.
                    float angle = fireAngle * 2f * (float)System.Math.PI / 360f;
                    float forwardAngle = (float) System.Math.Atan2(position.Forward.Y, position.Forward.X);
                    angle += forwardAngle;

                    // Spreads one tick's bullets outward from the origin: with 4 per tick, amt is
                    // 0.75, 0.5, 0.25, 0, so earlier ones spawn farther along their direction.
                    float amt = (BulletsPerTick - i - 1) / (float)BulletsPerTick;
                    Vector2 dir = Vector2.Rotate(new Vector2(amt * BulletSpeed + directionOffset, 0f), angle);

                    e.Level.SpawnEnemyBullet(e, Vector3.Transform(originOffset, position.Transform) + new Vector3(dir, 0f), BulletSpeed, angle, .15f, ParticleIndex.GreenEnemyShotIndex);
                    fireAngle += FireRotation / FireCount;
                    fireCount++;
                    // Stops mid-tick so that exactly FireCount bullets are spawned even when
                    // BulletsPerTick does not divide it.
                    if(fireCount == FireCount)
                        break;

                }

                if (fireCount == FireCount)
                {
                    active = false;
                    if (OnFinished != null)
                        OnFinished.Invoke();
                }
            };
        }
    }
}
