/*
 * An invisible entity that walks a single player through the controls. A StateMachine starts in
 * PreStart and is advanced by Tick. Each state's OnBegin sets the text of two TutorialObjective
 * layers. Its OnTick watches the player's position, weapon counters or ability flags and moves the
 * machine to the next state. The chain runs Bullets, Beam, Shield, PowerBullets, PowerBeam,
 * Lightning, Done. Done clears the player's tutorial setting, pops the two layers and deactivates
 * the entity.
 */
using DallaLio;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI;
using DallaLio.Utility;

namespace DallaLio.Game.Entities
{
	/// <summary>
	/// This is an invisible entity that runs the quick tutorial.
	/// </summary>
	[Entity(EntityType.DemoEnemy)]
	public class QuickTutorial : IEnemy, IFinishable, IPathable
	{
		#region Public Fields and Properties

		/// <summary>
		/// When true, Done also raises EndLevel as it finishes; when false it only sets Active to
		/// false.
		/// </summary>
		public bool ShouldEndLevel;

		public bool IsSmallEnemy
		{
			get { return false; }
		}

		public string PoolName { get; set; }

		public uint CollisionGridMask { get; set; }

		public bool KillCalled
		{
			get { return false; }
		}

		public void Initialize(Level.Level level)
		{
		}

		public float LightningMultiplier
		{
			get { return 1.0f; }
		}

		public bool IsGatekeeper { get; set; }

		/// <summary>
		/// Always accessed from logic thread.
		/// </summary>
		private IEnemyCollision[] colls = new IEnemyCollision[] { };

		#endregion

		private StateMachine machine;
		private IRenderer renderer;
		private ILoader content;

		/// <summary>
		/// Created and pushed by Start or Bullets; the later states only change their text, so one
		/// of those two must run first.
		/// </summary>
		private TutorialObjective topObjective;
		private TutorialObjective bottomObjective;

		public QuickTutorial(IRenderer renderer, ILoader content, Level.Level level)
		{
			Level = level;
			this.renderer = renderer;
			this.content = content;
			// The string names the first state to run; later transitions also assign state names
			// as strings.
			machine = new StateMachine(this, "PreStart");
		}

		public Path Path { get; set; }

		public void Reset()
		{
		}

		[State]
		private void PreStart(StateInfo info)
		{
			// Decides on the first tick: the tutorial runs only with exactly one player whose
			// settings ask for it. In every other case the entity deactivates at once and none of
			// the layers are created.
			info.OnTick = delegate
			{
				#region Should we run the tutorial?

				bool runTutorial = false;
				if (Level.Players.Length == 1)
				{
					var set = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
					if (set.RunTutorial)
					{
						runTutorial = true;
					};
				}

				#endregion

				if (runTutorial)
					machine.State = "Bullets";
				else
					Active = false;
			};
		}

		[State]
		private void Start(StateInfo info)
		{
			ProcyonPlatform.Math.Vector3 prevPosition = new ProcyonPlatform.Math.Vector3();
			float distance = 0.0f;

			// The bottom objective is created with true and the top one with false. Bottom is
			// pushed first so that top sits above it on the layer stack.
			info.OnBegin = delegate
			{
				topObjective = new TutorialObjective(renderer, content, Level.Font, false);
				bottomObjective = new TutorialObjective(renderer, content, Level.Font, true);
				LayerManager.Push(bottomObjective);
				LayerManager.Push(topObjective);

				bottomObjective.Objective = "Pilot, this is Ground Control.\nSince this is your first time piloting the ship, we need\nto run some diagnostics.  First, please test the steering.";
				// Tokens such as %MV% are left in the text as written; they are not substituted
				// here.
				topObjective.Objective = "Use %MV% to move your ship";

				prevPosition = Level.Players[0].Position;
			};
			info.OnTick = delegate(float dt)
			{
				ProcyonPlatform.Math.Vector3 newPos = Level.Players[0].Position;
				// Sums the path length rather than the straight-line offset, so circling in place
				// also counts. Three ticks moving 8 units each reach 24, which passes 20 and moves
				// on.
				distance += (newPos - prevPosition).Length();
				prevPosition = newPos;
				if (distance > 20.0f)
				{
					machine.State = "Bullets";
				}
			};
		}

