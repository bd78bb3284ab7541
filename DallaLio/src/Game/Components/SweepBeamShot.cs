/*
 * Drives a charged beam attack that sweeps through an arc around a pivot on an enemy. A call to
 * BeginShot sizes and colours the shot, then starts a state machine that runs Charging,
 * ChargingStill, Flash, Firing and back to Nothing on each enemy tick. The charging states sweep
 * the unarmed beam from RadiansA to RadiansB while particles stream toward its start. Flash
 * brightens and thickens it in place, and Firing arms it and sweeps it back. Nothing returns the
 * pooled beam, sound cue and start particle, and kill, deactivate or StopShot send the machine
 * there at any point.
 */
using System;
using ProcyonPlatform.Math;
using DallaLio.Game.Components;
using DallaLio.Math;
using DallaLio.Link;
using DallaLio.Utility;

namespace DallaLio.Game.Components
{
    public class SweepBeamShot : Component
    {
        /// <summary>
        /// When false, Charging starts no loop or start sound, so cue stays null.
        /// </summary>
        bool playSound = true;

        /// <summary>
        /// Brightness when chargeLevel is 0; brightness rises linearly to 1 at chargeLevel 1.
        /// </summary>
        const float minBright = 0.5f;
        /// <summary>
        /// Added to chargeLevel per unit of dt during Flash.
        /// </summary>
        const float chargeRate = 0.1f;
        float Scale = 3f;
        const float minCharge = 0.1f;

        public ComponentTrigger OnFinished;
        Positionable pos;
        StateMachine machine;

        readonly Vector4 CoreColor = new Vector4(1, 1, 1, 1);
        readonly float JitterScale = 0.08f;
        float CoreInnerRadius;
        float CoreOuterRadius;
        float BloomInnerRadius;
        float BloomOuterRadius;
        Vector4 BloomColor;
        Vector2 BeamPivot;
        float BeamOffset;
        float BeamLength;
        int ChargeDelay;
        int FireDuration;
        SmallRandom Rand = SmallRandom.Unique();

        /// <summary>
        /// Lifetime passed to every spawned particle, and the divisor that sets particle speed.
        /// </summary>
        const int particleDuration = 7;
        int index;
        int beamStartIndex;

        /// <summary>
        /// Sweep endpoints in radians, rotating the base direction (-1, 0): t = 0 gives RadiansA
        /// and t = 1 gives RadiansB.
        /// </summary>
        float RadiansA;
        float RadiansB;

        float particleSize;
        float minDist;
        float maxDist;
        /// <summary>
        /// Shared by every state: 0.2 from the start of Charging, raised in Flash, and used for
        /// brightness and thickness.
        /// </summary>
        float chargeLevel;

        IEnemyBeam beam;
        ICue cue;
        IParticle startParticle;
        /// <summary>
        /// Time spent in Flash, kept so Firing can subtract it and the flash plus the firing sweep
        /// together last FireDuration.
        /// </summary>
        float flashTicks;
        int animationIndex;
        /// <summary>
        /// Frame offsets for the start particle, cycling 0, 1, 2, 1 so the sprite pings back and
        /// forth.
        /// </summary>
        static int[] animationIndices = new int[] { 0, 1, 2, 1 };

        #region States
        [State]
        void Nothing(StateInfo info)
        {
            // Each release is followed by nulling its reference, so entering Nothing again never
            // returns the same object twice.
            info.OnBegin = delegate
            {
                if (beam != null && Entity.Level != null)
                {
                    Entity.Level.EnemyBeams.ReturnBeam(beam);
                    beam = null;
                }
                if (cue != null && Entity.Level != null)
                {
                    Entity.Level.StopCue(cue);
                    cue = null;
                }
                if (startParticle != null && Entity.Level != null)
                {
                    Entity.Level.ReturnParticle(startParticle);
                    startParticle = null;
                }
            };
        }

