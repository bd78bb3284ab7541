/*
 * Tracks up to 50 pieces of debris. Each piece is launched as a pair of GPU particles when
 * spawned, then simulated on the CPU only to leave smoke. SpawnDebris appends an entry to a fixed
 * array. Update moves entries that are past their start delay, shrinks them, and emits smoke
 * whenever the shared time accumulator crosses a whole number. It removes expired entries by
 * moving the last entry into their slot. Spawns made while the array is full are dropped.
 */
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Utility;
namespace DallaLio.Game
{
    /// <summary>
    /// Handles BulletKill debris
    /// </summary>
    public class DebrisManager
    {
        struct Debris
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public float size;
            public float sizeIncrement;
            /// <summary>
            /// Starts at minus the spawn delay; movement and smoke begin only once it is positive,
            /// and the entry expires when it reaches maxDuration.
            /// </summary>
            public float lifeTime;
            public int maxDuration;
            public int smokeDuration;
        }

        private const int MaxDebris = 50;

        SmallRandom rand = new SmallRandom();
        Debris[] debris = new Debris[MaxDebris];
        int debrisCount = 0;
        IGpuParticleSystem gpuParticles;
        /// <summary>
        /// Running total of dt across all Update calls, shared by every entry; smoke is emitted
        /// when its integer part changes, so roughly once per whole unit of time whatever the frame
        /// step.
        /// </summary>
        float accumulator;

        public DebrisManager(IGpuParticleSystem gpuParticles)
        {
            this.gpuParticles = gpuParticles;
        }

        public void SpawnDebris(
            Vector3 position,
            float minSpeed,
            float maxSpeed,
            float size,
            int maxDuration,
            int smokeDuration,
            int delay)
        {
            float speed = rand.NextFloat(minSpeed, maxSpeed);
            SpawnDebris(
                position,
                new Vector3(rand.NextDirection() * speed, 0),
                size,
                maxDuration,
                smokeDuration,
                delay);
        }

        public void SpawnDebris(
            Vector3 position,
            Vector3 velocity,
            float size,
            int maxDuration,
            int smokeDuration,
            int delay)
        {
            if (debrisCount >= MaxDebris)
            {
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                int col = (rand.NextInt(2) == 0) ? 0 : 28;
                float s = rand.NextFloat(size - 0.2f, size + 0.2f);

                Vector3 debrisPos = position;
                debrisPos.X += rand.NextFloat(-0.1f, 0.1f);
                debrisPos.Y += rand.NextFloat(-0.1f, 0.1f);

                // Each of the two particles gets one of two colour offsets, a size jittered by up
                // to 0.2, a position jittered by up to 0.1 in X and Y, the velocity scaled by 60,
                // a random start angle up to 2 pi, a spin between pi and 2 pi, and duration
                // maxDuration.
                gpuParticles.SpawnParticle(
                    debrisPos,
                    new Vector3(velocity.X, velocity.Y, 0) * 60,
                    new Vector3(0, velocity.Y * 0.1f, 0),
                    new Vector2(s, s),
                    new Vector2(0, 0), // arbitrary
                    rand.NextFloat(0, 6.28319f),
                    (rand.NextFloat(1.0f, 2.0f) * 3.14159f),
                    1,  // full bright
                    0,  // don't cast shadow
                    col + 10,
                    maxDuration,
                    0, // not blinking
                    maxDuration);
            }

            debris[debrisCount].Position = position;
            debris[debrisCount].Velocity = velocity;
            debris[debrisCount].size = size;
            // Loses half its size over maxDuration: size 1 with maxDuration 60 gives -1/120 per
            // unit dt, so size 0.5 after 60 units of active time.
            debris[debrisCount].sizeIncrement = -(size / maxDuration) / 2;
            debris[debrisCount].lifeTime = -delay;
            debris[debrisCount].maxDuration = maxDuration;
            debris[debrisCount].smokeDuration = smokeDuration;

            debrisCount++;
        }

        /// <summary>
        /// Each smoke particle draws its X and Y velocity between the matching components of
        /// minVelocity and maxVelocity, with size jittered by 0.1, up to 10 percent growth and
        /// brightness half of alpha.
        /// </summary>
        private void MakeSmokeTrail(
            Vector3 position,
            Vector3 minVelocity,
            Vector3 maxVelocity,
            float smokeScale,
            int smokeLifetime,
            float alpha)
        {
            for (int i = 0; i < 2; i++)
            {
                Vector3 vspeed = new Vector3();
                float sz = rand.NextFloat(smokeScale - 0.1f, smokeScale + 0.1f);
                vspeed.X = rand.NextFloat(minVelocity.X, maxVelocity.X);
                vspeed.Y = rand.NextFloat(minVelocity.Y, maxVelocity.Y);
                float yinc = rand.NextFloat(1.0f, 1.1f);

                gpuParticles.SpawnParticle(
                    position,
                    vspeed,
                    new Vector3(0, vspeed.Y * 0.03f, 0),
                    new Vector2(sz, sz),
                    new Vector2(sz * yinc, sz * yinc),
                    rand.NextFloat(0, 6.28319f), // 6.28 = 2 x pi
                    rand.NextFloat(-0.6f, 0.6f), // random rotation speed
                    0.5f * alpha,    // 50% bright
                    0,  // don't cast shadow
                    rand.NextInt(56, 59),  // smoke particle
                    smokeLifetime,
                    0, // not blinking
                    smokeLifetime);
            }
        }

        public void Update(float dt)
        {
            int prev = (int)accumulator;
            accumulator += dt;
            int curr = (int)accumulator;

            for (int i = 0; i < debrisCount; i++)
            {
                // The last live entry is copied into this slot and processed in this same
                // iteration; if this slot was the last one, nothing is left to copy and the loop
                // stops.
                if (debris[i].lifeTime >= debris[i].maxDuration)
                {
                    debrisCount--;
                    debris[i] = debris[debrisCount];
                    if (i == debrisCount)
                    {
                        break;
                    }
                }

                // Entries still inside their delay neither move nor smoke, but their lifeTime
                // keeps counting up.
                if (debris[i].lifeTime > 0)
                {
                    if (prev != curr)
                    {
                        // Smoke moves at 30 to 60 percent of the debris velocity and fades with
                        // age: lifeTime 30 of maxDuration 60 gives alpha 0.5, so brightness 0.25.
                        MakeSmokeTrail(
                            debris[i].Position,
                            debris[i].Velocity * 0.3f,
                            debris[i].Velocity * 0.6f,
                            debris[i].size + 0.01f,
                            debris[i].smokeDuration,
                            1 - (debris[i].lifeTime / debris[i].maxDuration));
                    }

                    debris[i].Position += debris[i].Velocity * dt;
                    debris[i].size += debris[i].sizeIncrement * dt;
                }
                debris[i].lifeTime += dt;

                // A piece that has shrunk to nothing is forced to maxDuration so the next Update
                // removes it.
                if (debris[i].size <= 0)
                {
                    debris[i].lifeTime = debris[i].maxDuration;
                }
            }
        }
    }
}
