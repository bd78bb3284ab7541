/*
 * An enemy drone that moves along X at MoveSpeed each tick and takes its height and depth from
 * that X, with the height mirrored by the sign of its starting Y. While ShouldFire is set, it runs
 * a straight beam only inside a fixed X range. Its components are registered in the constructor
 * before FinishRegistration. Its starting position is applied when creation finishes, and it is
 * neither scored nor small.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Math;
using ProcyonPlatform.Math;
using System;
namespace DallaLio.Game.Enemies
{
	[Entity(EntityType.Enemy)]
	public class Boss5Shooter : ComponentEnemy
	{
		private const float MinX = -22f;
		private const float MaxX = 18f;
		private const float MinFireX = -22f;
		private const float MaxFireX = 14f;

		private bool shouldFire;

		/// <summary>
		/// YScale is set from the sign of InitialPos.Y when creation finishes, so it is -1, 0 or 1.
		/// A zero starting Y keeps the height at zero.
		/// </summary>
		private float YScale = 1f;

		public override bool IsSmallEnemy
		{
			get
			{
				return false;
			}
		}

		public override bool Scored
		{
			get
			{
				return false;
			}
		}

		public int ChargeTime
		{
			get;
			set;
		}

		public Vector2 FireDirection
		{
			get;
			set;
		}

		public float MoveSpeed
		{
			get;
			set;
		}

		protected override void ResetInternal()
		{
		}

		public bool ShouldFire
		{
			get
			{
				return this.shouldFire;
			}
			// Turning firing off stops a running beam at once. Turning it on starts nothing until
			// a tick finds X inside the firing range.
			set
			{
				this.shouldFire = value;
				StraightBeamShot beamShot = base.GetFirstComponent<StraightBeamShot>();
				if (!this.shouldFire && beamShot.Active)
				{
					beamShot.StopShot();
				}
			}
		}

		public Vector2 InitialPos
		{
			get;
			set;
		}

		public bool ShouldCorrect
		{
			get;
			set;
		}

		public Boss5Shooter(IRenderer renderer, ILoader content)
		{
			this.ChargeTime = 30;
			this.FireDirection = new Vector2(0f, -1f);
			base.RegisterComponent<Positionable>(new Positionable(this));
			this.OnFinishCreation += new ComponentEnemy.FinishCreationDelegate(delegate
			{
				base.GetFirstComponent<Positionable>().Position = this.InitialPos;
				this.YScale = System.Math.Sign(this.InitialPos.Y);
			});
			this.OnTick += new ComponentEnemy.TickDelegate(delegate(float dt)
			{
				Positionable positionable = base.GetFirstComponent<Positionable>();
				float newX = positionable.Position3.X + this.MoveSpeed * dt;
				if (this.ShouldCorrect)
				{
					// With ShouldCorrect, X wraps by 40, the width from MinX to MaxX. A move to
					// 18.5 lands at -21.5, and -22.5 becomes 17.5.
					if (newX < MinX)
					{
						newX += 40f;
					}
					if (newX > MaxX)
					{
						newX -= 40f;
					}
				}
				// Height and depth depend only on the new X, so the drone follows the same fixed
				// curve wherever it enters.
				float y = this.YScale * Interpolation.MapSmoothBothOut(11f, 3f, 7.41f, 13.65f, newX);
				float z = Interpolation.MapSmoothBothOut(11f, 8.5f, 0.91f, 0f, newX);
				positionable.Position3 = new Vector3(newX, y, z);
				StraightBeamShot beamShot = base.GetFirstComponent<StraightBeamShot>();
				if (this.ShouldFire)
				{
					// Outside -22..14 the beam is stopped on every tick. Inside, a beam starts
					// only when none is active: red when FireDirection points toward negative Y
					// (the default 0,-1), white otherwise.
					if (positionable.Position3.X >= MinFireX && positionable.Position3.X <= MaxFireX)
					{
						if (!beamShot.Active)
						{
							beamShot.BeginShot((this.FireDirection.Y < 0f) ? BeamColor.Red : BeamColor.White, new Vector2(-0.7f, 0f), new Vector2(-40f, 0f), this.ChargeTime, 10000000, 1.5f, false, false);
						}
					}
					else
					{
						beamShot.StopShot();
					}
				}
				positionable.Forward = this.FireDirection;
			});
			base.RegisterComponent<ConstantRoll>(new ConstantRoll(this, 0.05f));
			base.RegisterComponent<StandardTransform>(new StandardTransform(this));
			base.RegisterComponent<StraightBeamShot>(new StraightBeamShot(this));
			base.RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/Boss5-Drone")));
			base.RegisterComponent<SimpleExplosionDeath>(new SimpleExplosionDeath(this, 1.2f, 2.2f));
			this.FinishRegistration();
		}
	}
}