        [State]
        void Charging(StateInfo info)
        {
            // Local to this state and shared by its delegates; reset in OnBegin because the state
            // can be entered once per shot.
            float chargeCount = 0;

            // ChargeDelay / 2 is integer division, so with ChargeDelay 61 the switch comes at 30
            // rather than 30.5.
            info.AddTransition("ChargingStill", delegate
            {
                return chargeCount >= ChargeDelay / 2;
            });

            info.OnBegin = delegate
            {
                // pos is first set here, so SetBeamPoints can only run after Charging has begun.
                pos = GetFirstOwnerComponent<Positionable>();

                chargeCount = 0;
                chargeLevel = 0.2f;

                // The beam is taken from the level's pool and handed back by Nothing.
                beam = Entity.Level.EnemyBeams.GetStraightBeam();
                beam.CoreInnerRadius = CoreInnerRadius;
                beam.CoreOuterRadius = CoreOuterRadius;
                beam.BloomInnerRadius = BloomInnerRadius;
                beam.BloomOuterRadius = BloomOuterRadius;
                beam.CoreColor = CoreColor;
                beam.BloomColor = BloomColor;
                beam.JitterScale = JitterScale;

                beam.ThicknessScale = chargeLevel;
                // Same as Linear(minBright, 1, chargeLevel). At the starting chargeLevel of 0.2 this gives
                // 0.6.
                beam.Brightness = minBright + chargeLevel * (1 - minBright);

                SetBeamPoints(0);

                if (playSound)
                {
                    cue = Entity.Level.PlayAsCue("BeamLoop");
                    Entity.Level.Play("BeamOn");
                }
            };
            // chargeLevel does not change in this state, so the brightness stays where OnBegin set
            // it.
            info.OnTick += delegate(float dt)
            {
                // t runs from 0 to about 0.5 here, covering the first half of the sweep;
                // ChargingStill covers the rest.
                SetBeamPoints(chargeCount / ChargeDelay);

                int prev = (int)chargeCount;
                chargeCount += dt;
                int now = (int)chargeCount;

                // Particles are emitted once each time chargeCount crosses a whole number, so
                // about once per tick at dt = 1.
                if (prev != now)
                {
                    GenerateChargeParticles(chargeCount);
                }

                beam.Brightness = Interpolation.Linear(minBright, 1, chargeLevel);
            };
        }

        void SetBeamPoints(float t)
        {
            // SmoothBoth eases between the endpoints; the rotated direction sets both the start
            // and the end, so the beam stays on a ray from the pivot. With angle 0, the start is
            // BeamPivot + (-BeamOffset, 0) and the end lies BeamLength further along -X, both then
            // moved by the owner's transform.
            float currentOffset = Interpolation.SmoothBoth(RadiansA, RadiansB, t);
            Vector2 direction = Vector2.Rotate(new Vector2(-1, 0), currentOffset);
            Vector2 start2 = BeamPivot + direction * BeamOffset;
            Vector2 end2 = start2 + direction * BeamLength;
            Vector3 start3 = Vector3.Transform(start2, pos.Transform);
            Vector3 end3 = Vector3.Transform(end2, pos.Transform);
            beam.Start = start3;
            beam.End = end3;
        }

        [State]
        void ChargingStill(StateInfo info)
        {
            float chargeCount = 0;

            // Both checks use a strict greater-than, so the state holds until chargeCount passes
            // ChargeDelay. With FireDuration 0 the shot ends after charging without arming.
            info.AddTransition("Flash", () => FireDuration != 0 && chargeCount > ChargeDelay);
            info.AddTransition("Nothing", () => FireDuration == 0 && chargeCount > ChargeDelay);

            info.OnBegin = delegate
            {
                // Starts the count where Charging stopped, so the sweep continues from t = 0.5
                // instead of jumping back.
                chargeCount = ChargeDelay / 2;
            };
            info.OnTick += delegate(float dt)
            {
                if (chargeCount == 0)
                    chargeLevel += chargeRate;

                SetBeamPoints(chargeCount / ChargeDelay);

                int prev = (int)chargeCount;
                chargeCount += dt;
                int now = (int)chargeCount;

                beam.Brightness = Interpolation.Linear(minBright, 1, chargeLevel);

                if (prev != now)
                {
                    GenerateChargeParticles(chargeCount);
                }
            };
        }

        [State]
        void Flash(StateInfo info)
        {
            // chargeLevel grows by 0.1 per unit of dt from 0.2, so the flash lasts about 8 ticks at dt =
            // 1. flashTicks records this length for Firing.
            info.AddTransition("Firing", () => chargeLevel >= 1);

            info.OnBegin = delegate
            {
                flashTicks = 0;
                // Flash swaps in an intense white bloom; OnEnd restores the colour chosen in
                // BeginShot.
                beam.BloomColor = new Vector4(6, 6, 6, 0);
            };
            info.OnTick = delegate(float dt)
            {
                int old = (int)flashTicks;
                flashTicks += dt;
                int cur = (int)flashTicks;

                chargeLevel += chargeRate * dt;

                beam.ThicknessScale = chargeLevel * 1.4f;

                // The beam holds at the RadiansB end of the sweep while it flashes.
                SetBeamPoints(1);

                if (old != cur)
                {
                    GenerateOutParticles();
                }

                beam.Brightness = Interpolation.Linear(minBright, 1, chargeLevel);
            };
            info.OnEnd = delegate
            {
                // Firing draws at normal thickness and full brightness, since it sets neither.
                beam.ThicknessScale = 1;
                beam.BloomColor = BloomColor;
                beam.Brightness = 1;
            };
        }

