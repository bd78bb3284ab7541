/*
 * Runs an enemy's straight beam attack as a state machine. BeginShot sets sizes, colors and timing
 * and enters Charging, which takes a pooled beam and emits converging particles. After half the
 * charge delay it moves to ChargingStill, then Flash, which ramps thickness and brightness until
 * Firing arms the beam; Nothing returns the pooled beam and start particle. The charging, flash
 * and firing ticks re-project the beam ends from the owner's Positionable transform, so the beam
 * follows the enemy. A static list of active shots, pruned by the static Tick, keeps one shared
 * looping cue on while any shot is live.
 */
using System;
using System.Collections.Generic;
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
	public class StraightBeamShot : Component
	{
		/// <summary>
		/// Floor of beam brightness; brightness is Linear(minBright, 1, chargeLevel), so
		/// chargeLevel 0 gives 0.5 and 1 gives full.
		/// </summary>
		const float minBright = 0.5f;
		/// <summary>
		/// Amount chargeLevel grows per unit of dt during Flash.
		/// </summary>
		const float chargeRate = 0.1f;
		const float minCharge = 0.1f;
		/// <summary>
		/// Particle lifetime handed to SpawnParticle; also the divisor in every particle speed.
		/// </summary>
		private const int particleDuration = 7;
		public bool Active { get; private set; }
		/// <summary>
		/// Drops the start particle reference and clears Active without raising OnFinished.
		/// </summary>
		public override void Reset()
		{
			playSound = true;
			startParticle = null;
			machine.Reset();
			Active = false;
		}
		/// <summary>
		/// Shared by all instances and guarded by a lock on itself, so statics and instances may
		/// touch it together.
		/// </summary>
		static List<StraightBeamShot> actives = new List<StraightBeamShot>(30);
		/// <summary>
		/// The Contains check keeps a shot that charges again from being listed twice.
		/// </summary>
		static void AddActive(StraightBeamShot shot)
		{
			lock (actives)
			{
				if (!actives.Contains(shot))
					actives.Add(shot);	
			}
		}

		public Component.ComponentTrigger OnFinished;

		SmallRandom Rand = SmallRandom.Unique();

		/// <summary>
		/// Clears every entry and switches the shared cue off if it still exists.
		/// </summary>
		public static void ResetActive()
		{
			lock (actives)
			{
				actives.Clear();
				if (globalCue != null && !globalCue.IsDisposed)
					globalCue.SetState("Off");
			}
		}
		/// <summary>
		/// Removes shots that are no longer Active or whose entity is inactive, then sets the cue
		/// on or off. Stepping i back after RemoveAt keeps the next entry from being skipped: with
		/// [A, B] and A dead, i goes 0 to -1 to 0 and B is then checked.
		/// </summary>
		public static void Tick()
		{
			lock (actives)
			{
				int count = 0;

				for (int i = 0; i < actives.Count; i++)
				{
					if (!actives[i].Active || !actives[i].Entity.Active)
					{
						actives.RemoveAt(i);
						i--;
						continue;
					}
					count++;
				}

				if (count > 0)
				{
					// The cue is created on first need and again whenever the previous one was
					// disposed.
					if (globalCue == null || globalCue.IsDisposed)
						globalCue = ProcyonContext.SoundEffects.PlayAsCue("BeamLoop");
					globalCue.SetState("On");
				}
				else if (globalCue != null && !globalCue.IsDisposed)
					globalCue.SetState("Off");
			}
		}

		Positionable pos;
		StateMachine machine;

		readonly ProcyonPlatform.Math.Vector4 CoreColor = new ProcyonPlatform.Math.Vector4(1, 1, 1, 1);
		readonly float JitterScale = 0.08f;
		public static DallaLio.Link.ICue globalCue;
		public static int totalPlayCount;
		/// <summary>
		/// Particle sprite index chosen by color in BeginShot.
		/// </summary>
		int index;

		/// <summary>
		/// Base sprite for the start particle; animationIndices offsets are added to it.
		/// </summary>
		int beamStartIndex;
		bool useGpuParticles = true;
		float Scale = 3.0f;
		float particleSize;
		float minDist;
		float maxDist;

		float CoreInnerRadius;
		float CoreOuterRadius;
		float BloomInnerRadius;
		float BloomOuterRadius;

		ProcyonPlatform.Math.Vector4 BloomColor;

		#region Stuff for BeginShot()
		Vector2 BeamStartOffset;
		Vector2 BeamEndOffset;
		int ChargeDelay;
		int FireDuration;
		#endregion

		float chargeLevel;

		IEnemyBeam beam;

		IParticle startParticle;

		float flashTicks;

		bool playSound = true;

		public StraightBeamShot(ComponentEnemy e) : this(e, true) { }
		/// <summary>
		/// The machine only advances when the owning enemy ticks; killing or deactivating it stops
		/// the shot without raising OnFinished.
		/// </summary>
		public StraightBeamShot(ComponentEnemy e, bool playSound)
			: base(e)
		{
			this.playSound = playSound;
			machine = new StateMachine(this, "Nothing");
			e.OnTick += dt => machine.Tick(dt);
			e.OnKill += () =>
			{
				StopShot();
			};
			e.OnDeactivate += () =>
			{
				StopShot();
			};
		}

		public void StopShot()
		{
			Active = false;
			machine.State = "Nothing";
		}

		/// <summary>
		/// The end is the start plus (-length, 0) rotated by angle; with angle 0 and length 5 the
		/// beam ends 5 units toward negative X.
		/// </summary>
		public void BeginShot(BeamColor color, Vector2 beamStartOffset, float angle, float length,
			int chargeDelay, int fireDuration, float scale)
		{
			var distance = Vector2.Rotate(new Vector2(-length, 0), angle);
			BeginShot(color, beamStartOffset, beamStartOffset + distance, chargeDelay, fireDuration, scale, true, true);
		}

		public void BeginShot(BeamColor color, Vector2 beamStartOffset, Vector2 beamEndOffset,
			int chargeDelay, int fireDuration, float scale)
		{
			BeginShot(color, beamStartOffset, beamEndOffset, chargeDelay, fireDuration, scale, true, true);
		}

		
		/// <summary>
		/// Every size scales linearly with scale; with scale 3, particleSize is 0.9, particle
		/// distances span 2.1 to 3.15, CoreOuterRadius is 1.08 and BloomOuterRadius 2.4.
		/// </summary>
		public void BeginShot(BeamColor color, Vector2 beamStartOffset, Vector2 beamEndOffset,
			int chargeDelay, int fireDuration, float scale, bool useSound, bool useGpuParticles)
		{
			
			this.playSound = useSound;
			this.useGpuParticles = useGpuParticles;
			this.Scale = scale;

			particleSize = .3f * scale;
			minDist = 1f * scale * .7f;
			maxDist = 1.5f * scale * .7f;

			CoreInnerRadius = .3f * scale;
			CoreOuterRadius = .45f * scale * .8f;

			BloomInnerRadius = .3f * scale;
			BloomOuterRadius = .8f * scale;

			// Passing through Nothing first lets its OnBegin hand back any beam and start particle
			// held from an earlier shot.
			machine.State = "Nothing";
			Active = true;

			this.BeamStartOffset = beamStartOffset;
			this.BeamEndOffset = beamEndOffset;
			this.ChargeDelay = chargeDelay;
			this.FireDuration = fireDuration;

			// A color outside these four cases keeps the previous bloom color and sprite indices.
			switch (color)
			{
				case BeamColor.Green:
					BloomColor = new ProcyonPlatform.Math.Vector4(2, 6, 0, 0);
					index = 76;
					beamStartIndex = ParticleIndex.GreenBeamStartIndex;
					break;
				case BeamColor.DarkGreen:
					BloomColor = new ProcyonPlatform.Math.Vector4(2, 6, 0, 0) * 0.9f;
					index = 76;
					beamStartIndex = ParticleIndex.GreenBeamStartIndex;
					break;
				case BeamColor.Purple:
					BloomColor = new ProcyonPlatform.Math.Vector4(3, 0, 6, 0);
					index = 75;
					beamStartIndex = ParticleIndex.PurpleBeamStartIndex;
					break;
				case BeamColor.DarkPurple:
					BloomColor = new ProcyonPlatform.Math.Vector4(3, 0, 6, 0) * 0.8f;
					index = 75;
					beamStartIndex = ParticleIndex.PurpleBeamStartIndex;
					break;
			}
			machine.State = "Charging";
		}



		#region State Machine Defintition

		/// <summary>
		/// Level is checked because this can run after the entity has left its level.
		/// </summary>
		[State]
		private void Nothing(StateInfo info)
		{
			info.OnBegin = () =>
			{
				if (beam != null && Entity.Level != null)
				{
					Entity.Level.EnemyBeams.ReturnBeam(beam);
					beam = null;
				}
				if (startParticle != null && Entity.Level != null)
				{
					Entity.Level.ReturnParticle(startParticle);
					startParticle = null;
				}
			};
		}

		/// <summary>
		/// Integer division sets the hand-off point: ChargeDelay 30 moves on at 15, and ChargeDelay
		/// 1 moves on at once.
		/// </summary>
		[State]
		private void Charging(StateInfo info)
		{
			float chargeCount = 0;
			info.AddTransition("ChargingStill",
				() => chargeCount >= ChargeDelay / 2);
			info.OnBegin = () =>
			{
				// pos is fetched here because SetBeamPoints needs it in every later state.
				pos = GetFirstOwnerComponent<Positionable>();
				chargeCount = 0;
				chargeLevel = 0.2f;
				beam = Entity.Level.EnemyBeams.GetStraightBeam();
				beam.CoreInnerRadius = CoreInnerRadius;
				beam.CoreOuterRadius = CoreOuterRadius;
				beam.BloomInnerRadius = BloomInnerRadius;
				beam.BloomOuterRadius = BloomOuterRadius;
				beam.CoreColor = CoreColor;
				beam.BloomColor = BloomColor;
				beam.JitterScale = JitterScale;
				beam.ThicknessScale = chargeLevel;
				// With chargeLevel 0.2 this gives 0.6, and chargeLevel stays there until Flash.
				beam.Brightness = minBright + chargeLevel * (1 - minBright);
				SetBeamPoints();
				AddActive(this);
				Entity.Level.Play("BeamOn");
			};
			info.OnTick += dt =>
			{
				SetBeamPoints();
				// Particles burst once each time the count crosses a whole number, so with dt 0.5
				// they come every second tick.
				int old = (int)chargeCount;
				chargeCount += dt;
				int cur = (int)chargeCount;
				if (old != cur)
				{
					GenerateChargeParticles( chargeCount);
				}
				beam.Brightness = Interpolation.Linear(minBright, 1.0f, chargeLevel);
			};
		}

		private void SetBeamPoints()
		{
			Vector3 start = Vector3.Transform(BeamStartOffset, pos.Transform);
			Vector3 end = Vector3.Transform(BeamEndOffset, pos.Transform);
			beam.Start = start;
			beam.End = end;
		}

		/// <summary>
		/// Continues counting from where Charging stopped. A FireDuration of 0 makes this a
		/// charge-only shot that ends here and raises OnFinished without arming.
		/// </summary>
		[State]
		private void ChargingStill(StateInfo info)
		{
			float chargeCount = 0;
			info.AddTransition("Flash",
				() => FireDuration != 0 && chargeCount > ChargeDelay);
			info.OnBegin = () =>
			{
				chargeCount = ChargeDelay / 2;
			};
			info.OnTick += dt =>
			{
				SetBeamPoints();
				int old = (int)chargeCount;
				chargeCount += dt;
				int cur = (int)chargeCount;
				beam.Brightness = Interpolation.Linear(minBright, 1.0f, chargeLevel);
				if (old != cur)
				{
					GenerateChargeParticles(chargeCount);
				}
				if (FireDuration == 0 && chargeCount > ChargeDelay)
				{
					Active = false;
					machine.State = "Nothing";
					if (OnFinished != null)
					{
						OnFinished();
					}
				}
			};
		}

		[State]
		private void Flash(StateInfo info)
		{
			// chargeLevel starts at 0.2 and grows by chargeRate per tick, so the flash lasts about 8
			// ticks ((1.0 - 0.2) / 0.1) before the beam arms.
			info.AddTransition("Firing", () => chargeLevel >= 1.0f);
			info.OnBegin = () =>
			{
				flashTicks = 0; 
				// The bloom turns white for the flash and is restored to the color's bloom in
				// OnEnd.
				beam.BloomColor = new ProcyonPlatform.Math.Vector4(6, 6, 6, 0);
			};
			info.OnTick = dt =>
			{
				int old = (int)flashTicks;
				flashTicks += dt;
				int cur = (int)flashTicks;
				chargeLevel += chargeRate * dt;
				// Thickness overshoots to 1.4 times the charge level during the flash, then OnEnd
				// sets it back to 1.
				beam.ThicknessScale = chargeLevel * 1.4f;
				SetBeamPoints();
				if (old != cur)
				{
					GenerateOutParticles();
				}
				beam.Brightness = Interpolation.Linear(minBright, 1.0f, chargeLevel);
			};
			info.OnEnd = () =>
			{
				beam.ThicknessScale = 1.0f;
				beam.BloomColor = BloomColor;
				beam.Brightness = 1.0f;
			};
		}


		/// <summary>
		/// Flash time counts toward FireDuration: with FireDuration 60 and 8 flash ticks, the beam
		/// stays armed for 52 ticks.
		/// </summary>
		[State]
		private void Firing(StateInfo info)
		{
			float count = 0;
			info.OnBegin = () =>
			{
				count = 0;
				beam.Armed = true;
			};

			info.OnTick = dt =>
			{
				int old = (int)count;
				count += dt;
				int cur = (int)count;
				SetBeamPoints();
				if (old != cur)
				{
					GenerateOutParticles();
				}
				if (count >= FireDuration - flashTicks)
				{
					Active = false;
					machine.State = "Nothing";
					if (OnFinished != null)
					{
						OnFinished();
					}
				}
			};
		}

		#endregion

		void GenerateChargeParticles(float chargeCount)
		{
			if (useGpuParticles)
			{
				// Burst size grows with charge progress: ChargeDelay 30 at count 15 gives
				// 14*15/30+2 = 9 particles, rising to 16 at full delay.
				for (int i = 0; i < 14 * (int)chargeCount / ChargeDelay + 2; i++)
				{
					float amt = Rand.NextFloat(minDist, maxDist);
					Vector2 dir = Rand.NextDirection();
					// speed / amt equals 60 / particleDuration, so the speed passed to
					// SpawnParticle does not depend on amt.
					float speed = amt * 60.0f / particleDuration;
					float pSize = MathHelper.Lerp(particleSize / 3, particleSize, 1) * 1.3f;
					Vector3 beamVec = beam.End - beam.Start;
					Vector3 beamNorm = Vector3.Normalize(beamVec);
					// Perpendicular to the beam in the XY plane, used to spread particles
					// sideways.
					Vector3 beamRight = new Vector3(-beamNorm.Y, beamNorm.X, 0);
					Vector3 randomDir = -dir.X * beamNorm + dir.Y * beamRight;
					// Squeezing the sideways part to 0.7 makes the spawn ring an ellipse stretched
					// along the beam.
					randomDir = -dir.X * beamNorm + dir.Y * 0.7f * beamRight;

					// The velocity is -randomDir * 60 / particleDuration, so velocity times
					// particleDuration / 60 equals -randomDir, the offset back to the beam start.
					Entity.Level.SpawnParticle(
						beam.Start + randomDir,
						-randomDir * speed / amt,
						default(Vector3),
						new Vector2(speed / 60.0f + pSize / 1.5f, pSize / 1.5f),
						new Vector2(speed / 60.0f + pSize, pSize),
						0,
						0,
						0,
						1.0f,
						index,
						particleDuration,
						0, 1000);
				}
			}
			
		}


		/// <summary>
		/// The start particle is fetched once per shot and reused on each call until Nothing
		/// returns it.
		/// </summary>
		void GenerateOutParticles()
		{
			if (this.startParticle == null)
			{
				startParticle = Entity.Level.GetParticle();
				startParticle.Alpha = 1;
				startParticle.Rotation = Rand.NextFloat(0, MathHelper.TwoPi);
			}
			if (startParticle != null)
			{
				// Steps through offsets 0, 1, 2, 1 so the sprite cycles back and forth.
				animationIndex = (animationIndex + 1) % animationIndices.Length;
				startParticle.SpriteIndex = beamStartIndex + animationIndices[animationIndex];
				startParticle.Position = beam.Start;
				startParticle.Scale = BloomOuterRadius * 2;
			}
			
			if (useGpuParticles)
			{
				for (int i = 0; i < 2; i++)
				{
					// Angles within 70 degrees of 180 give a negative dir.X, so -dir.X * beamNorm
					// points the spray forward along the beam.
					float angle = Rand.NextFloat(-MathHelper.ToRadians(70), MathHelper.ToRadians(70)) + MathHelper.ToRadians(180);
					float amt = Rand.NextFloat(minDist, maxDist) + 1f;
					Vector2 dir = new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle));
					float speed = amt * 60.0f / particleDuration;
					float pSize = particleSize * 1.6f;
					Vector3 beamVec = beam.End - beam.Start;
					Vector3 beamNorm = Vector3.Normalize(beamVec);
					Vector3 beamRight = new Vector3(-beamNorm.Y, beamNorm.X, 0);
					Vector3 randomDir = -dir.X * beamNorm + dir.Y * beamRight;
					// Taken before the 0.7 squeeze and used to set the particle's rotation rate.
					angle = (float)System.Math.Atan2(randomDir.Y, randomDir.X);
					randomDir = -dir.X * beamNorm + dir.Y * 0.7f * beamRight;
					Vector3 startDir = (beamNorm * .05f) + (dir.Y * beamRight * 0.7f * .4f) - beamNorm * CoreInnerRadius;
					// Opposes the sideways velocity, bending particles back toward the beam axis
					// as they travel.
					Vector3 acc = -dir.Y * beamRight * 0.7f * speed * 6;

					Entity.Level.SpawnParticle(
						beam.Start + startDir,
						randomDir * speed,
						acc,
						new Vector2(speed / 60.0f + pSize,
							pSize),
						new Vector2(speed / 60.0f + pSize / 1.5f,
							pSize / 1.5f),
						0,
						-angle * particleDuration / 60.0f,
						1.0f, 0,
						index,
						particleDuration,
						3, 1000);
				}
			}
		}

		/// <summary>
		/// Shared by every instance; each instance keeps its own position in it.
		/// </summary>
		static int[] animationIndices = new int[] { 0, 1, 2, 1 };
		private int animationIndex;
	}


}