		[State]
		private void Bullets(StateInfo info)
		{
			int baseBulletsFired = 0;
			float tick = 0.0f;

			info.OnBegin = delegate
			{
				topObjective = new TutorialObjective(renderer, content, Level.Font, false);
				bottomObjective = new TutorialObjective(renderer, content, Level.Font, true);
				LayerManager.Push(bottomObjective);
				LayerManager.Push(topObjective);

				bottomObjective.Objective = "Bullets SPREAD a little pain over a large\nnumber of enemies.";
				topObjective.Objective = "Use %BU% to fire some bullets!";

				// Bullets already fired earlier in the level are taken as a baseline, so only new
				// shots count.
				baseBulletsFired = Level.Players[0].Statistics.BulletsFired;
			};
			info.OnTick = delegate(float dt)
			{
				int difference = Level.Players[0].Statistics.BulletsFired - baseBulletsFired;

				if (difference >= 1)
				{
					// The timer starts only after the first shot. With no shots the state waits
					// indefinitely.
					tick += dt;
				}

				// Ends after 15 new bullets, or after more than 4 * 60 of dt has passed since the
				// first one.
				if (difference >= 15 || tick > 4.0f * 60.0f)
				{
					machine.State = "Beam";
				}
			};
		}

		[State]
		private void Beam(StateInfo info)
		{
			float beamTicks = 0.0f;
			float tick = 0.0f;

			info.OnBegin = delegate
			{
				bottomObjective.Objective = "The beam LOCKS ON and focuses all of humanity's wrath\nonto a SINGLE ENEMY.";
				topObjective.Objective = "Use %BE% to fire your beam!";
			};
			info.OnTick = delegate(float dt)
			{
				// Beam time is summed over the ticks the beam is active, so it does not need to be
				// held continuously.
				if (Level.Players[0].BendyBeam.Active)
					beamTicks += dt;

				// After 1 unit of beam time a fallback timer starts. The state ends at more than
				// 30 units of beam time, or more than 4 * 60 on that timer.
				if (beamTicks >= 1.0f)
					tick += dt;

				if (beamTicks > 30.0f || tick > 4.0f * 60.0f)
				{
					machine.State = "Shield";
				}
			};
		}

		[State]
		private void Shield(StateInfo info)
		{
			float tick = 0.0f;
			bool shieldWasActive = false;

			info.OnBegin = delegate
			{
				bottomObjective.Objective = "Use of the shield is LIMITED, but it will BLOCK\nall ENERGY ATTACKS. It will NOT BLOCK enemy SHIPS,\nthough, so remain vigilant!";
				topObjective.Objective = "Hold %PO% to activate your shield!";
			};
			info.OnTick = delegate(float dt)
			{
				// The flag is latched on the first tick the shield is active. From the next tick
				// the timer runs whether or not the shield stays on, and after 60 units of dt it
				// moves to PowerBullets.
				bool shieldActive = Level.Players[0].Shield.Active;
				if (shieldWasActive)
				{
					tick += dt;
					if (tick >= 1.0f * 60.0f)
						machine.State = "PowerBullets";

					return;
				}
				shieldWasActive = shieldActive;
			};
		}

		[State]
		private void PowerBullets(StateInfo info)
		{
			int baseBulletsFired = 0;
			float tick = 0.0f;

			info.OnBegin = delegate
			{
				bottomObjective.Objective = "The shield also OVERPOWERS your weapons.\nOverpowered BULLETS will shoot out to the SIDES,\nspreading the pain even more!";
				topObjective.Objective = "Hold %PO% then use %BU% to fire spread bullets!";

				// This counts spreads from the separate BulletSpreadsFired counter, not single
				// bullets. After 5 new spreads, or 4 * 60 after the first one, it moves on.
				baseBulletsFired = Level.Players[0].BulletSpreadsFired;
			};
			info.OnTick = delegate(float dt)
			{
				int difference = Level.Players[0].BulletSpreadsFired - baseBulletsFired;

				if (difference >= 1)
				{
					tick += dt;
				}
				if (difference >= 5 || tick > 4.0f * 60.0f)
				{
					machine.State = "PowerBeam";
				}
			};
		}

