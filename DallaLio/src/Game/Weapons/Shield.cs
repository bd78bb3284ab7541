/*
 * Runs a player shield through a state machine (Off, Growing, FullSize, FinalExpansion, Cooldown)
 * driven once per frame by Tick, which passes in the owner's position and whether the button is
 * held. Active or LightningActive starts the shield; it then grows, stays at full size while held,
 * fades out with a slowly widening radius after release, and waits out a cooldown before it can
 * start again. The state callbacks share Radius, Strength, wave and the flags with
 * UpdateRenderable, which copies them into the shield model's transform and shader vectors.
 */
using System;
using DallaLio.Assets;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Layers;

namespace DallaLio.Game.Weapons
{
	public class Shield
	{
		/// <summary>
		/// Static, so every shield uses the same offset from the position passed to Tick.
		/// </summary>
		public static Vector3 PositionOffset = new Vector3(0.24f, 0, 0);
		const float InitialChargeRate = 0.64f;
		const float ChargeRate = .077f;
		const float InitialRadius = .3f;
		const float HoldRadius = 1.32f;
		const float FadeRate = .19f;

		StateMachine stateMachine;
		bool held;
		bool holding;
		float wave;


		public bool IsRespawning { get; set; }
		public bool RespawnBlink { get; set; }
		public bool LightningActive { get; set; }
		public bool EndingWarn { get; set; }
		public bool Active { get; set; }

		public bool Dying { get; private set; }

		public bool Blocking { get { return Active; } }
		public float DamageThreshold { get { return 50; } }
		public Vector3 Center { get; private set; }
		public float Radius { get; private set; }
		public float Strength { get; private set; }
		
		public bool InstantCooldown { get; set; }

		DallaLio.Game.Level.Level level;

		IRenderable shield;
		int respawnBlinkTick = 0;

		public Shield(DallaLio.Game.Level.Level level, ILoader content)
		{
			this.level = level;
			this.shield = content.Load<IRenderable>("Models/Shield");
			stateMachine = new StateMachine(this, "Off");
		}

		bool prevActive;
		/// <summary>
		/// Center and held are stored before the state machine runs so its checks and callbacks see
		/// this frame's values; prevActive is recorded afterwards, so on the next tick it holds
		/// this tick's final Active. The result is true only while the shield is in FullSize.
		/// </summary>
		public bool Tick(Vector3 position, bool held, float dt)
		{
			Center = position + PositionOffset;
			this.held = held;
			stateMachine.Tick(dt);
			prevActive = Active;
			return holding;
		}
		public void UpdateRenderable()
		{
			if (shield.Visible)
			{
				// The sine of wave adds a wobble of at most 0.04 to the radius.
				shield.Transform = Matrix.CreateScale(Radius + ((float)System.Math.Sin(wave) * 0.04f)) * Matrix.CreateTranslation(Center);
				shield.Vector0 = new Vector4(Strength, (wave / 1.1f) * 0.05f, 0, 0);
				if (LightningActive)
					shield.Vector1 = EndingWarn ? new Vector4(2, 1, 0.6f, 0) : new Vector4(5, 3.5f, 2, 0);
				else
					shield.Vector1 = EndingWarn ? new Vector4(0.2f, 0, 0, 0) : new Vector4(0, 1, 0, 0);
				// While respawning, this overrides the colour set just above; respawnBlinkTick
				// counts UpdateRenderable calls, not time.
				if (IsRespawning)
				{
					if (RespawnBlink)
						respawnBlinkTick++;
					// With blinking on, calls where the count mod 10 is 0, 1 or 2 show the red
					// value, so 3 of every 10 calls are red and the rest white.
					shield.Vector1 = (RespawnBlink && (respawnBlinkTick % 10) < 3) ? new Vector4(2, 0.2f, 0.2f, 0) : new Vector4(1, 1, 1, 0);
				}
				else
					respawnBlinkTick = 0;
			}
		}

		[State]
		void Off(StateInfo info)
		{
			// Either flag starts the shield; Growing then forces Active true if only
			// LightningActive was set.
			info.AddTransition("Growing", delegate { return Active; });
			info.AddTransition("Growing", delegate { return LightningActive; });
			info.OnBegin = delegate
			{
				InstantCooldown = false;
			};
		}
		[State]
		void Growing(StateInfo info)
		{
			float timingRadius = 0;
			// timingRadius, not Radius, times this state: it starts at 0.3 and gains 0.077 per
			// unit of dt, so it reaches 1.32 after about 13.2 units, long after the visible radius
			// has clamped.
			info.AddTransition("FullSize", delegate { return timingRadius >= HoldRadius; });
			info.OnBegin = delegate
			{
				Dying = false;
				if (!Active)
				{
					Active = true;
				}
				level.Play("PlayerShield");
				Radius = timingRadius = InitialRadius;
				Strength = 1;
				shield.Visible = true;
			};
			info.OnTick = delegate(float dt)
			{
				// At 0.64 per unit the visible radius goes from 0.3 to 1.32 in about 1.6 units,
				// then stays clamped.
				Radius += InitialChargeRate * dt;
				if (Radius >= HoldRadius)
					Radius = HoldRadius;
				timingRadius += ChargeRate * dt;
				wave += 1.1f * dt;
			};
		}
		[State]
		void FullSize(StateInfo info)
		{
			info.AddTransition("FinalExpansion", delegate { return !held; });
			ICue cue = null;
			info.OnBegin = delegate
			{
				Dying = false;
				Radius = HoldRadius;
				// The hold sound starts only if the button is still held on entry; otherwise the
				// next check moves straight on to FinalExpansion.
				if (held)
				{
					cue = level.PlayAsCue("PlayerShieldHold");
				}
				holding = true;
			};
			info.OnTick = delegate(float dt)
			{
				wave += 1.1f * dt;
			};
			info.OnEnd = delegate
			{
				if (cue != null)
				{
					level.StopCue(cue);
					cue = null;
				}
				holding = false;
			};
		}

		[State]
		void FinalExpansion(StateInfo info)
		{
			// Strength starts at 1 and loses 0.19 per unit of dt, so the fade takes about 5.3
			// units while the radius keeps widening.
			info.AddTransition("Cooldown", delegate { return Strength <= 0; });
			info.OnBegin = delegate
			{
				Dying = true;
			};
			info.OnTick = delegate(float dt)
			{
				wave += 1.1f * dt;
				Strength -= FadeRate * dt;
				if (Strength < 0) Strength = 0;
				Radius += ChargeRate * dt;
			};
			info.OnEnd = delegate
			{
				// Leaving the fade clears Active and hides the model; Cooldown keeps Active false
				// from then on.
				Active = false;
				shield.Visible = false;
			};
		}
		[State]
		void Cooldown(StateInfo info)
		{
			float counter = 20;
			info.AddTransition("Off", delegate { return counter <= 0 || InstantCooldown; });
			info.OnBegin = delegate
			{
				// counter is reset to 20 on entry, so each cooldown waits out the full 20
				// it was declared with.
				counter = 20;
			};
			info.OnTick = delegate(float dt)
			{
				// A rising edge of Active during cooldown (a fresh press) plays the fail sound
				// once.
				if (!prevActive && Active)
				{
					level.Play("ShieldFail");
				}
				counter -= dt;
				// Cleared every tick, so a start request made during cooldown does not survive
				// into Off.
				Active = false;
			};
		}
	}
}
