/*
 * Brings the owner smoothly to a stop at the next path trigger and holds it there until
 * ResumePathMovement is called. It works by rewriting the Speed of the owner's PathFollowComponent
 * and the Scale of its PathAngleComponent. A state machine ticked from the enemy tick runs FlyIn,
 * then SlowDown once the trigger is within braking distance, then Wait, then SpeedUp back into
 * FlyIn. The cruise speed and angle scale are captured on the first FlyIn tick and restored when
 * SpeedUp ends and when FlyIn is entered again.
 */
using System;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	public class PathPause : Component {
		readonly int SlowdownTicks;
		readonly int SpeedupTicks;
		bool resumePathMovement;

		StateMachine machine;

		PathFollowComponent pathFollow;
		PathAngleComponent pathAngle;
		public ComponentTrigger OnPathPaused;
		float angleScale;
		float slowdownDistance;
		/// <summary>
		/// Cruise speed captured from the path follower; the slowdown and speedup curves are scaled
		/// by it.
		/// </summary>
		float Speed;

		public override void Reset() {
			machine.Reset();
			resumePathMovement = false;
		}

		public PathPause(ComponentEnemy e, int slowdownTicks, int speedupTicks) : base(e) {
			SlowdownTicks = slowdownTicks;
			SpeedupTicks = speedupTicks;

			machine = new StateMachine(this, "FlyIn");

			e.OnTick += (dt) => {
				machine.Tick(dt);
			};
			e.OnKill += () => {
				machine.State = "Nothing";
				pathFollow.Speed = 0;
			};
		}

		[State]
		void Nothing(StateInfo info) { }

		[State]
		void FlyIn(StateInfo info) {
			info.AddTransition("SlowDown", () => {
				// Stays false until the first FlyIn tick has found the path follower.
				return pathFollow != null ? Entity.Path.DistanceToNextTrigger(pathFollow.PathT) < slowdownDistance : false;
			});
			info.OnBegin = () => {
				if (pathFollow != null)
					pathFollow.Speed = Speed;
				if (pathAngle != null)
					pathAngle.Scale = angleScale;
			};
			info.OnTick = (dt) => {
				if (pathFollow == null) {
					pathFollow = GetFirstOwnerComponent<PathFollowComponent>();
					pathAngle = GetFirstOwnerComponent<PathAngleComponent>();

					Speed = pathFollow.Speed;
					if (pathAngle != null) {
						angleScale = pathAngle.Scale;
					}
					// The braking distance equals the area under the cosine slowdown curve; for
					// example, Speed 0.2 over 60 ticks needs 6 units.
					slowdownDistance = (Speed * SlowdownTicks / 2.0f);
				}
			};
		}

		[State]
		void SlowDown(StateInfo info) {
			float t = 0;
			float totalDistance = 0;
			info.AddTransition("Wait", () => {
				return t >= SlowdownTicks;
			});
			info.OnBegin = () => {
				t = 0;
				totalDistance = 0;
			};
			info.OnTick = (dt) => {
				t += dt;
				if (t > SlowdownTicks) t = SlowdownTicks;
				float D = SlowdownTicks;
				// This is the cumulative distance travelled since the slowdown
				// began; its rate Speed*(1+cos(pi*t/D))/2 falls from Speed to 0, covering
				// Speed*D/2 in all.
				float coveredDistance = Speed * (D * (float)System.Math.Sin((float)System.Math.PI * t / D) + (float)System.Math.PI * t) / (2 * (float)System.Math.PI);
				// Dividing this tick's increment by dt makes the follower, which moves Speed times
				// dt, cover exactly the curve's increment.
				float travel = coveredDistance - totalDistance;
				totalDistance = coveredDistance;
				pathFollow.Speed = travel / dt;
				if (pathAngle != null) {
					// The roll scale eases to zero alongside the speed, so the owner levels out as
					// it stops.
					pathAngle.Scale = Interpolation.SmoothEnd(angleScale, 0, t / D);
				}
			};
			info.OnEnd = () => {
				pathFollow.Speed = 0;
				if(pathAngle != null) {
					pathAngle.Scale = 0;
				}
			};
		}

		public void ResumePathMovement() {
			resumePathMovement = true;
		}

		[State]
		void Wait(StateInfo info) {
			info.OnBegin = () => {
				if (OnPathPaused != null) {
					OnPathPaused();
				}
			};
			info.OnTick = (dt) => {
				// The flag is consumed here, so a ResumePathMovement call made before Wait is
				// reached takes effect on Wait's first tick.
				if (resumePathMovement) {
					resumePathMovement = false;
					machine.State = "SpeedUp";
				}
			};
		}

		[State]
		void SpeedUp(StateInfo info) {
			float t = 0;
			float totalDistance = 0;
			info.AddTransition("FlyIn", () => {
				return t >= SpeedupTicks;
			});
			info.OnBegin = () => {
				t = 0;
				totalDistance = 0;
			};
			info.OnTick = (dt) => {
				t += dt;
				if (t > SpeedupTicks) 
					t = SpeedupTicks;
				float D = SpeedupTicks;
				// Mirrors the slowdown: the rate Speed*(1-cos(pi*t/D))/2 rises from 0 to Speed,
				// again covering Speed*D/2 in all.
				float coveredDistance = Speed * (D * -(float)System.Math.Sin((float)System.Math.PI * t / D) + (float)System.Math.PI * t) / (2 * (float)System.Math.PI);
				float travel = coveredDistance - totalDistance;
				totalDistance = coveredDistance;
				pathFollow.Speed = travel;
				if(pathAngle != null) {
					pathAngle.Scale = Interpolation.SmoothEnd(0, angleScale, t / D);
				}
			};
			info.OnEnd = () => {
				// Restores the captured cruise speed and angle scale exactly, so any rounding from
				// the curve does not carry into FlyIn.
				pathFollow.Speed = Speed;
				if (pathAngle != null) {
					pathAngle.Scale = angleScale;
				}
			};
		}
	}
}
