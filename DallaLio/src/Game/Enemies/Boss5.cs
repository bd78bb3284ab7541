/*
 * Runs a two-phase boss fight as three state machines ticked together each frame. "Main" sequences
 * the fight, "Bullet" opens a randomly chosen spinner and fires from it, and "Row" varies the
 * speed and firing angle of the two shooter rows in phase 2. The constructor first scales the
 * health and timing fields by difficulty, then builds the shooters, spinners, components and
 * machines. The spinners receive their bullet settings as constructor arguments, so the difficulty
 * switch must run before they are created. Hit-point thresholds on the shared damage model end
 * each phase: phase 0 ends at phase1StartHealth, phase 1 at phase1Health and phase 2 at zero.
 * After death the main machine runs a scripted sequence of flares, player moves and an ending
 * script, then flags the level to end.
 */
using System;
using System.Collections.Generic;

using ProcyonPlatform.Math;
using DallaLio.Game.Components;
using DallaLio.Game.Level;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.UI;
using DallaLio.Utility;

namespace DallaLio.Game.Enemies
{
	[Entity(EntityType.Enemy)]
	public class Boss5 : CompoundComponentEnemy
	{
		/// <summary>
		/// Also used as the horizontal flare size in DeathFlare1 and DeathFlare2.
		/// </summary>
		private const float ShooterEnterSpeed = 0.4f;
		/// <summary>
		/// PodEntry3 spends 120 of these ticks swinging the doors and waits out the rest (200 - 120
		/// = 80) before PodEntry4.
		/// </summary>
		private const int ShooterEnterTicks = 200;
		/// <summary>
		/// PodEntry5 brakes the shooter rows over twice this value, which is 20 ticks.
		/// </summary>
		private const int ShooterSpacingTicks = 10;
		private const int ShooterExtraScrollCount = 10;
		/// <summary>
		/// Length of the Restart state. Phase-2 music starts at 100 / 6 = 16 ticks because of
		/// integer division.
		/// </summary>
		private const int ShooterExtraTicks = 100;
		/// <summary>
		/// Length of one full alternation cycle in easy phase 2. P2AltStart waits this value minus
		/// P2ChargeTime, and P2AltOn waits P2ChargeTime.
		/// </summary>
		private const int ShooterTotalTicks = 300;
		/// <summary>
		/// Peak camera jitter reached during Shutdown. Shutdown3 ramps back down from the same 0.5
		/// value written as a literal.
		/// </summary>
		private const float CameraJitterMid = 0.5f;
		/// <summary>
		/// Peak camera jitter reached in DeathStartJitter.
		/// </summary>
		private const float CameraJitterEnd = 0.35f;

		public const float Scale = 1.3f;

		#region Private Types

		/// <summary>
		/// Its values are used as indices into the two-element per-row speed and angle arrays: Top
		/// is 0 and Bottom is 1.
		/// </summary>
		private enum Row
		{
			Top, Bottom
		}

		#endregion
		#region Public Properties

		public override bool IsSmallEnemy
		{
			get { return false; }
		}

		public override float LightningMultiplier
		{
			get { return 0.5f; }
		}

		#endregion
		#region Protected Methods

		/// <summary>
		/// Returns both doors to their closed pose and keeps each render transform and its
		/// collision transform identical. The upper door sits at +Y and the lower door at the
		/// mirrored -Y. Renderable indices 0 and 1 are the doors. Collision index 0 is the hull, 1
		/// and 2 are the doors, and 3 and 4 are the weak spots, following the order in which the
		/// constructor registers each component type.
		/// </summary>
		protected override void ResetInternal()
		{
			// Reset doors
			GetComponent<TransformedRenderableController>(0).Transform =
				Matrix.CreateTranslation(new Vector3(15.254979f, 7.3684773f, 2.4759278f));
			GetComponent<CollisionController>(1).Transform = 
				Matrix.CreateTranslation(new Vector3(15.254979f, 7.3684773f, 2.4759278f));

			GetComponent<TransformedRenderableController>(1).Transform =
				Matrix.CreateTranslation(new Vector3(15.254979f, -7.3684773f, 2.4759278f));
			GetComponent<CollisionController>(2).Transform =
				Matrix.CreateTranslation(new Vector3(15.254979f, -7.3684773f, 2.4759278f));

			// Disable door collision
			GetComponent<CollisionController>(3).Collision.Active = false;
			GetComponent<CollisionController>(4).Collision.Active = false;
		}

		#endregion
		#region Private Fields

		readonly SmallRandom rand = SmallRandom.Unique();

		/// <summary>
		/// Hit points at which phase 1 ends. This value is also the full scale of the phase-2 HUD.
		/// </summary>
		int phase1Health			= 30000;
		/// <summary>
		/// Overwritten in the constructor before the difficulty adjustment is applied.
		/// </summary>
		int maxHealth				= 55000;

		/// <summary>
		/// Phase 0 ends once hit points drop to this value.
		/// </summary>
		int phase1StartHealth		= 48000;
		
		Boss5Shooter[] topRow, lowRow;

		/// <summary>
		/// Horizontal gap between shooters in a row. The low row is offset by half of it so that
		/// the two rows interleave.
		/// </summary>
		float Spacing				= 5.0f;
	 	int MaxShootersPerRow		= 8;

		/// <summary>
		/// Only the first six of the eight shooter columns take part in the phase-1 pair rotation.
		/// </summary>
		int NumPhase1Pairs			= 6;
		int P0OpenDelay				= 20;
		int P0HomingCount			= 7;
		int P0HomingDelay			= 20;
		int P0CloseDelay			= 60;
		int P0Wait					= 60;
		int P1PairsCount			= 20;
		int P1PairsDelay			= 30;
		int P1PairChargeTime		= 30;
		/// <summary>
		/// Maximum number of pairs that fire at once. When the used queue holds this many, the
		/// oldest pair is retired before a new one is picked.
		/// </summary>
		int P1PairCount				= 3;
		int P1SweepCount			= 3;
		int P1SweepChargeTime		= 60;
		int P1SweepDelay			= 2;
		int P1SweepDuration			= 60;
		/// <summary>
		/// Width, in sweep positions, of the gap that stays unlit during each phase-1 sweep.
		/// </summary>
		int P1SweepSpacing			= 2;
		int P1OffTicks				= 300;
		int P1FirstFireDelay		= 15;
		int P1WaitBetween			= 120;
		int P1SecondFireDelay		= 15;

		int P2InitialChargeTime		= 90;
		int P2ChargeTime			= 45;
		int P2TransitionDelay		= 60;
		/// <summary>
		/// Number of random row-change cases P2RowMovement may pick from. Zero turns the random
		/// changes off entirely, and 3 limits them to speed reversals.
		/// </summary>
		int P2RandMax				= 5;
		int P2SpeedChangeTicks		= 110;
		int P2AngleChangeTicks		= 210;
		bool P2HomingShots			= true;
		int P2ClosedTime			= 180;
		int P2ShotCount				= 3;
		int P2ShotDelay				= 75;
		int P2PreShootingDelay		= 15;
		int P2PostShootingDelay		= 45;
		float P2TopRowSpeed			= -0.042f;
		float P2LowRowSpeed			= +0.090f;

		float HomingBulletSpeed		= 0.31f;

		int WaveBulletCount			= 30;
		float WaveBulletSpread		= 45.0f;
		float WaveBulletSpeed		= 0.4f;

		Boss5Spinner[] spinners		= new Boss5Spinner[2];

		Boss5Background background;
		/// <summary>
		/// Added to the background's negated distance while arriving, so the boss keeps a fixed
		/// offset from the scrolling background.
		/// </summary>
		float XCoordinate			= -2.0f;

		BossHud myHudPhase1;
		BossHud myHudPhase2;
		/// <summary>
		/// Whichever HUD is currently shown. The tick handler updates only this one.
		/// </summary>
		BossHud tickHud;

		StateMachine machine;
		StateMachine bulletMachine;
		StateMachine rowMachine;

		DifficultyLevel difficulty;

		StandardDamageModel health;
		IRenderer renderer;
		Boss5Ending ending;

		/// <summary>
		/// Each phase-1 column index from 0 to 5 is either in this list waiting to be picked or in
		/// the queue below while it fires.
		/// </summary>
		List<int> unusedPhase1Beams = new List<int>();
		Queue<int> usedPhase1Beams = new Queue<int>(10);
		/// <summary>
		/// Set by the phase-0 main states and later by the bullet states. Only one of them drives
		/// spinners at a time, so they never overwrite each other's choice.
		/// </summary>
		int whichSpinner;
		/// <summary>
		/// Shared between Phase1SweepOn and Phase1SweepOff, so the off pass retraces the same
		/// direction and the sweep count survives the switch between them.
		/// </summary>
		int sweep;
		bool reverse;
		int skipZone;

