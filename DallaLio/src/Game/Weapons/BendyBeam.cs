/*
 * Drives a player's curving beam weapon made of three strands, each a quintic Bezier curve with
 * six control points. Tick ramps the charge level and vertical aim, then runs a state machine
 * (Off, On, LockedOn, FlashingOff); the On and LockedOn ticks reset per-frame hit data, rebuild
 * the strands' control points and resample them. TestCollision calls for each enemy collision then
 * search those sampled points. EndCollisions publishes each strand's nearest hit, EndTick drops or
 * takes the lock on a target, and UpdateRenderable uses the same hit parameters for the sparks and
 * renderables. A steep bend raises strain, which widens and flickers the beam; at its peak while
 * locked it forces FlashingOff.
 */
using System;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Weapons
{
    using Math = System.Math;

	public class BendyBeam
	{
        /// <summary>
        /// Damage of the small beam, stored in data[0].maxDamage; the large beam uses 30.
        /// </summary>
        public const int MaxNormalDamage = 10;
        
        /// <summary>
        /// True only at exact full charge; Tick clamps SizeValue to exactly 1 when the ramp ends,
        /// so this equality can become true.
        /// </summary>
        public bool UseHighDamage {
            get { return SizeValue == 1; }
        }

        /// <summary>
        /// Returns data[1].maxDamage (30) at full charge and data[0].maxDamage (10) for every
        /// smaller SizeValue.
        /// </summary>
        public int GetDamageAmount() {
            return data[UseHighDamage ? 1 : 0].maxDamage;
        }

		public bool Active { get; set; }
		public bool Visible { get; set; }

        /// <summary>
        /// Derived from LockedCollision; the On state's transition to LockedOn fires on this value.
        /// </summary>
        public bool Locked { get { return LockedCollision != null; } }

        /// <summary>
        /// Target the strands bend toward. It is set by ForceLock or EndTick and cleared by EndTick
        /// when the target was not seen this tick, and by the Off, FlashingOff and LockedOn state
        /// hooks.
        /// </summary>
        public IEnemyCollision LockedCollision { get; set; }

        /// <summary>
        /// Range is [0,1]. 0 is minimum, 1 is large
        /// </summary>
        public float SizeValue { get; private set; }

        /// <summary>
        /// One strand of the beam: a blended quintic curve, its sampled points for hit tests, its
        /// renderable and hit spark, and the nearest hit found this frame.
        /// </summary>
        private class BeamPortion
        {
            /// <summary>
            /// The curve is split into 16 segments, so 17 sample points are stored.
            /// </summary>
            private const int NumTestSegments = 16;

            public Vector3[] testPositions = new Vector3[NumTestSegments + 1];
            /// <summary>
            /// PrevPolynomial is the shape being blended away from and CurrPolynomial the target
            /// shape written each tick. polynomial holds the blended result that is sampled and
            /// rendered.
            /// </summary>
            public Vector3[] PrevPolynomial = new Vector3[6];
            public Vector3[] CurrPolynomial = new Vector3[6];
            public Vector3[] polynomial = new Vector3[6];
            /// <summary>
            /// Blend factor from PrevPolynomial (0) to CurrPolynomial (1); it is set to 0 when
            /// LockedOn begins and to 1 by Off and FlashingOff.
            /// </summary>
            public float BlendT = 1;

            public IBeamRenderable renderable;
            public IParticle beamHit;
            public IEnemyCollision nearestEnemyCollision;
            /// <summary>
            /// Index passed along with the nearest collision, copied out by EndCollisions.
            /// </summary>
            public int nearestEnemyCollisionIndex;

            /// <summary>
            /// Curve parameter of the nearest hit, in [0,1]; 1 means no hit and the full beam
            /// length.
            /// </summary>
            public float nearestT;

            /// <summary>
            /// Swaps array references rather than contents, so the last target shape becomes the
            /// blend origin while the old Prev array is reused for the next target.
            /// </summary>
            public void SwapPolynomials()
            {
                Vector3[] prev = PrevPolynomial;
                PrevPolynomial = CurrPolynomial;
                CurrPolynomial = prev;
            }

            public void GeneratePolynomialData()
            {
                // Moves the old shape by the offset between start points, so the blended curve
                // always starts at the current ship position and only the bend is interpolated.
                Vector3 delta = CurrPolynomial[0] - PrevPolynomial[0];

                for (int i = 0; i < 6; i++)
                {
                    PrevPolynomial[i] += delta;
                }

                for (int i = 0; i < 6; i++)
                {
                    polynomial[i] = Vector3.Lerp(PrevPolynomial[i], CurrPolynomial[i], Interpolation.SmoothBoth(BlendT));
                }

                // Samples the blended curve at t = i/16, for example i = 4 gives t = 0.25;
                // TestCollision relies on these points.
                for (int i = 0; i <= NumTestSegments; i++)
                {
                    float t = (float)i / NumTestSegments;
                    testPositions[i] = BezierCurve.EvaluateQuintic(polynomial, t);
                }
            }

            /// <summary>
            /// Must run before any TestCollision call in a frame; otherwise old hits would shorten
            /// the search through maxIndex.
            /// </summary>
            public void InitFrame()
            {
                nearestEnemyCollision = null;
                nearestEnemyCollisionIndex = 0;
                nearestT = 1;
            }

            public void SetRenderableData(float radius, ITexture tex0, ITexture tex1, float textureLerp, Vector4 glowColor)
            {
                // The renderer gets the radius, twice the radius, and nearestT, the parameter of
                // the current hit.
                renderable.SetData(polynomial, radius, radius + radius, nearestT, tex0, tex1, textureLerp, glowColor);
            }

            /// <summary>
            /// Tests the collision against the sampled segments. It returns true and records the
            /// hit only when it lies earlier on the curve than the current nearestT.
            /// </summary>
            public bool TestCollision(IEnemyCollision collision, int index, bool locked)
            {
                // Box around the collision centre in x and y, grown by the larger of its two
                // radii; MinXHack can push the left edge further out.
                var maxRadius = Math.Max(collision.BoundRadius, collision.BeamHackRadius);
                float collX0 = collision.TransformedCenter.X - maxRadius;
                collX0 = Math.Min(collX0, collision.TransformedCenter.X + collision.MinXHack);
                float collX1 = collision.TransformedCenter.X + maxRadius;
                float collY0 = collision.TransformedCenter.Y - maxRadius;
                float collY1 = collision.TransformedCenter.Y + maxRadius;

                      
                // Only segments before the current nearest hit are tested; for example nearestT
                // 0.5 gives ceil(8) = 8 segments, and the initial 1 gives all 16.
                int maxIndex = (int)Math.Ceiling(nearestT * NumTestSegments);
                for (int i = 0; i < maxIndex; i++)
                {
                    // Skips a segment whose end point lies left of the box or outside its y range.
                    if (testPositions[i + 1].X < collX0 || testPositions[i + 1].Y < collY0 || testPositions[i + 1].Y > collY1)
                    {
                        continue;
                    }

                    // The search stops at the first segment whose start lies right of the box.
                    if (testPositions[i].X > collX1)
                    {
                        return false;
                    }

                    float t = 10000;

                    bool found = false;
                    if (collision.Collides(ref testPositions[i], ref testPositions[i + 1], out t))
                    {
                        // Converts the segment-local parameter to a whole-curve parameter; for
                        // example segment 3 with local t 0.5 gives 3.5/16 = 0.21875.
                        t = (i + t) / NumTestSegments;
                        found = true;
                    }

                    // Fallback sphere test with BeamHackRadius. It runs only when the exact test
                    // failed, the lock flag is false, and the collision is active with a nonzero
                    // hack radius.
                    if (!found && !locked && collision.Active && collision.BeamHackRadius != 0)
                    {
                        var center = collision.TransformedCenter;
                        if (Collision.SphereVsSegment(ref center, collision.BeamHackRadius, ref testPositions[i], ref testPositions[i + 1], out t))
                        {
                            t = (i + t) / NumTestSegments;
                            found = true;
                        }
                    }

                    if (found)
                    {
                        // The lock makes the compare-and-update of nearestT and the nearest
                        // collision a single step for threads testing the same strand.
                        lock (this)
                        {
                            if (t < nearestT)
                            {
                                // The hit is kept only when an x value interpolated along segment
                                // i with t is at most 20.5.
                                if (testPositions[i].X + (testPositions[i + 1].X - testPositions[i].X) * t <= 20.5f)
                                {
                                    nearestT = t;
                                    nearestEnemyCollision = collision;
                                    nearestEnemyCollisionIndex = index;
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }

		/// <summary>
		/// Supplies the radius jitter, spark rotation, glow flicker and spark spread.
		/// </summary>
		private SmallRandom rand = new SmallRandom();

		private StateMachine stateMachine;

        /// <summary>
        /// World-space point the strands bend toward while locked. TestCollision and EndTick
        /// refresh it from the locked collision's transform.
        /// </summary>
        private Vector3 lockedPosition;

		/// <summary>
		/// Set when the locked collision is seen during this frame's collision pass. EndTick
		/// releases the lock when it stays false, and EndCollisions reuses the target only when it
		/// is true.
		/// </summary>
		private bool foundLockedEnemyThisTick;

        /// <summary>
        /// Per-size beam settings: index 0 is the small beam and index 1 the large one, and most
        /// values in between are interpolated by SizeValue.
        /// </summary>
        private struct BeamData
        {
            public float Radius;
            public ITexture Tex;
            public Vector3 StartOffset;
            public int killTicks;
            public int maxDamage;
        }

		private Vector4 glowColor = new Vector4(8.0f, 0, 0, 0);
        /// <summary>
        /// Strain in [0,1], computed from how far the main strand bends away from +X. It widens the
        /// beam and drives the glow flicker.
        /// </summary>
        private float strain = 0;

		/// <summary>
		/// Index 0 is the main strand and 1 and 2 are side strands. All three share start, end and
		/// base control points but get different wobble.
		/// </summary>
		private BeamPortion[] beams = new BeamPortion[] {
			new BeamPortion(), new BeamPortion(), new BeamPortion()
		};

        private BeamData[] data = new BeamData[2];

		private Vector3 shipPosition;

        /// <summary>
        /// Per-strand results of the last collision pass. EndCollisions fills them, and
        /// GenerateRunningValues, TestCollision and EndTick clear them.
        /// </summary>
        public IEnemyCollision[] NearestEnemyCollisions = new IEnemyCollision[3];
        public int[] NearestEnemyCollisionIndices = new int[3];

		private float yMovement;
        /// <summary>
        /// Smoothed copy of yMovement; it moves toward it by at most 0.1*dt per tick and sets the
        /// beam end's vertical offset in On.
        /// </summary>
        private float yTarget;

        private Level.Level level;

        public int playerIndex;

		/// <summary>
		/// Ramp latch: 1 while charging, -1 while discharging, 0 when idle. Once a ramp starts it
		/// runs to its end whatever size is passed to Tick.
		/// </summary>
		private float sizeTarget;

		/// <summary>
		/// Creates the three strand renderables and fills both BeamData entries; data[1].killTicks
		/// derives from data[0], 6/3 = 2.
		/// </summary>
		private void InitializeAssets(IRenderer renderer, ILoader content)
		{
			beams[0].renderable = renderer.CreateBeamAttack(32);
            beams[1].renderable = renderer.CreateBeamAttack(32);
            beams[2].renderable = renderer.CreateBeamAttack(32);

            data[0].Radius = 0.2f;
            data[0].Tex = content.Load<ITexture>("Textures/SmallLaser.Diffuse");
            data[0].StartOffset = new Vector3(1.2f + data[0].Radius, 0, 0);
            data[0].killTicks = 6;
            data[0].maxDamage = MaxNormalDamage;

            data[1].Radius = 0.6f;
            data[1].Tex = content.Load<ITexture>("Textures/BigLaser.Diffuse");
            data[1].StartOffset = new Vector3(1.4f + data[1].Radius, 0, 0);
            data[1].killTicks = data[0].killTicks / 3;
            data[1].maxDamage = 30;
		}

		/// <summary>
		/// Hit-spark frames cycle 0,1,2,1 and repeat, indexed by beamSprite.
		/// </summary>
		private int[] beamSpriteIndices = new int[] { 0, 1, 2, 1 };
		private int beamSprite;
        private float outParticleAccum = 0;

        public BendyBeam(IRenderer renderer, ILoader content, Level.Level level, bool allowStrain, int playerIndex)
        {
            this.playerIndex = playerIndex;
            this.allowStrain = allowStrain;
            this.level = level;

            InitializeAssets(renderer, content);
			
            // The machine starts in Off; the [State] methods below define the states it switches
            // between.
            stateMachine = new StateMachine(this, "Off");

            Active = false;
            Visible = false;

            LockedCollision = null;
        }

        private float angle = 0;
        private float radius;

        /// <summary>
        /// When false, strain stays 0. ForceLock clears it for a forced target and sets it again
        /// when called with null.
        /// </summary>
        private bool allowStrain = true;

        /// <summary>
        /// Advances charge and aim, then runs the current state. It returns true only when the beam
        /// is active and fully charged.
        /// </summary>
        public bool Tick(Vector3 shipPosition, float size, float yMovement, float dt)
        {
			// Charging starts when the requested size exceeds SizeValue and continues at 0.1 per
			// unit dt; with dt 1 a ramp from 0 to 1 takes 10 ticks. It then clamps to 1 and clears
			// the latch.
			if ( sizeTarget > 0 || (sizeTarget == 0 && size > SizeValue) )
			{
				sizeTarget = 1;
				SizeValue += 0.1f * dt;
                if (SizeValue >= 1)
                {
                    SizeValue = 1;
                    sizeTarget = 0;
                }
			}
			else if ( sizeTarget < 0 || (sizeTarget == 0 && size < SizeValue) )
			{
				sizeTarget = -1;
				SizeValue -= 0.1f * dt;
                if (SizeValue < 0)
                {
                    SizeValue = 0;
                    sizeTarget = 0;
                }
			}
            // Phase of the strand wobble, advancing 0.1 per unit dt.
            angle += 0.1f * dt;
            this.shipPosition = shipPosition;
            this.yMovement = yMovement;
            if( yMovement < yTarget )
            {
                yTarget -= 0.1f * dt;
                if (yTarget < yMovement)
                {
                    yTarget = yMovement;
                }
            }
            else if( yMovement > yTarget )
            {
                yTarget += 0.1f * dt;
                if (yTarget > yMovement)
                {
                    yTarget = yMovement;
                }
            }
            
            // The state tick reads shipPosition, yTarget and SizeValue updated above, so these
            // updates must come first.
            stateMachine.Tick(dt);

            // Exact comparison; SizeValue reaches exactly 1 only through the clamp in the charging
            // ramp.
            if (Active && SizeValue == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Per-frame setup for the On and LockedOn ticks. The radius blends between both BeamData
        /// radii by SizeValue with ±0.03 jitter, and the start is moved forward by the blended
        /// StartOffset.
        /// </summary>
        private void GenerateRunningValues()
        {
            radius = (data[0].Radius + (data[1].Radius - data[0].Radius) * SizeValue) + 0.03f * (rand.NextFloat() * 2 - 1);
            // Adds to the field copied from Tick's argument, so the offset is applied once per
            // Tick.
            shipPosition += Vector3.Lerp(data[0].StartOffset, data[1].StartOffset, SizeValue);
            foundLockedEnemyThisTick = false;
            
            for (int i = 0; i < 3; i++)
            {
                NearestEnemyCollisions[i] = null;
                NearestEnemyCollisionIndices[i] = 0;
            }

            foreach( var b in beams )
            {
                // Resets each strand's hit search so TestCollision begins with the full beam
                // length.
                b.InitFrame();
            }
        }

        /// <summary>
        /// Blends and samples all strands, then derives strain from the main strand's chord angle.
        /// </summary>
        private void GeneratePolynomialData()
        {
            foreach (var b in beams)
            {
                b.GeneratePolynomialData();
            }

            var beam = beams[0];

            // Direction from the main strand's start to its end; its angle to +X is found with
            // atan2 of the cross product's Z and the X component.
            var dir = beam.polynomial[5] - beam.polynomial[0];
            dir.Normalize();

            float xProd = Vector3.Cross(new Vector3(1, 0, 0), dir).Z;
            float dot = dir.X;
            float angleDiff = (float)Math.Atan2(xProd, dot) * 180 / (float)Math.PI;
            if (allowStrain)
            {
                // Strain ramps from 0 at 25 degrees to 1 at 45 degrees of bend; for example 35
                // degrees gives (35-25)/20 = 0.5.
                strain = Math.Min(1, Math.Max(0, (Math.Abs(angleDiff) - 25) / 20));
            }
            else
            {
                strain = 0;
            }
        }

        /// <summary>
        /// Null re-enables strain and leaves any lock alone. A collision structure with a positive
        /// DamageMultiplier becomes the lock target and disables strain.
        /// </summary>
        public void ForceLock(IEnemy enemy, int collisionIndex)
        {
            if (enemy == null)
            {
                allowStrain = true;
                return;
            }

            if( enemy.CollisionStructures[collisionIndex].DamageMultiplier > 0 )
            {
                allowStrain = false;
                LockedCollision = enemy.CollisionStructures[collisionIndex];
                // Untransformed Center; TestCollision later replaces it with the transformed point
                // once the collision is seen.
                lockedPosition = enemy.CollisionStructures[collisionIndex].Center;
            }
        }

		/// <summary>
		/// Called per enemy collision after the state tick. While inactive it only clears results.
		/// </summary>
		public void TestCollision(IEnemyCollision collision, int index)
		{
			if (!Active)
			{
				for (int i = 0; i < 3; i++)
				{
					NearestEnemyCollisions[i] = null;
				}
				foreach (var b in beams)
				{
					b.nearestEnemyCollision = null;
				}
				return;
			}

            // Seeing the locked collision active with a nonzero multiplier keeps the lock alive
            // and refreshes the world-space point the strands bend toward.
            if (LockedCollision == collision && collision.Active && collision.DamageMultiplier != 0)
            {
                foundLockedEnemyThisTick = true;
                lockedPosition = Vector3.Transform(collision.BeamCenterOffset + collision.Center, collision.Transform);
            }

            foreach( var b in beams )
            {
                // Each strand keeps its own nearest hit, so one collision may become the hit of
                // several strands.
                b.TestCollision( collision, index, false );
            }					
		}

        public void UpdateRenderable()
        {
            foreach (var b in beams)
            {
                b.renderable.Visible = Visible;
            }
            // Hidden beams only update the visibility flags; sparks and glow stay unchanged.
            if (!Visible)
                return;
			
            // The red spark set is used for player index 1 or a single-player level, and the blue
            // set otherwise.
            int spritePlayerOffset = playerIndex == 1 || level.Players.Length == 1 ? ParticleIndex.PlayerBeamHitIndex : ParticleIndex.PlayerBeamHitBlueIndex;
            if (beams[0].beamHit != null)
			{
				beams[0].beamHit.SpriteIndex = beamSpriteIndices[beamSprite] + spritePlayerOffset;
                // Places the hit spark at the strand's nearest-hit parameter, which is the end of
                // the beam when nothing was hit.
                beams[0].beamHit.Position = BezierCurve.EvaluateQuintic(beams[0].polynomial, beams[0].nearestT);
				// Main spark scale grows from 0.19 at SizeValue 0 to 1 at full charge; the side
				// sparks use 0.4*SizeValue.
				beams[0].beamHit.Scale = 0.19f + 0.81f*SizeValue;
			}

            if (beams[1].beamHit != null)
			{
                beams[1].beamHit.SpriteIndex = beamSpriteIndices[beamSprite] + spritePlayerOffset;
                beams[1].beamHit.Position = BezierCurve.EvaluateQuintic(beams[1].polynomial, beams[1].nearestT);
                beams[1].beamHit.Scale = 0.4f * SizeValue;
			}
            if (beams[2].beamHit != null)
            {
                beams[2].beamHit.SpriteIndex = beamSpriteIndices[beamSprite] + spritePlayerOffset;
                beams[2].beamHit.Position = BezierCurve.EvaluateQuintic(beams[2].polynomial, beams[2].nearestT);
                beams[2].beamHit.Scale = 0.4f * SizeValue; ;
            }

            beamSprite = (beamSprite + 1) % 4;
            

			var glowEffect = new Vector4(3.0f, 3.0f, 3.0f, 0);
			glowEffect.X = Math.Min(1, 10/3)*8;

            // Red-side players glow in X with strain tinting Y and Z; the other player glows in Z
            // with strain in X.
            if (playerIndex == 1 || level.Players.Length == 1)
            {
                glowEffect.X = Math.Max(glowEffect.X, strain * 3);
                glowEffect.Y = strain * 3;
                glowEffect.Z = strain * 3;
            }
            else
            {
                glowEffect.Z = glowEffect.X;
                glowEffect.Y = Math.Max(glowEffect.Z * .3f, strain * 3);
                glowEffect.X = strain * 3;
            }

            // Higher strain gives a smaller oddsNormal for the random full-white flash test; 0
            // means no flash, and 0.99 or more also raises the flash colour to 10.
            int oddsNormal = 0;
            float colorMax = 8.0f;
            if (strain >= 0.99)
            {
                colorMax = 10f;
                oddsNormal = 1;
            }
            else if (strain > 0.75)
            {
                oddsNormal = 5;
            }
            else if(strain > 0.4)
            {
                oddsNormal = 10;
            }

            if (oddsNormal != 0 && rand.NextInt(oddsNormal) == 0)
            {
                glowEffect.X = glowEffect.Y = glowEffect.Z = colorMax;
                glowEffect.W = 1;
            }

            // Strain widens the beam quadratically and more at low charge: strain 1 gives 3.5x at
            // SizeValue 0 and 2x at SizeValue 1. The widened radius is kept in the field until
            // GenerateRunningValues recomputes it.
            float strainSquaredMultiplier = 2.5f - 1.5f * SizeValue;
            var strainMul = 1 + strain * strain * (strainSquaredMultiplier);
            radius *= strainMul;
            foreach (var b in beams)
            {
                if (b.beamHit != null)
                {
                    b.beamHit.Scale *= strainMul;
                }
            }

            // Texture blend rises from 0 to 1 as SizeValue goes from 0 to 0.2 and stays at 1 above
            // that.
            float texLerp = SizeValue > 0.2f ? 1 : (SizeValue / 0.2f);
            // Side strands use a radius of 0.24*SizeValue with jitter that only applies while
            // SizeValue is above 0.
            float warmupValue = (data[1].Radius * 0.4f) * SizeValue + (SizeValue > 0 ? 0.03f * (rand.NextFloat() * 2 - 1) : 0);

            beams[0].SetRenderableData(radius, data[0].Tex, data[1].Tex, texLerp, glowEffect);
            beams[1].SetRenderableData(warmupValue, data[1].Tex, data[1].Tex, texLerp, glowEffect);
            beams[2].SetRenderableData(warmupValue, data[1].Tex, data[1].Tex, texLerp, glowEffect);
        }

        /// <summary>
        /// Runs after all TestCollision calls. While the locked target is still seen, strands
        /// without their own hit report it, keeping the nearest index reset by InitFrame.
        /// </summary>
        public void EndCollisions()
        {
            foreach( var b in beams )
            {

                if (LockedCollision != null && foundLockedEnemyThisTick)
                {
                    if (b.nearestEnemyCollision == null)
                    {
                        b.nearestEnemyCollision = LockedCollision;
                    }
                }
            }

            for( int i = 0; i < 3; ++i )
            {
                NearestEnemyCollisions[i] = beams[i].nearestEnemyCollision;
                NearestEnemyCollisionIndices[i] = beams[i].nearestEnemyCollisionIndex;
            }

        }

        /// <summary>
        /// Releases a lock that was not seen this tick, then, while active, locks onto the main
        /// strand's nearest hit if its DamageMultiplier is positive.
        /// </summary>
        public void EndTick()
        {
            if (!Active)
            {
                for (int i = 0; i < 3; i++)
                {
                    beams[i].nearestEnemyCollision = null;
                    NearestEnemyCollisions[i] = null;
                }
            }

			if( LockedCollision != null && !foundLockedEnemyThisTick )
			{
				LockedCollision = null;
			}
			if(Active && LockedCollision == null && beams[0].nearestEnemyCollision != null && beams[0].nearestEnemyCollision.DamageMultiplier > 0 )
            {
                LockedCollision = beams[0].nearestEnemyCollision;
                foundLockedEnemyThisTick = true;
                lockedPosition = Vector3.Transform(LockedCollision.BeamCenterOffset + LockedCollision.Center, LockedCollision.Transform);
            }
        }

		/// <summary>
		/// Idle state, left for On as soon as Active is set.
		/// </summary>
		[State]
		private void Off(StateInfo info)
		{
			info.AddTransition("On", () => Active);

			// Entering Off clears strain, Active and the lock, and returns the hit sparks only if
			// they were taken, which Visible records.
			info.OnBegin = () =>
			{
                beams[0].BlendT = 1;
                beams[1].BlendT = 1;
                beams[2].BlendT = 1;

				strain = 0;
				Active = false;
				LockedCollision = null;
				if (Visible)
				{
					foreach (var b in beams)
					{
						level.ReturnParticle(b.beamHit);
						b.beamHit = null;
					}
				}
                Visible = false;
			};
		}

		/// <summary>
		/// Entered from LockedOn at peak strain. It holds the radius captured on entry and full
		/// strain for one unit of dt, then returns to On.
		/// </summary>
		[State]
		private void FlashingOff(StateInfo info)
		{
			float countdown = 0;
			float flashRadius = 0;
			info.AddTransition("On", () => countdown <= 0);

			info.OnBegin = () =>
			{
                beams[0].BlendT = 1;
                beams[1].BlendT = 1;
                beams[2].BlendT = 1;
				countdown = 1;
				flashRadius = radius;
			};

			info.OnTick = dt =>
			{
				radius = flashRadius;
				strain = 1;
				countdown -= dt;
			};

			// Leaving clears strain and the lock, so On does not switch straight back to LockedOn.
			info.OnEnd = () =>
			{
				strain = 0;
				LockedCollision = null;
			};
		}

        /// <summary>
        /// Free-firing state: strands run 40 units forward with wobble and switch to LockedOn once
        /// a lock exists.
        /// </summary>
        [State]
        private void On(StateInfo info)
        {
            info.AddTransition("Off", () => !Active);
            info.AddTransition("LockedOn", () => Locked);

            info.OnBegin = () =>
            {
                // The first show takes a spark per strand with random rotation and restarts
                // charging from 0; a spark may be null when the level gives none.
                if (!Visible)
                {
                    Visible = true;
                    foreach( var b in beams )
                    {
                        b.beamHit = level.GetParticle();
                        if (b.beamHit != null)
                        {
                            b.beamHit.Rotation = rand.NextFloat() * 2 * (float)Math.PI;
                        }
                    }
                    SizeValue = 0;
                    sizeTarget = 0;
                }
                strain = 0;
            };

            info.OnTick = dt =>
            {
                GenerateRunningValues();

                // Wobble amplitude, interpolated from SizeValue between 2 and 6.5.
                float beamRad = Interpolation.SmoothEnd(2, 6.5f, SizeValue);
                {
                    // Base shape is a straight chord from the ship to 40 ahead offset by yTarget.
                    // P4 is its midpoint, P2 the quarter point flattened to the ship's height, and
                    // P1 and P3 the midpoints around P2.
                    beams[2].CurrPolynomial[0] = beams[1].CurrPolynomial[0] = beams[0].CurrPolynomial[0] = shipPosition;
                    beams[2].CurrPolynomial[5] = beams[1].CurrPolynomial[5] = beams[0].CurrPolynomial[5] = shipPosition + new Vector3(40, 1*yTarget, 0);
                    beams[2].CurrPolynomial[4] = beams[1].CurrPolynomial[4] = beams[0].CurrPolynomial[4] = (beams[0].CurrPolynomial[0] + beams[0].CurrPolynomial[5]) * .5f;
                    beams[2].CurrPolynomial[2] = beams[1].CurrPolynomial[2] = beams[0].CurrPolynomial[2] = (beams[0].CurrPolynomial[0] + beams[0].CurrPolynomial[4]) * .5f;

                    beams[2].CurrPolynomial[2].Y = beams[1].CurrPolynomial[2].Y = beams[0].CurrPolynomial[2].Y = beams[2].CurrPolynomial[0].Y;
                    beams[2].CurrPolynomial[1] = beams[1].CurrPolynomial[1] = beams[0].CurrPolynomial[1] = (beams[0].CurrPolynomial[0] + beams[0].CurrPolynomial[2]) * .5f;
                    beams[2].CurrPolynomial[3] = beams[1].CurrPolynomial[3] = beams[0].CurrPolynomial[3] = (beams[0].CurrPolynomial[2] + beams[0].CurrPolynomial[4]) * .5f;

                    // Main strand wobble uses the raw phase with an extra 0.8 factor on every
                    // amplitude.
                    beams[0].CurrPolynomial[2].Y += 0.8f*beamRad*0.8f * (float)Math.Sin(angle);
                    beams[0].CurrPolynomial[3].Y += 0.4f*beamRad*0.8f * (float)Math.Sin(angle + Math.PI / 2);
                    beams[0].CurrPolynomial[4].Y += 0.2f*beamRad*0.8f * (float)Math.Sin(angle + Math.PI);

                    beams[0].CurrPolynomial[2].X += 0.5f*beamRad*0.8f * (float)Math.Sin(angle * 1.2f);
                    beams[0].CurrPolynomial[3].X += 0.6f*beamRad*0.8f * (float)Math.Sin(angle * 0.8f + Math.PI / 2);
                    beams[0].CurrPolynomial[4].X += 0.7f*beamRad*0.8f * (float)Math.Sin(angle * 1.09f + Math.PI);

                    // Side strand phases are shifted by SizeValue times a third and two thirds of
                    // a turn, so they coincide with each other at zero charge and spread as the
                    // beam charges.
                    float blendAngle = angle * Interpolation.SmoothBoth(1, 1, SizeValue) + SizeValue * 6.28319f / 3;
                    float blendAngle2 = angle * Interpolation.SmoothBoth(1, 1, SizeValue) + SizeValue * 6.28319f * 2 / 3;

                    beams[1].CurrPolynomial[2].Y += 0.8f * beamRad * (float)Math.Sin(blendAngle);
                    beams[1].CurrPolynomial[3].Y += 0.4f * beamRad * (float)Math.Sin(blendAngle + Math.PI / 2);
                    beams[1].CurrPolynomial[4].Y += 0.2f * beamRad * (float)Math.Sin(blendAngle + Math.PI);

                    beams[1].CurrPolynomial[2].X += 0.5f * beamRad * (float)Math.Sin(blendAngle * 1.2f);
                    beams[1].CurrPolynomial[3].X += 0.6f * beamRad * (float)Math.Sin(blendAngle * 0.8f + Math.PI / 2);
                    beams[1].CurrPolynomial[4].X += 0.7f * beamRad * (float)Math.Sin(blendAngle * 1.09f + Math.PI);

                    beams[2].CurrPolynomial[2].Y += 0.8f * beamRad * (float)Math.Sin(blendAngle2);
                    beams[2].CurrPolynomial[3].Y += 0.4f * beamRad * (float)Math.Sin(blendAngle2 + Math.PI / 2);
                    beams[2].CurrPolynomial[4].Y += 0.2f * beamRad * (float)Math.Sin(blendAngle2 + Math.PI);

                    beams[2].CurrPolynomial[2].X += 0.5f * beamRad * (float)Math.Sin(blendAngle2 * 1.2f);
                    beams[2].CurrPolynomial[3].X += 0.6f * beamRad * (float)Math.Sin(blendAngle2 * 0.8f + Math.PI / 2);
                    beams[2].CurrPolynomial[4].X += 0.7f * beamRad * (float)Math.Sin(blendAngle2 * 1.09f + Math.PI);
                }

                GeneratePolynomialData();
                GenerateOutParticles(dt);
            };
        }

        /// <summary>
        /// Locked state: strands bend from the ship to lockedPosition, easing in from the free
        /// shape.
        /// </summary>
        [State]
        private void LockedOn(StateInfo info)
        {
            // Peak strain goes to FlashingOff, and losing Active or the lock leaves the state.
            info.AddTransition("FlashingOff", () => strain >= 0.99);
            info.AddTransition("Off", () => !Active);
            info.AddTransition("On", () => !Locked);

            info.OnBegin = () =>
            {
                strain = 0;
                // After the swap, the last free shape is the blend origin; BlendT 0 starts the
                // ease toward the locked shape.
                beams[0].SwapPolynomials();
                beams[1].SwapPolynomials();
                beams[2].SwapPolynomials();
                beams[0].BlendT = beams[1].BlendT = beams[2].BlendT = 0;

            };

            info.OnTick = dt =>
            {
                foreach( var b in beams )
                {
                    // Small enemies snap to the locked shape; otherwise the blend gains 0.25 per
                    // unit dt, reaching 1 after 4 units.
                    if (LockedCollision.Owner.IsSmallEnemy)
                    {
                        b.BlendT = 1;
                    }
                    else
                    {
                        b.BlendT += 0.25f * dt;
                    }
                }

                GenerateRunningValues();

                float beamRad = Interpolation.SmoothBoth(1f, 3.5f, SizeValue);

                // Control points are spaced along the ship-to-target line at 0, 0.2, 0.4, 0.6, 0.7
                // and 1. P1 and P2 keep the ship's height and P3 and P4 rise 25% and 70% of the
                // way, so the beam leaves level and bends near the target.
                beams[2].CurrPolynomial[0] = beams[1].CurrPolynomial[0] = beams[0].CurrPolynomial[0] = shipPosition;
                beams[2].CurrPolynomial[1] = beams[1].CurrPolynomial[1] = beams[0].CurrPolynomial[1] = Vector3.Lerp(shipPosition, lockedPosition, 0.2f);
                beams[2].CurrPolynomial[2] = beams[1].CurrPolynomial[2] = beams[0].CurrPolynomial[2] = Vector3.Lerp(shipPosition, lockedPosition, 0.4f);
                beams[2].CurrPolynomial[3] = beams[1].CurrPolynomial[3] = beams[0].CurrPolynomial[3] = Vector3.Lerp(shipPosition, lockedPosition, 0.6f);
                beams[2].CurrPolynomial[4] = beams[1].CurrPolynomial[4] = beams[0].CurrPolynomial[4] = Vector3.Lerp(shipPosition, lockedPosition, 0.7f);
                beams[2].CurrPolynomial[5] = beams[1].CurrPolynomial[5] = beams[0].CurrPolynomial[5] = lockedPosition;

                beams[2].CurrPolynomial[1].Y = beams[1].CurrPolynomial[1].Y = beams[0].CurrPolynomial[1].Y = shipPosition.Y;
                beams[2].CurrPolynomial[2].Y = beams[1].CurrPolynomial[2].Y = beams[0].CurrPolynomial[2].Y = shipPosition.Y;
                beams[2].CurrPolynomial[3].Y = beams[1].CurrPolynomial[3].Y = beams[0].CurrPolynomial[3].Y = shipPosition.Y + 0.25f * (lockedPosition.Y - shipPosition.Y);
                beams[2].CurrPolynomial[4].Y = beams[1].CurrPolynomial[4].Y = beams[0].CurrPolynomial[4].Y = shipPosition.Y + 0.7f * (lockedPosition.Y - shipPosition.Y);

                beams[0].CurrPolynomial[2].Y += 0.6f * beamRad * 0.8f * (float)Math.Sin(angle);
                beams[0].CurrPolynomial[3].Y += 0.4f * beamRad * 0.8f * (float)Math.Sin(angle + Math.PI / 2);
                beams[0].CurrPolynomial[4].Y += 0.6f * beamRad * 0.8f * (float)Math.Sin(angle + Math.PI);

                float blendAngle = angle * Interpolation.SmoothBoth(1, 1, SizeValue) + SizeValue * 6.28319f / 3;
                float blendAngle2 = angle * Interpolation.SmoothBoth(1, 1, SizeValue) + SizeValue * 6.28319f * 2 / 3;

                beams[1].CurrPolynomial[2].Y += 0.6f * beamRad * (float)Math.Sin(blendAngle);
                beams[1].CurrPolynomial[3].Y += 0.4f * beamRad * (float)Math.Sin(blendAngle + Math.PI / 2);
                beams[1].CurrPolynomial[4].Y += 0.6f * beamRad * (float)Math.Sin(blendAngle + Math.PI);

                beams[2].CurrPolynomial[2].Y += 0.6f * beamRad * (float)Math.Sin(blendAngle2);
                beams[2].CurrPolynomial[3].Y += 0.4f * beamRad * (float)Math.Sin(blendAngle2 + Math.PI / 2);
                beams[2].CurrPolynomial[4].Y += 0.6f * beamRad * (float)Math.Sin(blendAngle2 + Math.PI);

                GeneratePolynomialData();
                GenerateOutParticles(dt);
            };

            info.OnEnd = () =>
            {
                LockedCollision = null;
            };
        }

        /// <summary>
        /// Emits a burst of 5 sparks each time accumulated dt passes 1; the leftover fraction
        /// carries into the next burst.
        /// </summary>
        private void GenerateOutParticles(float dt)
        {
            outParticleAccum += dt;
            if( outParticleAccum >= 1f )
            {
                // leave remainder for some interesting results
                outParticleAccum -= 1f;
            }
            else
            {
                return;
            }

            // Spark size grows linearly from 0.2 at zero charge to 0.4 at full charge, which
            // scales speed and particle size.
            float size = Interpolation.Linear(0.2f, 0.4f, SizeValue);
            float spawnMinSpeed = 1f * size * 0.7f;
            float spawnMaxSpeed = 1.5f * size * 0.7f;
            float baseParticleSize = 0.3f * size;
            for (int i = 0; i < 5; ++i)
            {
                // Spawn angle is 180±70 degrees; the X component of the spawn vector is then
                // negated when building dir.
                var angle = rand.NextFloat(-MathHelper.ToRadians(70), MathHelper.ToRadians(70)) + MathHelper.ToRadians(180);
                var speedFactor = rand.NextFloat(spawnMinSpeed, spawnMaxSpeed) + 1;
                var spawnVector = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                // With size 0.2 the speed factor is 1.14 to 1.21, giving maxSpeed of about 22.8 to
                // 24.2.
                float maxSpeed = speedFactor * 60f / 3;
                float particleSize = baseParticleSize * 6.2f;

                // generate the direction and velocity
                Vector3 right = new Vector3(1, 0, 0);
                Vector3 dirRight = new Vector3(-right.Y, right.X, 0);

                var dir = -spawnVector.X * right + spawnVector.Y * dirRight;
                angle = (float)Math.Atan2(dir.Y, dir.X);
                // Velocity direction repeats dir with its vertical part scaled by 0.7; the angle
                // from the unscaled dir sets the spin.
                dir = -spawnVector.X * right + spawnVector.Y * 0.7f * dirRight;

                // position
                var startPos = right * 0.05f + (spawnVector.Y * dirRight * 0.7f) * 0.4f - right * radius * 1.5f;

                // compute velocity accel
                Vector3 acceleration = -(spawnVector.Y * dirRight * 0.7f) * maxSpeed * 6;

                // The spark colour follows the same player rule as the hit sparks.
                bool useRedSpark = level.Players.Length == 1 || playerIndex == 1;
                level.SpawnParticle(beams[0].polynomial[0] + startPos,
                    dir * maxSpeed, acceleration,
                    new Vector2(maxSpeed/45 + particleSize, particleSize),
                    new Vector2(maxSpeed/60 + particleSize/1.5f, particleSize/1.5f),
                    0, -angle*3/60f, 1,
                    0, useRedSpark ? 72 : 74, 3, -1, 3);
            }
        }
    }
}