		[State]
		private void PowerBeam(StateInfo info)
		{
			float beamTicks = 0.0f;
			float tick = 0.0f;

			info.OnBegin = delegate
			{
				bottomObjective.Objective = "The overpowered beam does MASSIVE DAMAGE to a SINGLE TARGET.";
				topObjective.Objective = "Hold %PO% then use %BE% to fire your beam";
			};
			info.OnTick = delegate(float dt)
			{
				// Only counts ticks where the beam is active and in high-damage mode, so a plain
				// beam does not advance this state.
				if (Level.Players[0].BendyBeam.Active && Level.Players[0].BendyBeam.UseHighDamage)
					beamTicks += dt;

				if (beamTicks > 1.0f)
				{
					tick += dt;
				}

				if (beamTicks > 30.0f || tick > 4.0f * 60.0f)
				{
					machine.State = "Lightning";
				}
			};
		}

		[State]
		private void Lightning(StateInfo info)
		{
			bool lightningTriggered = false;

			info.OnBegin = delegate
			{
				bottomObjective.Objective = "As you DESTROY enemy SHIPS, the YELLOW METER on your hud will\nFILL. When it's FULL, you can unleash a HELLISH ELECTRICAL ATTACK\nwhich will decimate the enemy!";
				// Fills the meter so the player can trigger lightning without first destroying
				// enemies.
				Level.Players[0].SuperCharge = 1.0f;
				topObjective.Objective = "Use %LI% when the yellow meter is full to unleash the lightnings!";
			};
			info.OnTick = delegate(float dt)
			{
				// Waits until the lightning has been active and then is no longer active, so the
				// move to Done happens after the attack ends.
				if (Level.Players[0].Lightning.Active)
				{
					lightningTriggered = true;
					return;
				}

				if (lightningTriggered)
				{
					machine.State = "Done";
				}
			};
		}

		[State]
		private void Done(StateInfo info)
		{
			float tick = 0.0f;

			bool popped = false;

			info.OnBegin = delegate
			{
				popped = false;

				// Clears the flag so PreStart skips the tutorial next time. The settings are
				// written only when the manager reports they should be.
				var set = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
				if (set.RunTutorial)
				{
					set.RunTutorial = false;
					if (PlayerSettingsManager.ShouldWritePlayerSettings(PlayerManager.Player1))
						PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player1);
				}

				bottomObjective.Objective = "All systems go.  Good luck, pilot!";
				topObjective.Objective = "";
			};
			info.OnTick = delegate(float dt)
			{
				tick += dt;

				// The popped flag makes the two layers come off only once. These are the two
				// TutorialObjective layers, provided nothing has been pushed above them since.
				if (!popped && tick >= 2.0f * 60.0f)
				{
					popped = true;
					LayerManager.Pop();
					LayerManager.Pop();
				}

				// Half a unit of 60 after the layers are popped, the entity raises EndLevel if
				// required and then deactivates.
				if (tick >= 2.5f * 60.0f)
				{
					if (ShouldEndLevel)
						EndLevel = true;

					Active = false;
				}
			};
		}

		#region IEnemy etc. implementation

		public Level.Level Level { get; set; }

		public int MaxHealth
		{
			// Very large health, and DealDamage always returns false, so this entity cannot be
			// destroyed by play.
			get { return 100000000; }
		}

		public IEnemyCollision[] CollisionStructures
		{
			get { return colls; }
		}

		// Called once per logic tick, from logic thread.
		public void Tick(float dt)
		{
			// The only place the state machine advances; every state's OnTick runs from here.
			machine.Tick(dt);
		}

		public void Kill()
		{
			// Ignored
		}
		public bool Active { get; set; }

		public bool EndLevel { get; set; }

		public bool Killed { get; set; }

		public void ResetKillStatus()
		{
		}

		public bool KillRegistered { get; set; }

		public bool DealDamage(int playerIndex, int amount, int collisionIndex)
		{
			return false;
		}

		public void ApplyDamage(Player[] players)
		{
		}

		public void UpdateRenderables()
		{
		}

		public bool Controlled { get; set; }

		public float GetPlayerEnergyContribution(int whichPlayer)
		{
			return 0.0f;
		}

		public void SetPlayerEnergyContribution(int whichPlayer, float amount)
		{
		}

		public bool Scored
		{
			get { return false; }
		}

		public void FinishCreation()
		{
		}

		#endregion
	}
}