		/// <summary>
		/// Interpolation state for each row, indexed by Row. Current, start and target values plus
		/// elapsed and total ticks feed HandleSpeedChanges and HandleAngleChanges.
		/// </summary>
		float[] rowStartSpeeds = new float[2];
		float[] rowSpeeds = new float[2];
		float[] rowTargetSpeeds = new float[2];
		float[] rowSpeedTicks = new float[2];
		float[] rowTargetSpeedTicks = new float[2];

		float[] rowStartAngles = new float[2];
		float[] rowAngles = new float[2];
		float[] rowTargetAngles = new float[2];
		float[] rowAngleTicks = new float[2];
		float[] rowTargetAngleTicks = new float[2];

		/// <summary>
		/// Only the easy setting turns this on. It replaces the steady phase-2 firing with rows
		/// that take turns.
		/// </summary>
		bool P2Alternate = false;
		/// <summary>
		/// Row that P2AltOn lights next. P2AltOff flips it after turning the other row off.
		/// </summary>
		bool altLow = true;

		/// <summary>
		/// Kept in a field so a later state can stop the looping cue that an earlier state started.
		/// </summary>
		ICue explodeLoop;
		ICue bassLoop;
		/// <summary>
		/// Indefinite rumbles started in Death, raised in DeathBeginEscape and removed in
		/// DeathFlyout.
		/// </summary>
		IRumbleItem[] rumbles = new IRumbleItem[2];

		Vector3 p1Orig;
		Vector3 p2Orig;

		/// <summary>
		/// Upper X bound for death explosions. The escape states lower it to keep the blasts on the
		/// left side.
		/// </summary>
		float explosionMaxX = 17.0f;

		#endregion
		#region Constructors

		public Boss5(IRenderer renderer, ILoader content)
		{
			this.renderer = renderer;

			// The ending script receives this boss and is started only from the Ending state.
			ending = new Boss5Ending(renderer, content, this);

			// Set the difficulty
			difficulty = DifficultyManager.Difficulty;

			// Create the background
			background = new Boss5Background(renderer, content);

			// Adjust for difficulty
			maxHealth					= 55000;
			// Only Easy and Medium have cases; any other difficulty keeps the field initializers.
			// On Easy, maxHealth becomes 55000 * 7 / 8 = 48125, phase1Health 24000 and
			// phase1StartHealth 38400. On Medium the same three become 65000, 40000 and 58000.
			switch (difficulty)
			{
				case DifficultyLevel.Easy:
					#region Easy
					maxHealth			= maxHealth * 7 / 8;
					phase1Health		= phase1Health * 4 / 5;
					phase1StartHealth	= phase1StartHealth * 4 / 5;
					HomingBulletSpeed	= 0.20f;
					WaveBulletCount		= 10;
					WaveBulletSpread	= 12;
					WaveBulletSpeed		= 0.23f;
					P0OpenDelay			= 60;
					P0HomingCount		= 3;
					P0HomingDelay		= 90;
					P0CloseDelay		= 60;
					P1PairsDelay		= 60;
					P1PairChargeTime	= 75;
					P1PairCount			= 2;
					P1SweepChargeTime	= 65;
					P1SweepDuration		= 85;
					P1SweepSpacing		= 4;
					P1FirstFireDelay	= 30;
					P1WaitBetween		= 150;
					P1SecondFireDelay	= 45;
					P2InitialChargeTime	= 120;
					P2ChargeTime		= 70;
					P2TransitionDelay	= 60;
					// Zero disables the random row changes in P2RowMovement on Easy.
					P2RandMax			= 00;
					P2SpeedChangeTicks	= 200;
					// Easy is the only setting that alternates rows in phase 2.
					P2Alternate			= true;
					P2HomingShots		= false;
					P2ShotCount			= 2;
					P2ShotDelay			= 150;
					P2PreShootingDelay	= 45;
					P2PostShootingDelay	= 90;
					P2TopRowSpeed		= -0.025f;
					// On Easy both rows drift in the same direction at the same speed, unlike the
					// opposing speeds of the other settings.
					P2LowRowSpeed		= -0.025f;
					break;
					#endregion
				case DifficultyLevel.Medium:
					#region Medium
					maxHealth			+= 10000;
					phase1Health		+= 10000;
					phase1StartHealth	+= 10000;
					HomingBulletSpeed	= 0.30f;
					WaveBulletCount		= 15;
					WaveBulletSpread	= 25;
					WaveBulletSpeed		= 0.29f;
					P0OpenDelay			= 60;
					P0HomingCount		= 5;
					P0HomingDelay		= 60;
					P0CloseDelay		= 60;
					P1PairsDelay		= 60;
					P1PairChargeTime	= 60;
					P1PairCount			= 3;
					P1SweepChargeTime	= 45;
					P1SweepDuration		= 75;
					P1SweepSpacing		= 3;
					P1FirstFireDelay	= 30;
					P1WaitBetween		= 150;
					P1SecondFireDelay	= 45;
					P2InitialChargeTime	= 120;
					P2ChargeTime		= 60;
					P2TransitionDelay	= 60;
					P2RandMax			= 3;
					P2SpeedChangeTicks	= 200;
					P2HomingShots		= false;
					P2ShotCount			= 3;
					P2ShotDelay			= 90;
					P2PreShootingDelay	= 20;
					P2PostShootingDelay	= 90;
					P2TopRowSpeed		= -0.055f;
					P2LowRowSpeed		= +0.110f;
					break;
					#endregion
			}

			// Add into pool of unused power beams
			for (int i = 0; i < NumPhase1Pairs; ++i)
				unusedPhase1Beams.Add(i);

			// Create the rows for positioning
			topRow = new Boss5Shooter[MaxShootersPerRow];
			// Sixteen shooters in total. Top row column i sits at x = 22 + 5i and y = 7.5, and low
			// row column i at x = 24.5 + 5i and y = -7.5. Each row fires toward the center.
			lowRow = new Boss5Shooter[MaxShootersPerRow];
			for (int i = 0; i < MaxShootersPerRow; ++i)
			{
				topRow[i] = EntityManager.Create<Boss5Shooter>("Boss5Shooter", renderer, content);
				topRow[i].InitialPos = new Vector2(i * Spacing + 22.0f, 7.5f);
				topRow[i].FireDirection = new Vector2(0.0f, -1.0f);
				AddEnemy(topRow[i]);

				lowRow[i] = EntityManager.Create<Boss5Shooter>("Boss5Shooter", renderer, content);
				lowRow[i].InitialPos = new Vector2(i * Spacing + 22.0f + Spacing / 2, -7.5f);
				lowRow[i].FireDirection = new Vector2(0.0f, +1.0f);
				AddEnemy(lowRow[i]);
			}

			// Create the HUDs
			myHudPhase1 = new BossHud(renderer, content);
			myHudPhase1.Health = 1.0f;
			myHudPhase2 = new BossHud(renderer, content);
			myHudPhase2.Health = 1.0f;

			// Register standard position component
			RegisterComponent<Positionable>(new Positionable(this));

			// Register tick update
			OnTick += (dt) =>
			{
				// Splits one health pool across two bars. With the default values and 42500 hit
				// points, the phase-1 bar shows 12500 / 25000 = 0.5 and reaches 0 at phase1Health.
				// The phase-2 bar is 42500 / 30000, about 1.42, until phase 1 ends.
				int hitPoints = GetFirstComponent<StandardDamageModel>().HitPoints;

				// Update HUD
				myHudPhase1.Health = (float)(hitPoints - phase1Health) / (maxHealth - phase1Health);
				myHudPhase2.Health = (float)hitPoints / phase1Health;
			};

			// Create the power beams
			spinners[0] = new Boss5Spinner(
				this,
				HomingBulletSpeed,
				WaveBulletCount,
				WaveBulletSpread,
				WaveBulletSpeed,
				renderer,
				content,
				new Vector3(13.734499f, 3.7470028f, -0.2395341f));
			spinners[1] = new Boss5Spinner(
				this,
				HomingBulletSpeed,
				WaveBulletCount,
				WaveBulletSpread,
				WaveBulletSpeed,
				renderer,
				content,
				new Vector3(13.734499f, -3.7470028f, -0.2395341f));
			AddEnemy(spinners[0]);
			AddEnemy(spinners[1]);

			// Register standard transform
			RegisterComponent<StandardTransform>(new StandardTransform(this));

			// Create main renderable
			RegisterComponent<RenderableController>(new RenderableController(
				this, 
				content.Load<IRenderable>("Models/Boss5-Main")));

			// Create doors
			RegisterComponent<TransformedRenderableController>(new TransformedRenderableController(
				this,
				content.Load<IRenderable>("Models/Boss5-PodDoor")));
			RegisterComponent<TransformedRenderableController>(new TransformedRenderableController(
				this,
				content.Load<IRenderable>("Models/Boss5-PodDoor")));

			// Collision registration order fixes the indices used elsewhere: 0 is the hull, 1 and
			// 2 are the doors, 3 and 4 are the weak spots.
			RegisterComponent<CollisionController>(new CollisionController(
				this,
				new EnemyCollisionMesh(
					content,
				   	"Collision/Boss5-Main",
					0.0f,
					this)));

			RegisterComponent<CollisionController>(new CollisionController(
				this,
				new EnemyCollisionMesh(
					content,
				   	"Collision/Boss5-PodDoor",
					0.0f,
					this)));
			RegisterComponent<CollisionController>(new CollisionController(
				this,
				new EnemyCollisionMesh(
					content,
				   	"Collision/Boss5-PodDoor",
					0.0f,
					this)));

			RegisterComponent<CollisionController>(new CollisionController(
				this,
				new EnemyCollisionMesh(
					content,
					"Collision/Boss5-MainWeak1",
					1,
					this)));
			RegisterComponent<CollisionController>(new CollisionController(
				this,
				new EnemyCollisionMesh(
					content,
					"Collision/Boss5-MainWeak2",
					1,
					this)));

			// Create standard health
			RegisterComponent<StandardDamageModel>(new StandardDamageModel(
				this,
				160000, 0.0f, maxHealth));

			// Register renderable flasher
			RegisterComponent<RenderableFlasher>(new RenderableFlasher(this, true));

			// The damage model is fetched only after registration is finished.
			FinishRegistration();

			// Get health
			health = GetFirstComponent<StandardDamageModel>();

			// Prepare the state machine
			machine = new StateMachine(this, "Main", "Arriving");
			bulletMachine = new StateMachine(this, "Bullet", "BulletNothing");
			rowMachine = new StateMachine(this, "Row", "RowNothing");

			// Activation
			OnActivate += () => 
			{
				// The spinners become active with the boss. The shooters wait until PodEntry2.
				foreach (Boss5Spinner spinner in spinners)
					ActivateEnemy(spinner);

				// Add background
				background.Level = Level;
				Level.AddLiveBackground(background);
			};

			// Finish creation
			OnFinishCreation += () =>
			{
				foreach (Boss5Shooter shooter in topRow)
					shooter.FinishCreation();
				foreach (Boss5Shooter shooter in lowRow)
					shooter.FinishCreation();
			};


			// Tick
			OnTick += (dt) =>
			{
				// Second tick handler, registered after the HUD one. The main machine ticks first,
				// then the bullet and row machines, then the current HUD.
				machine.Tick(dt);
				bulletMachine.Tick(dt);
				rowMachine.Tick(dt);
				if (tickHud != null)
					tickHud.Tick(dt);
			};
		}

