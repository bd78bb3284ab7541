/*
 * Moves the owner from its current position to a given target over a set number of ticks with
 * eased interpolation. A state machine ticked from the enemy's tick event drives the move.
 * Activate records the start point and enters MoveTo, and Moving is set while that state runs. On
 * arrival the machine drops back to Nothing and OnPointReached fires.
 */
using System;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	public class MovePointMovement : Component {
		public bool Moving;

		public ComponentTrigger OnPointReached;
		StateMachine machine;
		Positionable pos;
		Vector2 Origin;
		Vector2 Target;
		int Ticks;

		/// <summary>
		/// Origin is read from the owner's Positionable at call time, so each move starts from
		/// wherever the owner currently is.
		/// </summary>
		public void Activate(Vector2 target, int ticks) {
			this.Origin = GetFirstOwnerComponent<Positionable>().Position;
			this.Target = target;
			this.Ticks = ticks;
			machine.State = "MoveTo";
		}

		public override void Reset() {
			machine.Reset();
		}

		public MovePointMovement(ComponentEnemy e) : base(e) {
			machine = new StateMachine(this, "Nothing");
			pos = GetFirstOwnerComponent<Positionable>();

			e.OnTick += (dt) => {
				machine.Tick(dt);
			};
			e.OnKill += () => {
				machine.State = "Nothing";
			};
		}

		[State]
		void Nothing(StateInfo info) { }

		[State]
		void MoveTo(StateInfo info) {
			float tick = 0;
			info.OnBegin = () => {
				tick = 0;
				Moving = true;
			};
			info.OnTick = (dt) => {
				tick += dt;
				// lt runs from 0 to 1 over Ticks and is eased by SmoothBoth; for example, Ticks 60
				// at tick 30 gives 0.5.
				float lt = tick / Ticks;
				pos.Position = Vector2.Lerp(Origin, Target, DallaLio.Math.Interpolation.SmoothBoth(lt));
				// The state is switched to Nothing before the trigger fires, so a handler that
				// calls Activate to chain another move is not overwritten by that switch.
				if (tick >= Ticks) {
					machine.State = "Nothing";
					if (OnPointReached != null) {
						OnPointReached();
					}
				}
			};
			info.OnEnd = () => {
				Moving = false;
			};
		}
	}
}