        [State]
        void Firing(StateInfo info)
        {
            float count = 0;

            info.OnBegin = delegate
            {
                count = 0;
                // Only here does the beam become armed; the charging and flash stages are warning
                // only.
                beam.Armed = true;
            };
            info.OnTick = delegate(float dt)
            {
                int prev = (int)count;
                count += dt;
                int now = (int)count;

                // t falls from 1 toward 0, sweeping back toward RadiansA over FireDuration -
                // flashTicks. With FireDuration 60 and flashTicks 8, that is 52 units of dt.
                SetBeamPoints(1 - count / (FireDuration - flashTicks));

                if (prev != now)
                {
                    GenerateOutParticles();
                }

                // If the flash alone used up FireDuration, this is already true on the first tick.
                if (count >= FireDuration - flashTicks)
                {
                    // OnFinished is raised after the switch to Nothing, so by then the beam, cue
                    // and particle have been released.
                    Active = false;
                    machine.State = "Nothing";
                    if (OnFinished != null)
                        OnFinished();
                }
            };
        }
        #endregion

        void GenerateChargeParticles(float chargeCount)
        {
            // The count grows with charge progress: with ChargeDelay 60 it is 2 at chargeCount 1,
            // 16 at 30 and 30 at 60.
            for (int i = 0; i < (int)(chargeCount * 4 * 7 / ChargeDelay) + 2; i++)
            {
                float distance = Rand.NextFloat(minDist, maxDist);
                Vector2 dir = Rand.NextDirection();
                // Velocity below is the offset times speed / distance = 60 / particleDuration, so
                // distance cancels out there and only lengthens the particle's size.
                float speed = distance * 60 / particleDuration;
                // MathHelper.Lerp at amount 1 returns the end value, so this is simply
                // particleSize.
                float particleInSize = MathHelper.Lerp(particleSize / 3, particleSize, 1);
                Vector3 beamDir = beam.End - beam.Start;
                Vector3 along = Vector3.Normalize(beamDir);
                Vector3 normal = new Vector3(-along.Y, along.X, 0);

                // The offset lies in the beam's plane, with the sideways part scaled by 0.7; the
                // negated velocity points each particle back toward beam.Start.
                Vector3 outVelChargeParticles = -dir.X * along + dir.Y * 0.7f * normal;

                Entity.Level.SpawnParticle(beam.Start + outVelChargeParticles,
                    -outVelChargeParticles * speed / distance,
                    new Vector3(),
                    new Vector2(speed / 60 + particleInSize / 1.5f, particleInSize / 1.5f),
                    new Vector2(speed / 60 + particleInSize, particleInSize),
                    0,
                    0,
                    0,
                    1,
                    index, particleDuration,
                    0, particleDuration);
            }
        }

        void GenerateOutParticles()
        {
            // The start particle is fetched lazily on the first call and kept until Nothing
            // returns it.
            if (startParticle == null)
            {
                startParticle = Entity.Level.GetParticle();
                startParticle.Alpha = 1;
                startParticle.Rotation = Rand.NextFloat(0, MathHelper.TwoPi);
            }

            if (startParticle != null)
            {
                animationIndex = (animationIndex + 1) % animationIndices.Length;
                startParticle.SpriteIndex = beamStartIndex + animationIndices[animationIndex];
                startParticle.Position = beam.Start;
                // Twice the bloom outer radius, so the sprite spans the bloom's full diameter at
                // the beam's start.
                startParticle.Scale = BloomOuterRadius * 2;
            }

            for (int i = 0; i < 1 * 5; i++)
            {
                float updateSpeed = 6f;
                // Angles of 110 to 250 degrees give a negative dir.X, so -dir.X pushes every
                // particle forward along the beam with a random sideways spread.
                float angle = Rand.NextFloat(-MathHelper.ToRadians(70), MathHelper.ToRadians(70)) + MathHelper.ToRadians(180);
                float distance = Rand.NextFloat(minDist, maxDist) + 1;
                Vector2 dir = new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle));
                float speed = distance * 60 / particleDuration;
                float particleOutSize = particleSize * 1.2f;