		#endregion
		#region State Machine Callouts

		public override void Initialize(Level.Level level)
		{
			// Do normal work
			base.Initialize(level);

			// Initialize background
			background.Initialize(level);
		}

		#region Utility Methods

		/// <summary>
		/// Sets all shooters off
		/// </summary>
		private void StopAllShooters()
		{
			// Clears only the firing flag. Movement speed and charge time are left as they were.
			foreach (Boss5Shooter shooter in topRow)
				shooter.ShouldFire = false;
			foreach (Boss5Shooter shooter in lowRow)
				shooter.ShouldFire = false;
		}

		/// <summary>
		/// Charges the top row to fire
		/// </summary>
		private void FireTop(int which, int delay)
		{
			// The charge time is set before firing is requested, so the new delay applies to this
			// shot.
			topRow[which].ChargeTime = delay;
			topRow[which].ShouldFire = true;
		}

		/// <summary>
		/// Charges the low row to fire
		/// </summary>
		private void FireLow(int which, int delay)
		{
			lowRow[which].ChargeTime = delay;
			lowRow[which].ShouldFire = true;
		}

		private float CurrentAngle(Row row)
		{
			return rowAngles[(int)row];
		}

		/// <summary>
		/// Starts from the current angle rather than the previous target, so a change requested
		/// mid-interpolation continues smoothly instead of jumping.
		/// </summary>
		private void ChangeAngle(Row row, float newAngle, float ticks)
		{
			int idx = (int)row;

			rowStartAngles[idx] = rowAngles[idx];
			rowTargetAngles[idx] = newAngle;
			rowAngleTicks[idx] = 0;
			rowTargetAngleTicks[idx] = ticks;
		}

		private float CurrentSpeed(Row row)
		{
			return rowSpeeds[(int)row];
		}

		private void ChangeSpeed(Row row, float newSpeed, float ticks)
		{
			int idx = (int)row;

			rowStartSpeeds[idx] = rowSpeeds[idx];
			rowTargetSpeeds[idx] = newSpeed;
			rowSpeedTicks[idx] = 0;
			rowTargetSpeedTicks[idx] = ticks;
		}

		/// <summary>
		/// Runs only while the elapsed ticks are below the target. Before any ChangeAngle call both
		/// counters are zero, so nothing moves, and after a change completes the last angle stays.
		/// For example, ChangeAngle(Top, -0.5, 120) from 0 gives an interpolation fraction of 0.5
		/// at tick 60, and every top shooter gets (0,-1) rotated by the resulting angle.
		/// </summary>
		private void HandleAngleChanges(Row row, Boss5Shooter[] shooters, Vector2 direction, float dt)
		{
			int idx = (int)row;

			if (rowAngleTicks[idx] < rowTargetAngleTicks[idx])
			{
				rowAngleTicks[idx] += dt;

				// Process change
				float lerp = rowAngleTicks[idx] / (float)rowTargetAngleTicks[idx];
				rowAngles[idx] = Interpolation.SmoothBoth(
					rowStartAngles[idx],
					rowTargetAngles[idx],
					lerp);

				Vector2 current = Vector2.Rotate(direction, rowAngles[idx]);
				foreach (Boss5Shooter shooter in shooters)
					shooter.FireDirection = current;
			}
		}
		/// <summary>
		/// Each row rotates from its own resting direction: down for the top row and up for the low
		/// row.
		/// </summary>
		private void HandleAngleChanges(float dt)
		{
			HandleAngleChanges(Row.Top, topRow, new Vector2(0, -1), dt);
			HandleAngleChanges(Row.Bottom, lowRow, new Vector2(0, 1), dt);
		}

		/// <summary>
		/// Works the same way as the angle handler, but pushes the interpolated speed to every
		/// shooter in the row.
		/// </summary>
		private void HandleSpeedChanges(Row row, Boss5Shooter[] shooters, float dt)
		{
			int idx = (int)row;

			if (rowSpeedTicks[idx] < rowTargetSpeedTicks[idx])
			{
				rowSpeedTicks[idx] += dt;

				// Process change
				float lerp = rowSpeedTicks[idx] / (float)rowTargetSpeedTicks[idx];
				rowSpeeds[idx] = Interpolation.SmoothBoth(
					rowStartSpeeds[idx],
					rowTargetSpeeds[idx],
					lerp);

				foreach (Boss5Shooter shooter in shooters)
					shooter.MoveSpeed = rowSpeeds[idx];
			}
		}
		private void HandleSpeedChanges(float dt)
		{
			HandleSpeedChanges(Row.Top, topRow, dt);
			HandleSpeedChanges(Row.Bottom, lowRow, dt);
		}

		#endregion

		#region Dummy States

		[State("Main")]
		private void Nothing(StateInfo info)
		{

		} 
		[State("Bullet")]
		private void BulletNothing(StateInfo info)
		{

		} 
		[State("Row")]
		private void RowNothing(StateInfo info)
		{

		} 

		#endregion

		#region Preparation

		/// <summary>
		/// Holds the boss at a fixed offset from the background while it scrolls in. Phase 0 starts
		/// 180 ticks after the background reports it has arrived.
		/// </summary>
		[State("Main")]
		private void Arriving(StateInfo info)
		{
			Positionable pos = null;

			// Begin - Set up for the stage
			info.OnBegin += () =>
			{
				pos = GetFirstComponent<Positionable>();
				pos.Position = new Vector2(-background.Distance + XCoordinate, 0.0f);
			};

			// Tick - animate in the boss ship
			info.OnTick += (dt) =>
			{
				pos.Position = new Vector2(-background.Distance + XCoordinate, 0.0f);

				// Return to normal position
				if (background.ReachedDestination)
					machine.DelayedChange("Phase0", 180);
			};
		}

		/// <summary>
		/// Shows the phase-1 HUD and moves straight on to the spinner cycle.
		/// </summary>
		[State("Main")]
		private void Phase0(StateInfo info)
		{
			// Begin - Load as currently active HUD
			info.OnBegin += () =>
			{
				LayerManager.Push(myHudPhase1);
				myHudPhase1.IsVisible = true;
				tickHud = myHudPhase1;

				machine.State = "Phase0OpenSpinner";
			};
		} 

