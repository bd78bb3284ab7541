/*
 * Holds the owner at a fixed position and swings its facing between a closed and an open angle,
 * easing over set tick counts. A state machine ticked from the enemy tick updates angle. The tick
 * handler then writes Position, and a forward vector rotated from (-1, 0) by angle, to the owner
 * on every tick, even while idle. Open and Close start a swing, and OnOpened or OnClosed fires
 * when it completes.
 */
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	public class OpenCloseMovement : Component {
		public ComponentTrigger OnOpened;
		public ComponentTrigger OnClosed;

		readonly bool StartOpen;
		readonly float OpenAngle;
		readonly float ClosedAngle;
		readonly Vector2 Position;
		readonly int OpenDuration;
		readonly int ClosedDuration;
		float angle;
		StateMachine machine;

		public override void Reset() {
			machine.Reset();
			angle = StartOpen ? OpenAngle : ClosedAngle;
		}

		public OpenCloseMovement(ComponentEnemy e, Vector2 position, float closedAngle, float openAngle, int openDuration, int closedDuration, bool startOpen) : base(e) {
			OpenAngle = openAngle;
			// The constructor starts angle at the closed angle whatever startOpen is; only Reset
			// applies StartOpen.
			ClosedAngle = angle = closedAngle;
			Position = position;
			OpenDuration = openDuration;
			ClosedDuration = closedDuration;
			StartOpen = startOpen;
			machine = new StateMachine(this, "Nothing");
			e.OnTick += (dt) => {
				machine.Tick(dt);
				var pos = GetFirstOwnerComponent<Positionable>();
				pos.Position = Position;
				pos.Forward = Vector2.Rotate(new Vector2(-1, 0), angle);
			};
			e.OnKill += () => {
				machine.State = "Nothing";
			};
		}

		public void Open() {
			machine.State = "Opening";
		}
		public void Close() {
			machine.State = "Closing";
		}

		[State]
		void Nothing(StateInfo info) { }

		[State]
		void Opening(StateInfo info) {
			float tick = 0;
			info.OnBegin = () => {
				tick = 0;
			};
			info.OnTick = (dt) => {
				tick += dt;
				// The swing is computed from ClosedAngle rather than the current angle, so calling
				// Open partway through a Close jumps back to ClosedAngle.
				var lt = tick / OpenDuration;
				angle = Interpolation.SmoothBoth(ClosedAngle, OpenAngle, lt);
				if (tick >= OpenDuration) {
					// Snaps to the exact end angle, since the last tick can overshoot the duration
					// and push lt past 1.
					angle = OpenAngle;
					if (OnOpened != null) {
						OnOpened();
					}
					machine.State = "Nothing";
				}
			};
		}

		[State]
		void Closing(StateInfo info) {
			float tick = 0;
			info.OnBegin = () => {
				tick = 0;
			};
			info.OnTick = (dt) => {
				tick += dt;
				var lt = tick / ClosedDuration;
				angle = Interpolation.SmoothBoth(OpenAngle, ClosedAngle, lt);
				if (tick >= ClosedDuration) {
					angle = ClosedAngle;
					if (OnClosed != null) {
						OnClosed();
					}
					machine.State = "Nothing";
				}
			};
		}
	}
}
