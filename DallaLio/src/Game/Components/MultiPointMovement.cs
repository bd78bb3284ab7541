/*
 * Moves the owner through the control points of its entity path one segment at a time, using a
 * state machine ticked from the enemy's tick event. The first segment is flown in with an
 * ease-out. After each segment the machine waits in Nothing until Continue is called. The segment
 * ending at the last point is flown with an ease-in, and then the entity is deactivated.
 * currentPoint indexes the start of the current segment and is shared by all movement states.
 */
using System;
using System.Collections.Generic;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	public class MultiPointMovement : Component {
		public ComponentTrigger OnPointReached;
		readonly int FlyInTicks;
		readonly int SpacingTicks;
		readonly int FlyOutTicks;
		StateMachine machine;
		Positionable pos;
		/// <summary>
		/// Filled from the path's control points when creation finishes; MoveIn reads indices 0 and
		/// 1 on its first tick, so the path needs at least two points.
		/// </summary>
		List<Vector2> positions = new List<Vector2>();
		int currentPoint;

		public override void Reset() {
			machine.Reset();
			currentPoint = 0;
		}

		public MultiPointMovement(ComponentEnemy e, int flyInTicks, int spacingTicks, int flyOutTicks) : base(e) {
			FlyInTicks = flyInTicks;
			SpacingTicks = spacingTicks;
			FlyOutTicks = flyOutTicks;

			machine = new StateMachine(this, "MoveIn");
			pos = GetFirstOwnerComponent<Positionable>();

			Reset();

			e.OnFinishCreation += () => {
				positions = new List<Vector2>(Entity.Path.ControlPoints);
			};
			e.OnTick += (dt) => {
				machine.Tick(dt);
			};
			e.OnKill += () => {
				machine.State = "Nothing";
			};
		}

		public void Continue() {
			// On the second-to-last index, the next segment ends at the final point and is flown
			// out. For example, with 5 points, segment 0-1 uses MoveIn, segments 1-2 and 2-3 use
			// Moving, and segment 3-4 uses FlyOut.
			if (currentPoint == positions.Count - 2) {
				machine.State = "FlyOut";
			} else {
				machine.State = "Moving";
			}
		}

		[State]
		void Nothing(StateInfo info) { }

		/// <summary>
		/// The trigger fires before currentPoint advances, so handlers still see the index of the
		/// segment just finished; the machine then parks until Continue.
		/// </summary>
		void Reached() {
			if (OnPointReached != null) {
				OnPointReached();
			}
			currentPoint++;
			machine.State = "Nothing";
		}
		[State]
		void MoveIn(StateInfo info) {
			float tick = 0;
			info.OnBegin = () => {
				tick = 0;
			};
			info.OnTick = (dt) => {
				tick += dt;
				float lt = tick / FlyInTicks;
				pos.Position = Vector2.Lerp(positions[currentPoint], positions[currentPoint + 1], DallaLio.Math.Interpolation.SmoothEnd(lt));
				if(tick >= FlyInTicks) {
					Reached();
				}
			};
		}

		[State]
		void Moving(StateInfo info) {
			float tick = 0;
			info.OnBegin = () => {
				tick = 0;
			};
			info.OnTick = (dt) => {
				tick += dt;
				float lt = tick / SpacingTicks;
				pos.Position = Vector2.Lerp(positions[currentPoint], positions[currentPoint + 1], DallaLio.Math.Interpolation.SmoothBoth(lt));
				if(tick >= SpacingTicks) {
					Reached();
				}
			};
		}

		[State]
		void FlyOut(StateInfo info) {
			float tick = 0;
			info.OnBegin = () => {
				tick = 0;
			};
			info.OnTick = (dt) => {
				tick += dt;
				float lt = tick / FlyOutTicks;
				pos.Position = Vector2.Lerp(positions[currentPoint], positions[currentPoint + 1], DallaLio.Math.Interpolation.SmoothStart(lt));
				if(tick >= FlyOutTicks) {
					// FlyOut never calls Reached, so currentPoint stays on the last segment and
					// the entity is deactivated instead.
					Entity.Active = false;
				}
			};
		}
	}
}