		[State("Main")]
		private void Phase0OpenSpinner(StateInfo info)
		{
			// Each of the three phase-0 states carries this check, so enough damage at any point
			// in the open-fire-close cycle jumps to PodEntry.
			info.AddTransition("PodEntry", () => 
				{
					return health.HitPoints <= phase1StartHealth;
				});

			// Begin - Choose a random spinner to give the boss
			info.OnBegin += () =>
			{
				// Choose the spinner on which to go
				whichSpinner = rand.NextInt(2);

				// Enable proper collection detection
				GetComponent<CollisionController>(3 + whichSpinner).Collision.Active = true;

				// Run the open
				spinners[whichSpinner].Open();
			};

			// Tick - see if the boss has settling yet
			info.OnTick += (dt) =>
			{
				// Firing starts P0OpenDelay ticks after the spinner stops moving.
				if (!spinners[whichSpinner].Moving)
				{
					machine.DelayedChange("Phase0FireHoming", P0OpenDelay);
				}
			};
		} 

		[State("Main")]
		private void Phase0FireHoming(StateInfo info)
		{
			info.AddTransition("PodEntry", () => 
				{
					return health.HitPoints <= phase1StartHealth;
				});

			// Begin - Tell boss to fire homing shots and then return
			int count = 0;
			// count lives in the closure and persists between visits to this state, so OnBegin
			// resets it each time.
			info.OnBegin += () =>
			{
				count = 0;
			};

			// Tick - Tell boss to fire
			info.OnTick += (dt) =>
			{
				// On Medium this fires 5 homing shots 60 ticks apart, then waits 60 ticks before
				// closing.
				if (count == P0HomingCount)
				{
					machine.DelayedChange("Phase0CloseSpinner", P0CloseDelay);
				}
				else
				{
					spinners[whichSpinner].FireHoming();
					count++;

					machine.Sleep(P0HomingDelay);
				}
			};
		}

		[State("Main")]
		private void Phase0CloseSpinner(StateInfo info)
		{
			info.AddTransition("PodEntry", () => 
				{
					return health.HitPoints <= phase1StartHealth;
				});

			// Begin - Close the current spinner
			info.OnBegin += () =>
			{
				spinners[whichSpinner].Close();
			};

			// Tick - wait till closed
			info.OnTick += (dt) =>
			{
				// The weak spot stays hittable until the spinner has fully closed. The cycle then
				// restarts after P0Wait.
				if (!spinners[whichSpinner].Moving)
				{
					GetComponent<CollisionController>(3 + whichSpinner).Collision.Active = false;
					machine.DelayedChange("Phase0OpenSpinner", P0Wait);
				}
			};
		}

		#endregion
		#region Player Entry

		/// <summary>
		/// Closes both spinners and disables both weak spots, then moves to PodEntry2 after 60
		/// ticks.
		/// </summary>
		[State("Main")]
		private void PodEntry(StateInfo info)
		{
			// Begin - force spinners closed and cause health regeneration
			info.OnBegin += () =>
			{
				spinners[0].Close();
				spinners[1].Close();

				// Turn off collision
				GetComponent<CollisionController>(3).Collision.Active = false;
				GetComponent<CollisionController>(4).Collision.Active = false;

				// Activate power up
				GetFirstComponent<StandardDamageModel>().DealPoints();

				machine.DelayedChange("PodEntry2", 60);
			};
		}

		[State("Main")]
		private void PodEntry2(StateInfo info)
		{
			// Begin - cause it to bring back on the shooters
			info.OnBegin += () =>
			{
				// All sixteen shooters are activated here for the first time.
				foreach (Boss5Shooter shooter in topRow)
					ActivateEnemy(shooter);

				foreach (Boss5Shooter shooter in lowRow)
					ActivateEnemy(shooter);

				machine.State = "PodEntry3";
			};
		}

		[State("Main")]
		private void PodEntry3(StateInfo info)
		{
			// The door components are looked up on begin and reused on every tick of the swing.
			TransformedRenderableController pod1 = null, pod2 = null;
			CollisionController cpod1 = null, cpod2 = null;
			float tick = 0;

			// Begin - open the doors
			info.OnBegin = () =>
			{
				tick = 0;
				pod1 = GetComponent<TransformedRenderableController>(0);
				cpod1 = GetComponent<CollisionController>(1);
				pod2 = GetComponent<TransformedRenderableController>(1);
				cpod2 = GetComponent<CollisionController>(2);

				Level.Play("Boss05_DoorOpen");
			};

			// Tick - Handle door movement
			info.OnTick = (dt) =>
			{
				tick += dt;
				const int delay = 120;

				// Eases the door angle from 0 to its open value over 120 ticks. Each door's render
				// and collision transforms get the same matrix so that hits match what is drawn.
				float offset = Interpolation.SmoothBoth(0.0f, 1.8849541f, tick / (float)delay);
				pod1.Transform =
					Matrix.CreateRotationY(offset) *
					Matrix.CreateTranslation(
						new Vector3(15.254979f, 7.3684773f, 2.4759278f));
				cpod1.Transform =
					Matrix.CreateRotationY(offset) *
					Matrix.CreateTranslation(
						new Vector3(15.254979f, 7.3684773f, 2.4759278f));

				pod2.Transform =
					Matrix.CreateRotationY(offset) *
					Matrix.CreateTranslation(
						new Vector3(15.254979f, -7.3684773f, 2.4759278f));
				cpod2.Transform =
					Matrix.CreateRotationY(offset) *
					Matrix.CreateTranslation(
						new Vector3(15.254979f, -7.3684773f, 2.4759278f));

				// Wrap up
				if (tick >= delay)
				{
					// Once open, the doors stop colliding. The rows then scroll at -0.5 for the
					// remaining 80 ticks of ShooterEnterTicks.
					cpod1.Collision.Active = false;
					cpod2.Collision.Active = false;

					// Change row speed
					foreach (Boss5Shooter shooter in topRow)
						shooter.MoveSpeed = -0.5f;
					foreach (Boss5Shooter shooter in lowRow)
						shooter.MoveSpeed = -0.5f;

					machine.DelayedChange("PodEntry4", ShooterEnterTicks - 120);
				}
			};
		}

		[State("Main")]
		private void PodEntry4(StateInfo info)
		{
			info.OnBegin += () =>
			{
				// Turns on position correction for every shooter, then waits 65 ticks.
				foreach (Boss5Shooter shooter in topRow)
					shooter.ShouldCorrect = true;
				foreach (Boss5Shooter shooter in lowRow)
					shooter.ShouldCorrect = true;
			};
			info.OnTick += (dt) =>
			{
				machine.DelayedChange("PodEntry5", 65);
			};
		} 

		[State("Main")]
		private void PodEntry5(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				tick = 0;
			};
			info.OnTick = (dt) =>
			{
				tick += dt;
				const int delay = ShooterSpacingTicks * 2;

				// Brakes both rows from -0.5 to a stop over 20 ticks before phase 1 begins.
				float speed = Interpolation.SmoothBoth(-0.5f, 0.0f, tick / (float)delay);

				// Change shooter speed
				foreach (Boss5Shooter shooter in topRow)
					shooter.MoveSpeed = speed;
				foreach (Boss5Shooter shooter in lowRow)
					shooter.MoveSpeed = speed;

				// Wrap up
				if (tick >= delay)
				{
					machine.State = "Phase1";
				}
			};
		}

		#endregion
		#region Phase 1

		[State("Main")]
		private void Phase1(StateInfo info)
		{
			// Runs the beam patterns on the main machine and the spinner volleys on the bullet
			// machine at the same time.
			info.OnBegin = () =>
			{
				machine.State = "Phase1Pairs";
				bulletMachine.State = "Phase1BulletStart";
			};
		}

		#region Alternating Beams

		[State("Main")]
		private void Phase1Pairs(StateInfo info)
		{
			// Each of the three phase-1 main states carries this check, so phase 1 can end in the
			// middle of any pattern.
			info.AddTransition("Phase1End", () => 
				{
					return health.HitPoints <= phase1Health;
				});

			// Begin - Start pair morph
			int pair = 0;
			info.OnBegin += () =>
			{
				pair = 0;
			};

			// Tick - Fire each pair one at a time
			info.OnTick += (dt) =>
			{
				// Check for transition
				if (pair == P1PairsCount)
				{
					sweep = 0;
					StopAllShooters();
					machine.State = "Phase1SweepOn";
				}
				else
				{
					// Check for used beams
					int toRemove = -1;
					// With P1PairCount at 3, the fourth pick first retires the oldest pair. The
					// queue drops to 2 while the unused list still has 3 entries to choose from.
					if (usedPhase1Beams.Count == P1PairCount)
					{
						toRemove = usedPhase1Beams.Dequeue();
						topRow[toRemove].ShouldFire = false;
						lowRow[toRemove].ShouldFire = false;
					}

					// Grab a random unused spot
					int idx = rand.NextInt(unusedPhase1Beams.Count);
					int which = unusedPhase1Beams[idx];
					unusedPhase1Beams.RemoveAt(idx);

					// Add it into the pool
					usedPhase1Beams.Enqueue(which);

					// Fire it
					FireTop(which, P1PairChargeTime);
					FireLow(which, P1PairChargeTime);

					// If some were taken out, throw them back in
					if (toRemove >= 0)
					{
						unusedPhase1Beams.Add(toRemove);
					}

					// Next pair
					pair++;
					machine.Sleep(P1PairsDelay);
				}
			};
		}

