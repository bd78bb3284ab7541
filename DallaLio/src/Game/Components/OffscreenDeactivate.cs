/*
 * Deactivates the owning enemy once its position leaves a fixed box of plus or minus 23 by plus or
 * minus 14, widened by slop on every side. The check only runs while Active is set, and Reset
 * clears Active.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	public class OffscreenDeactivate : Component {
		public bool Active { get; set; }

		public override void Reset() {
			Active = false;
		}

		public OffscreenDeactivate(ComponentEnemy e, float slop) : base(e) {
			e.OnTick += (dt) => {
				if(Active) {
					var pos = GetFirstOwnerComponent<Positionable>();
					if(pos.Position.X < -23f - slop || pos.Position.X > 23f + slop || pos.Position.Y < -14f - slop || pos.Position.Y > 14f + slop) {
						e.Active = false;
					}
				}
			};
		}
	}
}
