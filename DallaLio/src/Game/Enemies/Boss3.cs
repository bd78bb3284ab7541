/*
 * Runs a boss fight built from a center enemy and six ring pieces, driven by two string-named
 * state machines that are ticked together every frame. "Overall" runs the sequence: a spawn delay,
 * pieces sliding in, attack phases 1 to 3, then a staged death. "Ring" spins the pieces and eases
 * their speed toward targetRotationSpeed. The constructor tunes attack timing by difficulty. Each
 * tick, the center's health feeds the HUD, and falling below 60% unlocks Phase3. Ring beams run
 * between six ring positions that are tracked in beamEndpoints and unusedEndpoints, and the four
 * beam components are reused in rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Game.Components;
using DallaLio.Game.Entities;
using DallaLio.Utility;
using DallaLio.UI;
using DallaLio.Layers;
using DallaLio.Math;

namespace DallaLio.Game.Enemies
{
	[Entity( EntityType.Enemy )]
	public class Boss3 : CompoundComponentEnemy
	{
		/// <summary>
		/// Multiplies the positions and sizes of the death explosions, so they scale with the boss.
		/// </summary>
		public const float Scale = 1.3f;

		public override bool IsSmallEnemy { get { return false; } }       

		public override bool Scored { get { return false; } }

        private int maxHealth = 20000;
        private int myHealth;

        /// <summary>
        /// Index i sits at i sixths of a full turn plus ringAngle (see RotatePieces). The same
        /// indices 0 to 5 are used as beam endpoints.
        /// </summary>
        private Boss3Piece[] pieces = new Boss3Piece[ 6 ];
        private Boss3Background background;

        /// <summary>
        /// Both machines are ticked in the OnTick handler, Overall first; the state names used with
        /// them match the methods marked with the State attribute below.
        /// </summary>
        private StateMachine overallMachine;
        private StateMachine ringMachine;

        private BossHud myHud;
        private SmallRandom rand = SmallRandom.Unique();

        /// <summary>
        /// Grows by rotationSpeed * dt in RotatePieces and also sets the boss's Forward vector, so
        /// facing follows the ring.
        /// </summary>
        private float ringAngle;
        private DifficultyLevel difficulty;

        //Phase1/3 variables: These depend on Difficulty and are set in the ctor.
        private int MaxBeams = 3; //3
        /// <summary>
        /// Any difficulty the constructor's switch doesn't name keeps these defaults.
        /// </summary>
        private float BaseRotationSpeed = 0.013f; //0.013f
        private float Phase3RotationSpeed = 0.002f; //0.002
        /// <summary>
        /// Charge time for Phase1 and Phase2 beams; no difficulty changes it.
        /// </summary>
        private int beamChargeDuration = 45;
        private int BeamDelay = 90; //90 ticks between ring beams
        private int MultiBeamDelay = 120; //120 ticks between ring beam volleys
        private int Phase3ChargeTime = 10;
        private int Phase3ChargeDelay = 10; //10 ticks between each volley
        private int Phase3LongDelay = 20; //* time between Volleys and the Beam stream
        private int Phase3FullTime = 20; //20 ticks for beam stream
        /// <summary>
        /// Set by ChangeRingSpeed; RingSpeedChange eases rotationSpeed toward it.
        /// </summary>
        private float targetRotationSpeed;
        /// <summary>
        /// Current spin rate, read by RotatePieces and, scaled down, by each phase to turn the
        /// center the other way.
        /// </summary>
        private float rotationSpeed;

        private Boss3Center center;

        private IRenderer renderer;

        /// <summary>
        /// Latches once center health drops below 60%; only after that can ChangePhase reach
        /// Phase3.
        /// </summary>
        private bool finalCraze = false;
        /// <summary>
        /// Cycles 0 to 3 in ChangePhase; odd values pick Phase2, even values Phase1, and 3 picks
        /// Phase3 once finalCraze is set.
        /// </summary>
        private int curPhase = 0;

        private ICue explosionLoop;
        private ICue bigExplosionLoop;

        /// <summary>
        /// One indefinite rumble per index 0 and 1, kept so the death states can remove them later.
        /// </summary>
        private IRumbleItem[] rumbles = new IRumbleItem[ 2 ];

        // Phase2/3 states
        List<int> beamEndpoints = new List<int>( 6 );
        /// <summary>
        /// Each of the six positions is in exactly one of beamEndpoints (the current chain, oldest
        /// first) or unusedEndpoints. FireRingBeam and StopAllRingBeams keep it that way.
        /// </summary>
        List<int> unusedEndpoints = new List<int>( new int[] { 0, 1, 2, 3, 4, 5 } );
        /// <summary>
        /// Candidate list for a single FireRingBeam call, cleared at the start of each call.
        /// </summary>
        List<int> scratchEndpoints = new List<int>( 6 );
        /// <summary>
        /// Index of the StraightBeamShot component to use next; it wraps modulo MaxBeams, so the
        /// slot reused is always the one fired longest ago.
        /// </summary>
        int nextBeamStart = 0;

        public Boss3( IRenderer renderer, DallaLio.Link.ILoader content )
		{
            this.renderer = renderer;
            difficulty = DifficultyManager.Difficulty;
            // Hard shortens the delays and raises MaxBeams to 4, which matches the four beam
            // components registered below; Easy slows everything and uses 2 beams.
            switch( difficulty )
            {
                case DifficultyLevel.Hard:
                    Phase3RotationSpeed = 0.003f;
                    BeamDelay   = 45;
                    MaxBeams    = 4;
                    BaseRotationSpeed   = 0.020f;
                    Phase3ChargeDelay = 8;
                    Phase3LongDelay = 15;
                    Phase3FullTime = 15;
                    break;
                case DifficultyLevel.Easy:
                    BaseRotationSpeed = 0.01f;
                    Phase3RotationSpeed = 0.000f;
                    MaxBeams = 2;
                    BeamDelay = 120;
                    MultiBeamDelay = 180;
                    Phase3ChargeDelay = 30;
                    Phase3ChargeTime = 120;
                    Phase3LongDelay = 30;
                    Phase3FullTime = 20;
                    break;
            }

            myHealth = maxHealth;
            myHud = new BossHud( renderer, content );

            RegisterComponent( new Positionable( this ) );
            // Captured by the tick closure below so it can set Forward each tick.
            Positionable pos = GetFirstComponent<Positionable>();

            // Runs both machines first, then turns the center's health into HUD health and phase
            // changes.
            OnTick += delegate( float dt )
            {
                overallMachine.Tick( dt );
                ringMachine.Tick( dt );

                // With ringAngle 0 the boss faces (-1, 0); the vector turns with the ring.
                pos.Forward = Vector2.Rotate( new Vector2( -1, 0 ), ringAngle );

                float avgShields = center.GetShieldHealths();
                // Fraction of the center's hit points left, e.g. 600 of 1000 gives 0.6.
                float percentOfMaxHealth = center.GetFirstComponent<StandardDamageModel>().HitPoints / (float)center.MaxHealth;
                // The !Killed check keeps Kill from firing again on later ticks while hit points
                // stay at or below zero.
                if ( percentOfMaxHealth <= 0 && !Killed )
                {
                    Kill();
                }

                // Shields raise the health ceiling from 0.65 up to 1, and hit points scale it.
                // With shields 0 and full health the bar shows 0.65; with shields 1 and half
                // health it shows 0.5.
                myHud.Health = MathHelper.Clamp( MathHelper.Lerp( 0, MathHelper.Lerp( 0.65f, 1, avgShields ), percentOfMaxHealth ), 0, 1 );

                // Setting curPhase to 2 makes ChangePhase step to 3, so with finalCraze now set it
                // switches at once to Phase3, cutting off whichever phase was running.
                if ( percentOfMaxHealth < 0.6f && !finalCraze)
                {
                    finalCraze = true;
                    curPhase = 2;
                    ChangePhase();
                }
            };

			RegisterComponent( new StandardTransform( this ) );
			// Four beam shots in all; slots 0 to MaxBeams - 1 are fetched by index in FireBeam and
			// StopAllRingBeams.
			RegisterComponent( new StraightBeamShot( this ) );

			RegisterComponent( new StraightBeamShot( this ) );
			RegisterComponent( new StraightBeamShot( this ) );
			RegisterComponent( new StraightBeamShot( this ) );

			// Created and added here but not activated until Spawning begins.
			center = new Boss3Center( this, 0, renderer, content );
            AddEnemy( center );

            // All six pieces exist from the start; Spawning activates 0, 1 and 5, and Spawning2
            // activates 2, 3 and 4.
            for ( int i = 0; i < 6; i++ )
            {
                pieces[ i ] = new Boss3Piece( this, i, renderer, content );
                AddEnemy( pieces[ i ] );
            }

            background = new Boss3Background( renderer, content);

            // Overall starts idle in WaitingToSpawn, and Ring starts with no rotation.
            overallMachine = new StateMachine( this, "Overall", "WaitingToSpawn" );
            ringMachine = new StateMachine( this, "Ring", "RingNothing" );

			OnActivate += () => Level.AddLiveBackground( background );

			FinishRegistration();

			// Hides the HUD and hands control to the death sequence.
			OnKill += () =>
			{
				myHud.IsVisible = false;
				overallMachine.State = "Dying";
			};

			targetRotationSpeed = BaseRotationSpeed;
		}

        /// <summary>
        /// Trace without finalCraze: Spawning2 starts Phase1, then curPhase 1 gives Phase2, 2 gives
        /// Phase1, 3 gives Phase2 again, and 0 gives Phase1. After the craze the 2→3 step enters
        /// Phase3, and Phase3's exit wraps to 0, i.e. Phase1.
        /// </summary>
        private void ChangePhase()
        {
            curPhase++;
            if ( curPhase >= 4 )
            {
                curPhase = 0;
            }

            if ( finalCraze && curPhase >= 3 )
            {
                Level.Play( "Boss03_SpinDown" );
                overallMachine.State = "Phase3";
                return;
            }

            if ( ( curPhase & 1 ) == 1 )
            {
                overallMachine.State = "Phase2";
            }
            else
            {
                overallMachine.State = "Phase1";
            }
        }

        protected override void ResetInternal()
        {
            
        }

        /// <summary>
        /// Stores the target and restarts RingSpeedChange, which eases from whatever speed the ring
        /// has at that moment.
        /// </summary>
        private void ChangeRingSpeed( float target )
        {
            targetRotationSpeed = target;
            ringMachine.State = "RingSpeedChange";
        }

        [State( "Overall" )]
        private void WaitingToSpawn( StateInfo info )
        {
            float tick = 0;
            // Moves on once the accumulated dt reaches 1700.
            info.AddTransition( "Spawning", () => tick >= 850 * 2 );
            info.OnBegin += ( () => tick = 0 );
            info.OnTick += ( ( float dt ) =>
            {
                tick += dt;
            } );
        }

        [State( "Overall" )]
        private void Spawning( StateInfo info )
        {
            float tick = 0;
            
            info.OnBegin += delegate 
            {
                // Points player respawns at x = -4 with a 60-tick fly-in for the fight.
                foreach ( Player p in Level.Players )
                {
                    p.RespawnTargetX = -4;
                    p.RespawnFlyInTicks = 60;
                }

                ActivateEnemy( center );
                ActivateEnemy( pieces[ 0 ] );
                ActivateEnemy( pieces[ 1 ] );
                ActivateEnemy( pieces[ 5 ] );
                Level.PrepareMusic( "Boss" );
                Level.PlayMusic( "Boss" );
            };

            info.OnTick += ((float dt) =>
            {
                tick += dt;
                // Runs 0 to 1 across 180 ticks; SmoothEnd eases the slide offset from 25 to 0.
                float checkpoint = tick / (180);
                Vector2 pieceOffset = new Vector2( Interpolation.SmoothEnd( 25, 0, checkpoint ), 0 );
                Matrix offsetTransform = Matrix.CreateTranslation( new Vector3( pieceOffset, 0 ) );
                // Must come before the multiplies below, because RotatePieces rebuilds each
                // Transform from scratch. The offset is then stacked on the fresh rotation, not on
                // last tick's result. Ring is in RingNothing here, so this is the only thing
                // rotating the pieces.
                RotatePieces( dt );

                center.Position = pieceOffset;
                // Only the three pieces activated in this state slide in; the center gets the same
                // offset as a plain position.
                pieces[ 0 ].Transform *= offsetTransform;
				pieces[ 1 ].Transform *= offsetTransform;
				pieces[ 5 ].Transform *= offsetTransform;

				if ( tick >= 180 )
				{
					overallMachine.State = "Spawning2";
				}
            } );
        }

        [State("Overall")]
        private void Spawning2( StateInfo info )
        {
            float tick = 0;
            info.OnBegin += delegate
            { 
                     ActivateEnemy(pieces[2]);
                     ActivateEnemy(pieces[3]);
                     ActivateEnemy(pieces[4]);
            };

            info.OnTick += ( ( float dt ) =>
            {
                tick += dt;
                // Same slide as Spawning but from -25, across 360 ticks, for the other half of the
                // ring.
                float checkpoint = tick / 360;
                Vector2 pieceOffset = new Vector2( Interpolation.SmoothEnd( -25, 0, checkpoint ), 0 );
                Matrix offsetTransform = Matrix.CreateTranslation( new Vector3( pieceOffset, 0 ) );

                RotatePieces( dt );

                pieces[ 2 ].Transform *= offsetTransform;
                pieces[ 3 ].Transform *= offsetTransform;
                pieces[ 4 ].Transform *= offsetTransform;

                // At the end the HUD appears, the center starts taking damage and the attacks
                // begin.
                if ( tick >= 360 )
                {
                    LayerManager.Push( myHud ); myHud.IsVisible = true;
                    center.EnableDamage();
                    overallMachine.State = "Phase1";
                    Level.Play( "Boss03_SpinUp" );
                }
            } );
        }

        [State("Overall")]
        private void Phase1(StateInfo info)
        {
            float t = 0;
            int count = 0;
            info.OnBegin = delegate 
            { 
                t = 0;
                count = 0;
                ChangeRingSpeed( BaseRotationSpeed );
            };
            info.OnTick = ( float dt ) =>
            {
                // The center turns opposite to the ring at 0.53 of its speed.
                center.Angle -= rotationSpeed * 0.53f * dt;

                t += dt;
                // Subtracting BeamDelay, instead of zeroing t, keeps the leftover time so the beam
                // rhythm doesn't drift. On Normal, 10 beams at 90 ticks each make Phase1 last
                // about 900 ticks.
                if ( t >= BeamDelay )
                {
                    t -= BeamDelay;
                    // Each call adds one segment to the endpoint chain; once the chain holds
                    // MaxBeams + 1 points, the oldest point is dropped, so a snake of at most
                    // MaxBeams beams crawls around the ring.
                    FireRingBeam( beamChargeDuration, 100000 );
                    count++;
                    if ( count == 10 )
                    {
                        ChangePhase();
                    }
                }
            };
        }

        [State("Overall")]
        private void Phase2(StateInfo info)
        {
            float t = 0;
            int count = 0;
            info.OnBegin = delegate
            {
                ChangeRingSpeed( BaseRotationSpeed );
                t = 0;
                count = 0;
            };
            info.OnTick = ( float dt ) =>
            {
                // Same counter-rotation as Phase1, but at 0.41 of the ring speed.
                center.Angle -= rotationSpeed * 0.41f * dt;

                t += dt;
                if ( t >= MultiBeamDelay )
                {
                    t -= MultiBeamDelay;
                    // Clearing first empties the chain, so the loop below builds a fresh chain of
                    // MaxBeams segments over MaxBeams + 1 positions. On Normal that is 3 beams
                    // touching 4 of the 6 positions.
                    StopAllRingBeams();
                    for ( int i = 0; i < MaxBeams; i++ )
                    {
                        FireRingBeam( beamChargeDuration, 100000 );
                    }
                    count++;
                    // Six volleys; on Normal that is 6 * 120 = 720 ticks.
                    if ( count == 6 )
                    {
                        ChangePhase();
                    }
                }
            };
        }

        [State("Overall")]
        private void Phase3(StateInfo info)
        {
            float t = 0;
            float streamTimer = 0;
            int count = 0;
            bool refire = false;

            info.OnBegin = delegate
            {
                // Phase3 eases the ring down to a slow or zero spin and clears any beams left from
                // earlier phases.
                ChangeRingSpeed( Phase3RotationSpeed );

                t = 0;
                streamTimer = 0;
                refire = false;
                StopAllRingBeams();
            };

            info.OnTick = ( float dt ) =>
            {
                center.Angle -= rotationSpeed * 0.41f * dt;

                // Comparing whole parts of t before and after adding dt finds the ticks where a
                // whole number is crossed, so each multiple of Phase3ChargeDelay fires once even
                // when dt isn't 1.
                int oldTick = (int)t;
                t += dt;
                int newTick = (int)t;

                // The charge window lasts MaxBeams * Phase3ChargeDelay ticks. For example, Normal
                // gives 3 * 10 = 30, which fires one beam each 10 whole ticks, three in all. Only
                // after this window does streamTimer start counting toward the stream.
                if ( t <= MaxBeams * Phase3ChargeDelay )
                {
                    if ( oldTick != newTick && newTick % Phase3ChargeDelay == 0 )
                    {
                        // Length 0 and the short Phase3ChargeTime mark out the chain's segments;
                        // RefireBeams later fires the same segments with real length.
                        FireRingBeam( Phase3ChargeTime, 0 );
                    }
                }
                else
                {
                    streamTimer += dt;
                }

                if ( !refire && streamTimer >= Phase3LongDelay )
                {
                    refire = true;
                    // Refires every segment of the chain at once with charge 1, lasting
                    // Phase3FullTime.
                    RefireBeams( 1, Phase3FullTime );
                }

                // On Normal the volley ends when streamTimer reaches 20 + 20 + 10 = 50.
                if ( streamTimer >= Phase3LongDelay + Phase3FullTime + Phase3ChargeDelay )
                {
                    // OnBegin doesn't reset count, so it carries across the volleys started by
                    // assigning Phase3 again below; after three volleys the boss spins back up and
                    // moves on.
                    count++;
                    if ( count >= 3 )
                    {
                        count = 0;
                        Level.Play( "Boss03_SpinUp" );
                        ChangePhase();
                    }
                    else
                    {
                        overallMachine.State = "Phase3";
                    }
                }
            };
        }

        [State("Overall")]
        private void Dying( StateInfo info )
        {
            float tick = 0;
            // Bursts come every 4 whole ticks, then every 2 from tick 180.
            int explosionFrequency = 4;

            info.OnBegin = delegate
            {
                tick = 0;

                Level.Play( "Boss03_SpinDown" );
                ChangeRingSpeed( 0.0f );
                Level.StopMusic();
                StopAllRingBeams();
                center.StopAllBeams();

                explosionLoop = Level.PlayAsCue( "ExplosionLoop" );

                for ( int i = 0; i < 2; i++ )
                {
                    rumbles[ i ] = ProcyonContext.Rumble.AddIndefinite( i, 0.3f, 0.3f );
                }
            }; 

            info.OnTick = ( float dt ) =>
            {
                int oldTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                // Lerp(-1, 1, f) stays below 0 until tick 180, so after the clamp the glow and
                // jitter stay flat for the first half and then ramp to full at 360. At tick 270, f
                // is 0.5.
                float f = tick / 360;
                f = MathHelper.Clamp( MathHelper.Lerp( -1, 1, f ), 0,1 );

                Vector3 c = new Vector3( 0.3f, 0.15f, 0.1f ) * f * 0.5f;
                renderer.FlareColor = c;
                renderer.OuterColor = c;

                // Jitter rises from 0.0625 to 0.125 as f goes from 0 to 1.
                Level.CameraJitterScale = MathHelper.Lerp( 0.5f, 1, f ) * 0.125f;
   
                if ( oldTick != newTick && newTick == 180)
                {
                    explosionFrequency = 2;
                    background.PowerDown();
                }

                if ( oldTick != newTick && newTick == 360 )
                {
                    // The return skips this tick's explosions once Dying2 has been scheduled 120
                    // ticks out.
                    overallMachine.DelayedChange( "Dying2", 120 );
                    return;
                }                
                
                if ( oldTick != newTick && newTick % explosionFrequency == 0 )
                {
                    for ( int i = 0; i < 3; i++ )
                    {
                        // Three bursts on a circle of radius 11 * 1.3, about 14.3 units.
                        Vector2 loc = rand.NextDirection() * 11 * Scale;
                        Level.MakeExplosion( new Vector3( loc, 0 ), Scale, 2.6f, false, rand.NextBool() ? 10 : 0 );
                    }
                }
            };
        }

        [State("Overall")]
        private void Dying2( StateInfo info )
        {
            float tick = 0;

            info.OnTick = ( float dt ) =>
            {
                int oldTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                if ( oldTick != newTick )
                {
                    // For the first 20 whole ticks, each tick makes twelve blasts: six on a ring
                    // of radius 10.8 and six scattered 0.5 to 4 from the center, all then scaled
                    // by Scale.
                    if ( newTick <= 20 )
                    {
                        for ( int i = 0; i < 6; i++ )
                        {
                            Vector2 loc = rand.NextDirection() * (18.0f * 0.6f);
                            Level.MakeExplosion( new Vector3( loc, 0 ) * Scale, Scale, 3.9f, false );
                        }
                        for ( int i = 0; i < 6; i++ )
                        {
                            Vector2 loc = rand.NextDirection() * rand.NextFloat( 0.5f, 4 );
                            Level.MakeExplosion( new Vector3( loc, 0 ) * Scale, Scale, 3.9f, false );
                        }
                    }
                    else
                    {
                        // Camera jitter fades from 0.55 to 0 across ticks 20 to 40; at tick 30 t
                        // is 0.5, giving 0.275.
                        float t = ( newTick - 20 ) / 20.0f;
                        Level.CameraJitterScale = MathHelper.Lerp( 0.55f, 0, t );
                    }

                    if ( newTick == 15 )
                    {
                        Level.Play( "LargeExplosion" );
                        Level.StopCue( explosionLoop );

                        // The indefinite rumbles from Dying are removed and replaced by decaying
                        // ones, which is why their handles were kept in rumbles.
                        for ( int i = 0; i < 2; i++ )
                        {
                            ProcyonContext.Rumble.RemoveIndefinite( rumbles[ i ] );
                            ProcyonContext.Rumble.AddRumbleExp( i, 0.2f, 0.5f, 60 );
                        }

                        Level.GenerateShockwave( new Vector3(), new Vector3( 0, 0, -1 ), 4, 3, 40, 35, 30 );
                    }
                    // The pieces and the center are switched off here, eight ticks after the big
                    // blast.
                    if ( newTick == 23 )
                    {
                        for ( int i = 0; i < pieces.Length; i++ )
                        {
                            pieces[ i ].Active = false;
                        }
                        center.Active = false;
                    }

                    // Dying3 follows 60 ticks later.
                    if ( newTick == 40 )
                    {
                        overallMachine.DelayedChange( "Dying3", 60 );
                    }
                }
            };
        }

        [State( "Overall" )]
        private void Dying3( StateInfo info )
        {
            float tick = 0;

            info.OnBegin = delegate
            {
                background.Explode();

                // New cues and rumbles overwrite the handles Dying2 already stopped and removed.
                explosionLoop = Level.PlayAsCue( "ExplosionLoop" );
                bigExplosionLoop = Level.PlayAsCue( "Boss05_FiresplosionLoop" );

                for ( int i = 0; i < 2; i++ )
                {
                    rumbles[ i ] = ProcyonContext.Rumble.AddIndefinite( i, 0.5f, 0.5f );
                }
            };

            info.OnTick = ( float dt ) =>
            {
                int oldTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                if ( oldTick != newTick )
                {
                    for ( int i = 0; i < 2; i++ )
                    {
                        // Each whole tick adds two blasts at random points in a 32 by 16 box
                        // scaled by Scale; roughly one in ten gets 4 as the last argument instead
                        // of 0.
                        Level.MakeExplosion( new Vector3( rand.NextFloat( -16, 16 ), rand.NextFloat( -8, 8 ), 0 ) * Scale, Scale * 1.5f, 3.25f, false, rand.NextInt( 10 ) == 0 ? 4 : 0 );
                    }
                }

                //find our iteration from 0 to 30 ticks in
                float f = MathHelper.Clamp( tick / ( 1 * 30 ), 0, 1 );
                // The flare shrinks and fades to black over the first 30 ticks.
                renderer.FlareSize = Vector2.Lerp( new Vector2( 1.7f, 1.2f ), new Vector2( 0.6f, 0.6f ), f );
                renderer.FlareColor = Vector3.Lerp( new Vector3( 5, 4, 3 ), new Vector3(), f );
                renderer.OuterColor = Vector3.Lerp( new Vector3( 2, 1, 0 ), new Vector3(), f );
                renderer.FlareCenter = new Vector2();

                // Jitter falls from 0.75 to 0 across the first 60 ticks.
                Level.CameraJitterScale = 0.75f * MathHelper.Lerp( 1, 0, MathHelper.Clamp( tick / 60, 0, 1 ) );

                //if the tick is done, finish the level
                if ( tick >= 120 )
                {
                    Level.Play( "BossExplosion" );
                    // Dead runs 240 ticks after this point and ends the level.
                    overallMachine.DelayedChange( "Dead", 240 );
                    Level.StopCue( explosionLoop );
                    Level.StopCue( bigExplosionLoop );

                    for ( int i = 0; i < 2; i++ )
                    {
                        ProcyonContext.Rumble.RemoveIndefinite( rumbles[ i ] );
                        ProcyonContext.Rumble.AddRumbleExp( i, 1.0f, 1.0f, 120 );
                    }
                }
            };
        }

        [State( "Overall" )]
        private void Dead( StateInfo info )
        {
            // Marks the boss killed and inactive and sets EndLevel.
            info.OnBegin = delegate
            {
                Active = false;
                Killed = true;
                EndLevel = true;
            };
        }

        /// <summary>
        /// Holds the ring still before the fight; the Spawning states call RotatePieces themselves
        /// while it is in this state.
        /// </summary>
        [State( "Ring" )]
        private void RingNothing( StateInfo info )
        { 
        }

        [State( "Ring" )]
        private void RingSpinning( StateInfo info )
        {
            // Spins the ring at whatever rotationSpeed RingSpeedChange left it at.
            info.OnTick = ( float dt ) =>
            {
                RotatePieces( dt );
            };
        }

        /// <summary>
        /// Sets each Transform outright, not relative to its last value. Piece 2, for example, sits
        /// at 2/6 of 360°, which is 120°, plus ringAngle.
        /// </summary>
        void RotatePieces( float dt )
        {
            ringAngle += rotationSpeed * dt;

            for ( int i = 0; i < pieces.Length; i++ )
            {
                float pieceAngle = (float)i / pieces.Length;
                pieceAngle *= MathHelper.ToRadians( 360 );
                pieces[ i ].Transform = Matrix.CreateRotationZ( pieceAngle + ringAngle );
            }
        }

        [State( "Ring" )]
        private void RingSpeedChange( StateInfo info )
        {
            float t = 0;
            float initialRotSpeed = 0;
            info.OnBegin = delegate
            {
                t = 0;
                // The starting speed is captured at begin, so an ease can be retargeted partway
                // through without a jump.
                initialRotSpeed = rotationSpeed;
                // Already at the target: go straight to RingSpinning.
                if ( rotationSpeed == targetRotationSpeed )
                {
                    ringMachine.State = "RingSpinning";
                }
            };

            info.OnTick = ( float dt ) =>
            {
                t += dt;
                float f = t / 60;

                // f reaches 1 after 60 ticks, and SmoothBoth eases at both ends of the change.
                rotationSpeed = Interpolation.SmoothBoth( initialRotSpeed, targetRotationSpeed, f );

                RotatePieces( dt );

                if ( t >= 60 )
                {
                    ringMachine.State = "RingSpinning";
                }
            };
        }

        /// <summary>
        /// Afterwards the chain is empty and every position is free, so the next FireRingBeam
        /// starts a new chain from a random position.
        /// </summary>
        void StopAllRingBeams()
        {
            // Every beam slot in use, components 0 to MaxBeams - 1, is stopped.
            for ( int i = 0; i < MaxBeams; i++ )
            {
                GetComponent<StraightBeamShot>( i ).StopShot();
            }
            foreach ( int ep in beamEndpoints )
            {
                unusedEndpoints.Add( ep );
            }
            beamEndpoints.Clear();
        }

        void FireBeam( int ai, int bi, int chargeDur, int len )
        {
            StraightBeamShot beam = GetComponent<StraightBeamShot>( nextBeamStart );            
            nextBeamStart = ( nextBeamStart + 1 ) % MaxBeams;
            // Ring positions lie on a circle of radius about 10.64, at sixths of a full turn
            // (6.28319 is about 2π). Index 0 is (10.64, 0) and index 3 is (-10.64, 0).
            Vector2 a = Vector2.Rotate( new Vector2( 10.636363f, 0 ), ( ai / (float)6 ) * ( (float)6.28319 ) );
            Vector2 b = Vector2.Rotate( new Vector2( 10.636363f, 0 ), ( bi / (float)6 ) * ( (float)6.28319 ) );

            // Opposite positions would make a beam straight through the middle. Instead b is
            // pulled back to 39% of the way from a: for 0 and 3 it becomes about (2.34, 0).
            if ( System.Math.Abs( ai - bi ) == 3 )
            {
                b = ( b - a ) * 0.39f + a;
            }

            beam.BeginShot( BeamColor.Green, a, b, chargeDur, len, 1.9f );
        }

        void RefireBeams( int chargeDur, int len )
        {
            // Fires one beam along each pair of neighboring chain points; a 4-point chain gives 3
            // beams.
            for ( int i = 1; i < beamEndpoints.Count; i++ )
            {
                FireBeam( beamEndpoints[ i - 1 ], beamEndpoints[ i ], chargeDur, len );
            }
        }

        void FireRingBeam( int chargeDur, int len )
        {
            int tossedEndpoint = -1;
            // A full chain drops its oldest point, which is remembered as tossedEndpoint. An empty
            // chain first takes a random free position as its start.
            if ( beamEndpoints.Count == MaxBeams + 1 )
            {
                tossedEndpoint = beamEndpoints[ 0 ];
                beamEndpoints.RemoveAt( 0 );
                unusedEndpoints.Add( tossedEndpoint );
            }
            else if ( beamEndpoints.Count == 0 )
            {
                int unusedIndex = rand.NextInt( unusedEndpoints.Count );
                beamEndpoints.Add( unusedEndpoints[ unusedIndex ] );
                unusedEndpoints.RemoveAt( unusedIndex );
            }

            int curEndpoint = beamEndpoints[ beamEndpoints.Count - 1 ];

            scratchEndpoints.Clear();
            // Candidates are 2, 3 or 4 steps around from the last point, so a beam never joins two
            // adjacent positions, and only free positions count. Example: from 2 the candidates
            // are 4, 5 and 0.
            for ( int i = 2; i <= 4; i++ )
            {
                int candidate = ( curEndpoint + i ) % 6;
                if ( unusedEndpoints.Contains( candidate ) )
                {
                    scratchEndpoints.Add( candidate );
                }
            }

            // The point just freed is skipped while another choice exists, so the snake doesn't
            // step straight back onto its own tail.
            if ( scratchEndpoints.Count > 1 && scratchEndpoints.Contains( tossedEndpoint ) )
            {
                scratchEndpoints.Remove( tossedEndpoint );
            }

            // If no candidate is free, any free position will do.
            if ( scratchEndpoints.Count == 0 )
            {
                foreach ( int ep in unusedEndpoints )
                {
                    scratchEndpoints.Add( ep );
                }
            }

            int nextEp = scratchEndpoints[ rand.NextInt( scratchEndpoints.Count ) ];
            beamEndpoints.Add( nextEp );
            unusedEndpoints.Remove( nextEp );

            // Fires a beam between the last two points of the chain, i.e. the segment just added.
            FireBeam( beamEndpoints[ beamEndpoints.Count - 2 ], beamEndpoints[ beamEndpoints.Count - 1 ], chargeDur, len );
        }
	}
}