		#endregion
		#region Sweep Beams

		[State("Main")]
		private void Phase1SweepOn(StateInfo info)
		{
			info.AddTransition("Phase1End", () => 
				{
					return health.HitPoints <= phase1Health;
				});

			// Begin - Choose a random direction and spot to start sweep
			int i = 0;
			info.OnBegin += () =>
			{
				i = 0;

				reverse = rand.NextBool();
				// The gap start is chosen so the whole gap fits within sweep positions 0 to 10.
				// For example, with spacing 3 the start ranges from 0 to 7.
				skipZone = rand.NextInt(11 - P1SweepSpacing);
			};

			// Tick - Start randomly at a place from top shooters
			info.OnTick += (dt) =>
			{
				// Check for transition
				if (i == 11)
				{
					machine.DelayedChange("Phase1SweepOff", P1SweepDuration);
				}
				else
				{
					// The eleven sweep positions interleave the rows. Even positions map to top
					// column idx / 2 and odd positions to low column idx / 2. Position 5, for
					// example, is low column 2. Reverse mode walks from 10 down to 0.
					int idx = i;
					if (reverse)
						idx = 10 - idx;

					// Skip index?
					if (idx < skipZone || idx >= skipZone + P1SweepSpacing)
					{
						bool isTop = ((idx & 1) == 0);
						idx = idx >> 1;

						if (isTop)
							FireTop(idx, P1SweepChargeTime);
						else
							FireLow(idx, P1SweepChargeTime);
					}

					// Next pair
					i++;
					// One position lights every P1SweepDelay ticks. After all eleven, the beams
					// hold for P1SweepDuration ticks.
					machine.Sleep(P1SweepDelay);
				}
			};
		}

		[State("Main")]
		private void Phase1SweepOff(StateInfo info)
		{
			info.AddTransition("Phase1End", () => 
				{
					return health.HitPoints <= phase1Health;
				});

			// Begin - Set idx to beginning
			int i = 0;
			info.OnBegin += () =>
			{
				i = 0;
			};

			// Tick - Choose one random
			info.OnTick += (dt) =>
			{
				// Check for transition
				if (i == 11)
				{
					// After P1SweepCount sweeps the pair pattern resumes. The used-beam queue
					// still holds its earlier entries, so the first new pick retires the oldest of
					// them.
					sweep++;
					if (sweep == P1SweepCount)
						machine.State = "Phase1Pairs";
					else
						machine.State = "Phase1SweepOn";
				}
				else
				{
					int idx = i;
					if (reverse)
						idx = 10 - idx;

					// Uses the same position-to-shooter mapping and direction as the sweep that
					// lit them. Clearing positions in the gap again has no effect.
					bool isTop = ((idx & 1) == 0);
					idx = idx >> 1;

					if (isTop)
						topRow[idx].ShouldFire = false;
					else
						lowRow[idx].ShouldFire = false;

					// Next pair
					i++;
					machine.Sleep(P1SweepDelay);
				}
			};
		}

		#endregion
		#region Power Controls

		[State("Bullet")]
		private void Phase1BulletStart(StateInfo info)
		{
			info.OnBegin += () =>
			{
				// The spinners stay shut for P1OffTicks between volleys.
				bulletMachine.DelayedChange("Phase1BulletOpen", P1OffTicks);
			};
		}

		[State("Bullet")]
		private void Phase1BulletOpen(StateInfo info)
		{
			// Begin - Choose a random spinner to give the boss
			info.OnBegin += () =>
			{
				// Choose the spinner on which to go
				whichSpinner = rand.NextInt(2);

				// Enable proper collection detection
				GetComponent<CollisionController>(3 + whichSpinner).Collision.Active = true;

				// Run the open
				spinners[whichSpinner].Open();
			};

			// Tick - see if the boss has setllted yet
			info.OnTick += (dt) =>
			{
				if (!spinners[whichSpinner].Moving)
				{
					bulletMachine.DelayedChange("Phase1BulletFireWaves", P1FirstFireDelay);
				}
			};
		}

		[State("Bullet")]
		private void Phase1BulletFireWaves(StateInfo info)
		{
			// Begin - Reset the shot count
			int count = 0;
			info.OnBegin += () =>
			{
				count = 0;
			};

			// Tick - Tell boss to fire
			info.OnTick += (dt) =>
			{
				// The first wave fires on the first tick, and the second comes P1WaitBetween ticks
				// later. The count of two is fixed and does not depend on difficulty.
				spinners[whichSpinner].FireWave();
				count++;

				// Wrap up
				if (count == 2)
				{
					bulletMachine.DelayedChange("Phase1BulletClose", P1SecondFireDelay);
				}
				else
				{
					bulletMachine.Sleep(P1WaitBetween);
				}
			};
		}

		[State("Bullet")]
		private void Phase1BulletClose(StateInfo info)
		{
			// Begin - Close down the current spinner
			info.OnBegin += () =>
			{
				spinners[whichSpinner].Close();
			};

			// Tick - wait till it's closed
			info.OnTick += (dt) =>
			{
				// The weak spot is disabled only after the spinner has closed, and then the off
				// period starts again.
				if (!spinners[whichSpinner].Moving)
				{
					GetComponent<CollisionController>(3 + whichSpinner).Collision.Active = false;
					bulletMachine.State = "Phase1BulletStart";
				}
			};
		}

		#endregion
		#region End

		[State("Main")]
		private void Phase1End(StateInfo info)
		{
			// Begin - Process
			info.OnBegin += () =>
			{
				// Switches the bullet machine to explosion effects while the main machine powers
				// the boss down.
				GetFirstComponent<StandardDamageModel>().DealPoints();
				bulletMachine.State = "ShutdownExplode";
				machine.State = "Shutdown";
			};
		}

		[State("Bullet")]
		private void ShutdownExplode(StateInfo info)
		{
			float tick = 0;
			// A local array separate from the rumbles field. It is filled on begin and drained in
			// OnEnd.
			IRumbleItem[] rumbles = new IRumbleItem[2];

			// Begin - Start playing loop for the explosion
			info.OnBegin += () =>
			{
				explodeLoop = Level.PlayAsCue("ExplosionLoop");
				for (int i = 0; i < 2; ++i)
					rumbles[i] = ProcyonContext.Rumble.AddIndefinite(i, 0.3f, 0.3f);
			};

			// Tick - Create sporadic explosions
			info.OnTick += (dt) =>
			{
				// Spawns one explosion each time the integer part of tick crosses a multiple of 5.
				// For example, going from 4.8 to 5.3 changes 4 to 5 and triggers a blast. Blasts
				// are kept near the boss, with x between 12 and 17.
				int oldTick = (int)tick;
				tick += dt;
				int newTick = (int)tick;

				if (oldTick != newTick && newTick % 5 == 0)
				{
					Level.MakeExplosion(
						new Vector3(
							rand.NextFloat(12.0f, 17.0f),
							rand.NextFloat(10.5f, -10.5f),
							0.0f),
						2.0f, 3.0f, false,
						rand.NextBool(0.4f) ? 3 * 4 : 0);
				}
			};

			// End - Big explosion
			info.OnEnd += () =>
			{
				// Runs when Shutdown3 sets the bullet machine to BulletNothing. It swaps the loop
				// and steady rumble for one big blast and a decaying 90-tick rumble.
				Level.StopCue(explodeLoop);
				Level.Play("BossExplosion");

				// Rumble
				for (int i = 0; i < 2; ++i)
				{
					ProcyonContext.Rumble.RemoveIndefinite(rumbles[i]);
					ProcyonContext.Rumble.AddRumbleExp(i, 0.8f, 1.0f, 90);
				}
			};
		}

		[State("Main")]
		private void Shutdown(StateInfo info)
		{
			float tick = 0;

			// Begin - Turn everything off
			info.OnBegin += () =>
			{
				// Turns off all boss activity, slows the background and stops the music, then
				// ramps the camera jitter up over 45 ticks.
				myHudPhase1.Visible = false;
				StopAllShooters();
				Level.RemoveAllBullets();
				spinners[0].Close();
				spinners[1].Close();

				GetComponent<CollisionController>(3).Collision.Active = false;
				GetComponent<CollisionController>(4).Collision.Active = false;

				background.SlowDown();
				ProcyonContext.Music.Stop();
				Level.Play("Boss05_PowerDown");

				tick = 0;
			};

			// Tick - Shake the boss and wait till it's done
			info.OnTick += (dt) =>
			{
				tick += dt;
				Level.CameraJitterScale = Interpolation.SmoothBoth(0.0f, CameraJitterMid, tick / 45.0f);

				// Wrap up
				if (tick >= 45.0f)
				{
					machine.State = "Shutdown2";
				}
			};
		}

