/*
 * Advances the owner along its entity path at Speed per tick, writing the position, and optionally
 * the tangent as forward, to its Positionable. If EndSlowdownTicks is nonzero when creation
 * finishes, a path time is precomputed from which an eased slowdown brings speed to zero. Over
 * that many ticks the owner then jumps to the path's end. PathTangent, PathAcceleration and PathT
 * are exposed for other components to read.
 */
using System;
using DallaLio.Math;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	public class PathFollowComponent : Component {
		ComponentProperty<float> SideOffset;

		public float Speed { get; set; }
		public float EndSlowdownTicks;
		public ComponentTrigger OnPathEnd;
		public ComponentTrigger OnTriggered;
		public Vector2 PathTangent;
		public float PathAcceleration {
			get { return pathAcceleration; }
		}
		/// <summary>
		/// A huge sentinel that pathT does not reach, so no slowdown happens unless creation
		/// replaces it.
		/// </summary>
		float slowdownT = 1e9f;
		Vector2 pathPosition;
		float pathAcceleration;
		float pathT = 0;
		public float PathT {
			get { return pathT; }
		}
		float tick = 0;
		float distance = 0;
		readonly float initialSpeed;

		public override void Reset() {
			Speed = initialSpeed;
			EndSlowdownTicks = 0;
			slowdownT = 1e11f;
			pathPosition = new Vector2();
			PathTangent = new Vector2();
			pathAcceleration = 0;
			pathT = 0;
			tick = 0;
			distance = 0;
		}

		public PathFollowComponent(ComponentEnemy e, float initialSpeed) : this(e, initialSpeed, true) { 
		}

		public PathFollowComponent(ComponentEnemy e, float initialSpeed, bool useTangent) : base(e) {
			SideOffset = Entity.RegisterProperty<float>("SideOffset", 0.0f);
			this.initialSpeed = initialSpeed;
			Reset();
			e.OnTick += (dt) => {
				if (Entity.Path == null) return;
				// Returning once the end is reached means OnPathEnd fires only on the tick the end
				// is first reached.
				if (pathT >= Entity.Path.MaxPathTime) return;

				if (Speed == 0) return;

				if (pathT < slowdownT) {
					pathT = Entity.Path.Move(pathT, Speed * dt, SideOffset.Value, out pathPosition, out PathTangent, out pathAcceleration);
				} else {
					int oldTick = (int)tick;
					tick += dt;
					int newTick = (int)tick;
					// Speed itself is left unchanged; the eased rate is integrated into a distance
					// measured from slowdownT, so every position in the slowdown is taken relative
					// to that fixed point.
					var easedSpeed = DallaLio.Math.Interpolation.SmoothBoth(Speed, 0, tick / EndSlowdownTicks);
					distance += easedSpeed * dt;
					pathT = Entity.Path.Move(slowdownT, distance, SideOffset.Value, out pathPosition, out PathTangent, out pathAcceleration);
					// When the whole-tick count steps onto EndSlowdownTicks, pathT is forced to
					// MaxPathTime so OnPathEnd fires even if the eased distance falls short of the
					// end.
					if (oldTick != newTick && newTick == EndSlowdownTicks) {
						pathT = Entity.Path.MaxPathTime;
					}
				}

				if (Entity.Path.WasTriggered() && OnTriggered != null) {
					OnTriggered();
				}
				if (pathT >= Entity.Path.MaxPathTime) {
					if (OnPathEnd != null) { 
						OnPathEnd();
					}
				}
				var pos = GetOwnerComponent<Positionable>(0);
				pos.Position = pathPosition;
				if (useTangent) {
					pos.Forward = PathTangent;
				}
			};
			e.OnKill += () => {
				Speed = 0;
			};
			e.OnFinishCreation += () => {
				if (EndSlowdownTicks != 0) {
					float totalDist = 0;
					// Sums the eased per-tick speed to get the slowdown distance; for example, 3
					// ticks sum the eased values at 0, 1/3 and 2/3. The path time that far before
					// the end becomes the switch point.
					for (int i = 0; i < EndSlowdownTicks; i++) {
						totalDist += Interpolation.SmoothBoth(Speed, 0, i / EndSlowdownTicks);
					}

					slowdownT = Entity.Path.FindTAtDistanceFromEnd(totalDist);
				}
			};
		}
	}
}