                Vector3 beamDir = beam.End - beam.Start;
                Vector3 along = Vector3.Normalize(beamDir);
                Vector3 normal = new Vector3(-along.Y, along.X, 0);

                Vector3 outVel = -dir.X * along + dir.Y * normal;
                // The sprite rotation comes from the unflattened velocity, before the sideways
                // part is scaled by 0.7 on the next line.
                angle = (float)System.Math.Atan2(outVel.Y, outVel.X);

                outVel = -dir.X * along + dir.Y * 0.7f * normal;
                // The particles start slightly behind the start point, by CoreInnerRadius, and are
                // shifted sideways.
                Vector3 startOffset = along * 0.05f + dir.Y * normal * 0.7f * 0.4f - along * CoreInnerRadius;
                // The sideways acceleration opposes the sideways velocity, curving particles back
                // toward the beam's axis.
                Vector3 acceleration = -dir.Y * normal * 0.7f * speed * updateSpeed;

                Entity.Level.SpawnParticle(beam.Start + startOffset,
                    outVel * speed,
                    acceleration,
                    new Vector2(speed / 60 + particleOutSize, particleOutSize),
                    new Vector2(speed / 60 + particleOutSize / 1.5f, particleOutSize / 1.5f),
                    0,
                    -angle * particleDuration / 60,
                    1,
                    0,
                    index, particleDuration,
                    3, particleDuration);
            }
        }

        public bool Active
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike the end of Firing, this does not raise OnFinished.
        /// </summary>
        public void StopShot()
        {
            Active = false;
            machine.State = "Nothing";
        }

        public SweepBeamShot(ComponentEnemy e)
            : this(e, true)
        {
        }

        public SweepBeamShot(ComponentEnemy e, bool playSound) : base(e)
        {
            this.playSound = playSound;

            machine = new StateMachine(this, "Nothing");

            // The enemy's tick is the only thing that advances the state machine.
            e.OnTick += (float dt) =>
            {
                machine.Tick(dt);
            };

            e.OnKill += () =>
            {
                StopShot();
            };

            e.OnDeactivate += () =>
            {
                StopShot();
            };
        }

        public override void Reset()
        {
            // These are dropped without being handed back to the level, before the machine is
            // reset.
            cue = null;
            startParticle = null;
            machine.Reset();
            Active = false;
        }

        public void BeginShot(BeamColor color, Vector2 beamPivot, float radiansA, float radiansB, float offset, float length, int chargeDelay, int fireDuration, float scale)
        {
            Scale = scale;
            // With the default scale of 3: particleSize 0.9, minDist 2.1, maxDist 3.15,
            // CoreOuterRadius 1.08 and BloomOuterRadius 2.4.
            particleSize = 0.3f * Scale;
            minDist = 1.0f * Scale * 0.7f;
            maxDist = 1.5f * Scale * 0.7f;

            CoreInnerRadius = 0.3f * Scale;
            CoreOuterRadius = 0.45f * Scale * 0.8f;
            BloomInnerRadius = 0.3f * Scale;
            BloomOuterRadius = 0.8f * Scale;

            // Sending the machine to Nothing first runs its cleanup for any shot in progress,
            // before Charging acquires a new beam.
            machine.State = "Nothing";
            Active = true;
            BeamPivot = beamPivot;
            BeamOffset = offset;
            BeamLength = length;
            RadiansA = radiansA;
            RadiansB = radiansB;
            ChargeDelay = chargeDelay;
            FireDuration = fireDuration;
            // Any other colour value keeps the bloom colour and sprite indices of the previous
            // shot.
            switch (color)
            {
                case BeamColor.Green:
                    BloomColor = new Vector4(2, 6, 0, 0);
                    index = 76;
                    beamStartIndex = ParticleIndex.GreenBeamStartIndex;
                    break;
                case BeamColor.DarkGreen:
                    BloomColor = new Vector4(2, 6, 0, 0) * .9f;
                    index = 76;
                    beamStartIndex = ParticleIndex.GreenBeamStartIndex;
                    break;
                case BeamColor.Purple:
                    BloomColor = new Vector4(3, 0, 6, 0);
                    index = 75;
                    beamStartIndex = ParticleIndex.PurpleBeamStartIndex;
                    break;
                case BeamColor.DarkPurple:
                    BloomColor = new Vector4(3, 0, 6, 0) * .8f;
                    index = 75;
                    beamStartIndex = ParticleIndex.PurpleBeamStartIndex;
                    break;
            }
            // Set last so that Charging's OnBegin sees every parameter above.
            machine.State = "Charging";
        }
    }
}