		[State("Main")]
		private void Shutdown2(StateInfo info)
		{
			GetFirstComponent<StandardDamageModel>().SetDesiredHitPoints(phase1Health);

			float tick = 0;

			// Begin - Play beasting music and make this thing come back
			info.OnBegin += () =>
			{
				tick = 0;
				// The phase-2 track is prepared here so that Restart can start it without waiting.
				ProcyonContext.Music.Prepare("FinalBoss2");
			};

			// Tick - Light the boss thrusters
			info.OnTick += (dt) =>
			{
				tick += dt;
				const int delay = 120;

				// Dims the first component of the renderable's vector from 1.0 to 0.3 over 120
				// ticks, then holds for 120 more.
				float bright = Interpolation.SmoothBoth(1.0f, 0.30f, tick / (float)delay);
				GetFirstComponent<RenderableController>().Renderable.Vector2 = new Vector4(bright, 1, 1, 1);

				// Wrap up
				if (tick >= delay)
				{
					machine.DelayedChange("Shutdown3", 120);
				}
			};
		}

		[State("Main")]
		private void Shutdown3(StateInfo info)
		{
			float tick = 0;

			// Begin - Stop bullets
			info.OnBegin += () =>
			{
				// Leaving ShutdownExplode triggers its OnEnd blast.
				bulletMachine.State = "BulletNothing";
				tick = 0;
			};

			// Tick - Make the boss come back
			info.OnTick += (dt) =>
			{
				tick += dt;
				Level.CameraJitterScale = Interpolation.SmoothBoth(0.5f, 0.0f, tick / 45.0f);

				// Wrap up
				if (tick >= 45.0f)
				{
					machine.DelayedChange("Restart", 180);
				}
			};
		}

		[State("Main")]
		private void Restart(StateInfo info)
		{
			int brightenTicks = 10;
			int ChangeTicks = ShooterExtraTicks;
			float tick = 0;
			bool musicPlayed = false;

			// Begin - Make the boss constant again
			info.OnBegin += () =>
			{
				background.SpeedUp();
				Level.Play("Boss05_PowerUp");

				tick = 0;
				musicPlayed = false;
			};

			// Tick - tell boss to light back up
			info.OnTick += (dt) =>
			{
				tick += dt;

				// Brightens back to 1.0 in 10 ticks. Music starts at tick 16, and phase 2 begins
				// at 100.
				float bright = Interpolation.SmoothBoth(0.30f, 1.0f, tick / (float)brightenTicks);
				GetFirstComponent<RenderableController>().Renderable.Vector2 = new Vector4(bright, 1, 1, 1);

				if (!musicPlayed && tick >= ChangeTicks / 6)
				{
					musicPlayed = true;
					ProcyonContext.Music.Play("FinalBoss2");
				}

				if (tick >= ChangeTicks)
				{
					machine.State = "Phase2";
				}
			};
		}

		#endregion

		#endregion
		#region Phase 2

		[State("Main")]
		private void Phase2(StateInfo info)
		{
			info.OnBegin += () =>
			{
				LayerManager.Push(myHudPhase2);
				myHudPhase2.IsVisible = true;
				tickHud = myHudPhase2;

				rowMachine.State = "P2RowMovement";
				bulletMachine.State = "P2BulletStart";

				// The toggle lights shooters 1, 3, 5 and 7 of the top row. After eight toggles it
				// is false again, so the low row gets the same odd columns.
				bool fire = false;
				foreach (Boss5Shooter shooter in topRow)
				{
					shooter.ChargeTime = P2ChargeTime;
					if (fire)
						shooter.ShouldFire = true;
					fire = !fire;
				}

				// In alternating mode the low row stays dark here, and P2AltOn lights it later.
				if (!P2Alternate)
				{
					foreach (Boss5Shooter shooter in lowRow)
					{
						shooter.ChargeTime = P2ChargeTime;
						if (fire)
							shooter.ShouldFire = true;
						fire = !fire;
					}
				}

				// Make the two rows speed up and position the angles just right
				ChangeAngle(Row.Top, -0.5f, 120);
				ChangeAngle(Row.Bottom, 0.5f, 120);
				ChangeSpeed(Row.Top, P2TopRowSpeed, 120);
				ChangeSpeed(Row.Bottom, P2LowRowSpeed, 120);

				machine.DelayedChange(
					P2Alternate ? "P2AltStart" : "P2Main",
					P2InitialChargeTime);
			};
		} 

		[State("Row")]
		private void P2RowMovement(StateInfo info)
		{
			float tick = 0;

			// Begin - Setup rand and switch
			info.OnBegin += () =>
			{
				// Countdown until the first random change.
				tick = P2TransitionDelay;
			};

			// Tick - Randomize boss
			info.OnTick += (dt) =>
			{
				if (P2RandMax != 0)
				{
					// Each pick adds the change's duration plus another P2TransitionDelay, so the
					// next pick comes after the change finishes and a pause. With default values,
					// case 0 reverses the top row from -0.042 to +0.042 over 110 ticks, and the
					// next pick follows 110 + 60 ticks later. Cases 3 and 4 toggle a row between a
					// steep and a shallow tilt.
					tick -= dt;
					if (tick <= 0.0f)
					{
						switch (rand.NextInt(P2RandMax))
						{
							case 0:
								ChangeSpeed(Row.Top, -CurrentSpeed(Row.Top), P2SpeedChangeTicks);
								tick += P2SpeedChangeTicks;
								break;
							case 1:
								ChangeSpeed(Row.Bottom, -CurrentSpeed(Row.Bottom), P2SpeedChangeTicks);
								tick += P2SpeedChangeTicks;
								break;
							case 2:
								ChangeSpeed(Row.Top, -CurrentSpeed(Row.Top), P2SpeedChangeTicks * 2);
								ChangeSpeed(Row.Bottom, -CurrentSpeed(Row.Bottom), P2SpeedChangeTicks * 2);
								tick += P2SpeedChangeTicks * 2;
								break;
							case 3:
								ChangeAngle(Row.Top, (CurrentAngle(Row.Top) < -0.25f) ? -0.10f : -0.50f, P2AngleChangeTicks);
								tick += P2AngleChangeTicks;
								break;
							case 4:
								ChangeAngle(Row.Bottom, (CurrentAngle(Row.Bottom) > 0.25f) ? 0.10f : 0.50f, P2AngleChangeTicks);
								tick += P2AngleChangeTicks;
								break;
						}
						tick += P2TransitionDelay;
					}
				}

				// Handle speed and angle changes
				HandleSpeedChanges(dt);
				HandleAngleChanges(dt);
			};
		}

		#region Main Flip

		[State("Main")]
		private void P2Main(StateInfo info)
		{
			// Phase 2 ends when hit points reach zero. The shooters keep the firing pattern set up
			// in Phase2.
			info.AddTransition("P2End", () =>
			{
				return health.HitPoints <= 0;
			});

			info.OnBegin += () =>
			{
				foreach (Boss5Shooter shooter in lowRow)
					shooter.ChargeTime = P2ChargeTime;
				foreach (Boss5Shooter shooter in topRow)
					shooter.ChargeTime = P2ChargeTime;
			};
		} 

		#endregion
		#region Alternating Flip

		[State("Main")]
		private void P2AltStart(StateInfo info)
		{
			info.AddTransition("P2End", () =>
			{
				return health.HitPoints <= 0;
			});

			info.OnBegin += () =>
			{
				// On Easy this waits 300 - 70 = 230 ticks, so one on-and-off cycle lasts
				// ShooterTotalTicks.
				machine.DelayedChange("P2AltOn", ShooterTotalTicks - P2ChargeTime);
			};
		}

		[State("Main")]
		private void P2AltOn(StateInfo info)
		{
			info.AddTransition("P2End", () =>
			{
				return health.HitPoints <= 0;
			});

			info.OnBegin += () =>
			{
				// Change up the shooter row
				Boss5Shooter[] shooters = altLow ? lowRow : topRow;
				bool fire = false;
				foreach (Boss5Shooter shooter in shooters)
				{
					shooter.ChargeTime = P2ChargeTime;
					if (fire)
						shooter.ShouldFire = true;
					fire = !fire;
				}

				// Wait for first furnace
				machine.DelayedChange("P2AltOff", P2ChargeTime);
			};
		}

		[State("Main")]
		private void P2AltOff(StateInfo info)
		{
			info.AddTransition("P2End", () =>
			{
				return health.HitPoints <= 0;
			});

			info.OnBegin += () =>
			{
				// Stop the previous furnace
				Boss5Shooter[] shooters = altLow ? topRow : lowRow;
				foreach (Boss5Shooter shooter in shooters)
					shooter.ShouldFire = false;

				// Change rows
				altLow = !altLow;

				// Wait for next row
				machine.State = "P2AltStart";
			};
		}

		#endregion
		#region Bullet

		[State("Bullet")]
		private void P2BulletStart(StateInfo info)
		{
			info.OnBegin += () =>
			{
				// The first opening comes 90 + 180 = 270 ticks after phase 2 starts. Later cycles
				// wait only the 180 in P2BulletClosed.
				bulletMachine.DelayedChange("P2BulletClosed", P2ClosedTime / 2);
			};
		}

		[State("Bullet")]
		private void P2BulletClosed(StateInfo info)
		{
			info.OnBegin += () =>
			{
				bulletMachine.DelayedChange("P2BulletOpen", P2ClosedTime);
			};
		}

		[State("Bullet")]
		private void P2BulletOpen(StateInfo info)
		{
			// Begin - Choose a random spinner to give the boss
			info.OnBegin += () =>
			{
				// Choose the spinner on which to go
				whichSpinner = rand.NextInt(2);

				// Enable proper collection detection
				GetComponent<CollisionController>(3 + whichSpinner).Collision.Active = true;

				// Run the open
				spinners[whichSpinner].Open();
			};

			// Tick - see if the boss has setllted yet
			info.OnTick += (dt) =>
			{
				if (!spinners[whichSpinner].Moving)
				{
					bulletMachine.DelayedChange("P2BulletFire", P2PreShootingDelay);
				}
			};
		}

		[State("Bullet")]
		private void P2BulletFire(StateInfo info)
		{
			// Begin - Reset the shot count
			int shots = 0;
			info.OnBegin += () =>
			{
				shots = 0;
			};

			// Tick - Tell boss to fire
			info.OnTick += (dt) =>
			{
				// The counter is incremented before firing, so P2ShotCount shots go out
				// P2ShotDelay ticks apart. Easy and Medium switch homing shots off in favor of
				// waves.
				shots++;

				if (P2HomingShots)
					spinners[whichSpinner].FireHoming();
				else
					spinners[whichSpinner].FireWave();

				// Wrap up
				if (shots == P2ShotCount)
				{
					bulletMachine.DelayedChange("P2BulletClose", P2PostShootingDelay);
				}
				else
				{
					bulletMachine.Sleep(P2ShotDelay);
				}
			};
		}

		[State("Bullet")]
		private void P2BulletClose(StateInfo info)
		{
			// Begin - Close down the current spinner
			info.OnBegin += () =>
			{
				spinners[whichSpinner].Close();
			};

			// Tick - wait till it's closed
			info.OnTick += (dt) =>
			{
				// Once the spinner has closed, its weak spot is disabled and the bullet machine
				// returns to the closed wait.
				if (!spinners[whichSpinner].Moving)
				{
					GetComponent<CollisionController>(3 + whichSpinner).Collision.Active = false;
					bulletMachine.State = "P2BulletClosed";
				}
			};
		}

		#endregion
		#region End

		[State("Main")]
		private void P2End(StateInfo info)
		{
			// Begin - Tell it to stop
			info.OnBegin += () =>
			{
				// Kill the machines
				rowMachine.State = "RowNothing";
				bulletMachine.State = "BulletNothing";

				// Remove bullets
				Level.RemoveAllBullets();

				// Shut off
				spinners[0].Close();
				spinners[1].Close();

				// Disable collision
				GetComponent<CollisionController>(3).Collision.Active = false;
				GetComponent<CollisionController>(4).Collision.Active = false;

				// Stop shooters
				foreach (Boss5Shooter shooter in topRow)
				{
					shooter.ShouldFire = false;
					shooter.MoveSpeed = 0.0f;
				}
				foreach (Boss5Shooter shooter in lowRow)
				{
					shooter.ShouldFire = false;
					shooter.MoveSpeed = 0.0f;
				}

				// Kill
				machine.State = "Death";
			};
		}

		[State("Main")]
		private void Death(StateInfo info)
		{
			// Begin - notify death and hide HUD
			info.OnBegin += () =>
			{
				// Starts the explosion effects and jitter ramp on the helper machines. The
				// indefinite rumbles go into the field so later death states can change and remove
				// them.
				background.BeginDeath();
				bulletMachine.State = "DeathExplosions";
				machine.State = "DeathStartJitter";
				myHudPhase2.IsVisible = false;
				explodeLoop = Level.PlayAsCue("ExplosionLoop");
				ProcyonContext.Music.Stop();
				for (int i = 0; i < 2; ++i)
					rumbles[i] = ProcyonContext.Rumble.AddIndefinite(i, 0.3f, 0.3f);
			};
		} 

		[State("Bullet")]
		private void DeathExplosions(StateInfo info)
		{
			float tick = 0;
			info.OnTick += (dt) =>
			{
				int oldTick = (int)tick;
				tick += dt;
				int newTick = (int)tick;

				// Explodes each time the tick crosses a multiple of 3. X ranges from -17 up to
				// explosionMaxX, which the escape states lower.
				if (oldTick != newTick && newTick % 3 == 0)
				{
					Level.MakeExplosion(
						new Vector3(
							rand.NextFloat(-17.0f, explosionMaxX),
							rand.NextFloat(10.5f, -10.5f),
							0.0f),
						2.0f, 3.0f, false,
						rand.NextBool(0.3f) ? 3 * 4 : 0);
				}
			};
		}

		[State("Main")]
		private void DeathStartJitter(StateInfo info)
		{
			float tick = 0;
			info.OnTick += (dt) =>
			{
				tick += dt;
				const int delay = 45;

				// Ramps the jitter from 0 to 0.35 over 45 ticks.
				Level.CameraJitterScale = Interpolation.SmoothBoth(0.0f, CameraJitterEnd, tick / delay);

				// Wrap up
				if (tick >= delay)
				{
					machine.State = "DeathWaitRespawn";
				}
			};
		}

		[State("Main")]
		private void DeathWaitRespawn(StateInfo info)
		{
			// Begin - Stop players
			info.OnBegin += () =>
			{
				// Start positions for the scripted move. Player 2's stays at its default value
				// when there is only one player.
				p1Orig = Level.Players[0].Position;
				p2Orig = default(Vector3);
				Level.Players[0].AllowInput = false;
				if (Level.Players.Length > 1)
				{
					Level.Players[1].AllowInput = false;
					p2Orig = Level.Players[1].Position;
				}
			};

			// Tick - see if both players have respawned and we can continue
			info.OnTick += (dt) =>
			{
				// Waits until every player has finished respawning.
				if (!Level.Players[0].IsRespawning)
				{
					if (Level.Players.Length == 1 ||
						!Level.Players[1].IsRespawning)
					{
						machine.State = "DeathAutoMove";
					}
				}
			};
		} 

		[State("Main")]
		private void DeathAutoMove(StateInfo info)
		{
			float tick = 0;
			info.OnTick += (dt) =>
			{
				tick += dt;
				// Eases player 1 to (1, 3) and player 2 to (1, -3) over 60 ticks, then pauses 60
				// ticks before the flare.
				float lerp = Interpolation.SmoothBoth(tick / 60);

				// Move players
				Level.Players[0].Position = Vector3.Lerp(p1Orig,
					new Vector3(1.0f, 3.0f, 0.0f),
					lerp);
				if (Level.Players.Length > 1)
				{
					Level.Players[1].Position = Vector3.Lerp(p2Orig,
						new Vector3(1.0f, -3.0f, 0.0f),
						lerp);
				}

				// Wrap up
				if (tick >= 60)
				{
					machine.DelayedChange("DeathFlare1", 60);
				}
			};
		} 

		[State("Main")]
		private void DeathFlare1(StateInfo info)
		{
			float tick = 0;
			info.OnBegin += () =>
			{
				// Prepares the ending track ahead of time. DeathBeginEscape waits for it to be
				// ready.
				ProcyonContext.Music.Prepare("Ending");

				Level.Play("Boss05_FiresplosionHuge");
				renderer.FlareCenter = new Vector2(0.8f, 0.0f);
				renderer.FlareSize = new Vector2(ShooterEnterSpeed, 0.9f);
			};
			info.OnTick += (dt) =>
			{
				tick += dt;
				float lerp = Interpolation.SmoothBoth(tick / 120);

				// Fades the flare in from black to (3, 2, 1) over 120 ticks.
				renderer.FlareColor = Vector3.Lerp(
					Vector3.Zero,
					new Vector3(3.0f, 2.0f, 1.0f),
					lerp);

				// Wrap up
				if (tick >= 120)
					machine.State = "DeathFlare2";
			};
		}
		
		[State("Main")]
		private void DeathFlare2(StateInfo info)
		{
			float tick = 0;
			info.OnBegin += () =>
			{
				renderer.FlareCenter = new Vector2(0.8f, 0.0f);
				renderer.FlareSize = new Vector2(ShooterEnterSpeed, 0.9f);

				for (int i = 0; i < 2; ++i)
				{
					ProcyonContext.Rumble.AddRumbleExp(i, 1.0f, 1.0f, 120);
				}				
			};
			info.OnTick += (dt) =>
			{
				tick += dt;
				float lerp = Interpolation.SmoothBoth(tick / 120);

				// Grows the flare and brightens both the flare and the outer color to (8, 7, 6)
				// over 120 ticks, alongside a strong 120-tick rumble.
				renderer.FlareSize = Vector2.Lerp(
					new Vector2(ShooterEnterSpeed, 0.9f),
					new Vector2(0.7f, 1.2f),
					lerp);

				renderer.FlareColor = Vector3.Lerp(
					new Vector3(3.0f, 2.0f, 1.0f),
					new Vector3(8.0f, 7.0f, 6.0f),
					lerp);

				renderer.OuterColor = Vector3.Lerp(
					Vector3.Zero,
					new Vector3(8.0f, 7.0f, 6.0f),
					lerp);

				// Wrap up
				if (tick >= 120)
				{
					// In practice mode the level is flagged to end here, but the main state still
					// advances.
					if (Level.LivesMode == LivesMode.Practice)
					{
						EndLevel = true;
						Killed = true;
						Active = false;
					}
					machine.State = "DeathBeginEscape";
				}
			};
		} 

		[State("Main")]
		private void DeathBeginEscape(StateInfo info)
		{
			float tick = 0;
			info.OnBegin += () =>
			{
				bassLoop = Level.PlayAsCue("Boss05_FiresplosionLoop");
				GetFirstComponent<RenderableController>().Renderable.Visible = false;
				for (int i = 0; i < 2; ++i)
				{
					if (rumbles[i] != null)
					{
						rumbles[i].ChangeValue(0.5f, 0.5f);
					}
				}

				// Turn off all shooters
				foreach (Boss5Spinner spinner in spinners)
					spinner.Active = false;
				foreach (Boss5Shooter shooter in topRow)
					shooter.Active = false;
				foreach (Boss5Shooter shooter in lowRow)
					shooter.Active = false;

				// Turn off collision
				int index = 0;
				CollisionController collision = null;
				// Walks collision indices upward until none is returned, so every collision
				// controller is disabled, including the hull.
				while ((collision = GetComponent<CollisionController>(index)) != null)
				{
					collision.Collision.Active = false;
					index++;
				}

				// Hide doors
				index = 0;
				TransformedRenderableController transformed = null;
				while ((transformed = GetComponent<TransformedRenderableController>(index)) != null)
				{
					transformed.Renderable.Visible = false;
					index++;
				}

				// Hide HUD
				MainHud hud = LayerManager.GetEntry<MainHud>(0);
				hud.HideAll();
				hud = LayerManager.GetEntry<MainHud>(1);
				if (hud != null)
					hud.HideAll();

				// Move the explosions back
				explosionMaxX = -16.0f;
				
				// Start scrolling away
				background.BeginEscape();
			};
			info.OnTick += (dt) =>
			{
				tick += dt;

				// Wait for music to play
				if (ProcyonContext.Music.IsPrepared && tick >= 10.0f)
				{
					machine.State = "DeathShrinkFlare";
				}
			};
		}

		[State("Main")]
		private void DeathShrinkFlare(StateInfo info)
		{
			float tick = 0;
			info.OnBegin += () =>
			{
				ProcyonContext.Music.Play("Ending");
				renderer.FlareCenter = new Vector2(-1.1f, 0.0f);
			};
			info.OnTick += (dt) =>
			{
				tick += dt;
				int delay = 90;
				// The outer color fades at twice the rate and reaches zero by tick 45. The flare
				// color eases back to (3, 2, 1) over the full 90 ticks.
				float lerp = Interpolation.SmoothEnd(tick / (float)delay);

				renderer.FlareSize = Vector2.Lerp(
					new Vector2(0.3f, 2.1f),
					new Vector2(0.3f, 2.1f),
					lerp);
				renderer.OuterColor = Vector3.Lerp(
					new Vector3(8.0f, 7.0f, 6.0f),
					Vector3.Zero,
					Interpolation.SmoothBoth(tick * 2 / (float)delay));
				renderer.FlareColor = Vector3.Lerp(
					new Vector3(8.0f, 7.0f, 6.0f),
					new Vector3(3.0f, 2.0f, 1.0f),
					lerp);

				// Wrap up
				if (tick >= delay)
				{
					machine.State = "DeathEscapeFlare";
				}
			};
		}

		[State("Main")]
		private void DeathEscapeFlare(StateInfo info)
		{
			float tick = 0;
			info.OnBegin += () =>
			{
				renderer.FlareCenter = new Vector2(-1.1f, 0.0f);
			};
			info.OnTick += (dt) =>
			{
				tick += dt;
				int delay = 60 * 7;
				// Over 420 ticks the flare grows and explosionMaxX moves from -16 to -3, widening
				// the explosion band to x between -17 and -3.
				float lerp = Interpolation.SmoothBoth(tick / (float)delay);

				renderer.FlareCenter = new Vector2(-1.1f, 0);
				renderer.FlareSize = Vector2.Lerp(
					new Vector2(0.3f, 2.1f),
					new Vector2(0.9f, 3.0f),
					lerp);
				renderer.FlareColor =
					new Vector3(3.0f, 2.0f, 1.0f);
				
				// Move the explosions back
				explosionMaxX = MathHelper.Lerp(
					-16.0f,
					-3.0f,
					lerp);
				
				// Wrap up
				if (tick >= delay)
				{
					machine.State = "DeathFlyout";
				}
			};
		}

		[State("Main")]
		private void DeathFlyout(StateInfo info)
		{
			float tick = 0;
			float origX = 0;

			info.OnBegin += () =>
			{
				// Player 1's starting X is used as the starting point for both players.
				origX = Level.Players[0].Position.X;
			};

			info.OnTick += (dt) =>
			{
				tick += dt;
				int delay = 60;
				float lerp = Interpolation.SmoothBoth(tick / (float)delay);

				renderer.FlareColor = Vector3.Lerp(
					new Vector3(3.0f, 2.0f, 1.0f),
					new Vector3(8.0f, 7.0f, 6.0f),
					lerp);
				// The lerp starts below zero and Max clamps it, so the outer color stays black at
				// first. The red channel, -3 + 11 * lerp, turns positive at lerp 3/11, about 0.27;
				// green does so at 0.3 and blue at 1/3.
				renderer.OuterColor = Vector3.Max(
					Vector3.Zero,
					Vector3.Lerp(
						new Vector3(-3.0f, -3.0f, -3.0f),
						new Vector3(8.0f, 7.0f, 6.0f),
						lerp));

				// Move player
				Level.Players[0].Position = new Vector3(
					MathHelper.Lerp(origX, 26.0f, lerp),
					Level.Players[0].Position.Y, Level.Players[0].Position.Z);
				Level.Players[0].TestExtents = false;

				// Move player
				if (Level.Players.Length > 1)
				{
					Level.Players[1].Position = new Vector3(
						MathHelper.Lerp(origX, 30.0f, lerp),
						Level.Players[1].Position.Y, Level.Players[1].Position.Z);
					Level.Players[1].TestExtents = false;
				}

				// Wrap up
				if (tick >= delay)
				{
					background.Notify();
					foreach (Game.Entities.Player player in Level.Players)
						player.Hidden = true;
					// After the flyout, the players are hidden, the camera is overridden and the
					// loops stop. The indefinite rumbles give way to 30-tick decays, and the
					// ending follows after 10 ticks.
					Level.CameraOverridden = true;

					// Turn off bullets
					bulletMachine.State = "BulletNothing";
					Level.StopCue(bassLoop);
					Level.StopCue(explodeLoop);
					for (int i = 0; i < 2; ++i)
					{
						ProcyonContext.Rumble.RemoveIndefinite(rumbles[i]);
						ProcyonContext.Rumble.AddRumbleExp(i, 0.5f, 0.5f, 3 * 10);
					}
					machine.DelayedChange("Ending", 10);
				}
			};
		}

		#endregion

		[State("Main")]
		private void Ending(StateInfo info)
		{
			// Begin - start the script
			info.OnBegin += () =>
			{
				// Tells the ending script whether a second player is present, then ticks it until
				// it reports completion and the level is flagged to end.
				ending.Start(Level.Players.Length > 1);
			};

			// Tick
			info.OnTick += (dt) =>
			{
				ending.Tick(dt);
				if (ending.Complete)
				{
					EndLevel = true;
					Killed = true;
					Active = false;
				}
			};
		} 

		#endregion

		#endregion
	}
}
