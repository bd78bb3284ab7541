/*
 * Rolls the owner into turns by setting its Roll each tick from the path follower's
 * PathAcceleration times Scale, capped in magnitude at maxRadians. Scale can be changed at
 * runtime, and Reset restores the constructor's turn scale.
 */
using System;
using System.Linq;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	class PathAngleComponent : Component {
		public float Scale { get; set; }
		float initialScale;

		public override void Reset() {
			Scale = initialScale;
		}

		public PathAngleComponent(ComponentEnemy e, float turnScale, float maxRadians) : base(e) {
			initialScale = turnScale;
			Reset();
			e.OnTick += (dt) => {
				var pos = GetOwnerComponent<Positionable>(0);
				var path = GetOwnerComponent<PathFollowComponent>(0);

				//Scale PathAcceleration by the turn scale, then clamp by maxRadians
				var ang = path.PathAcceleration * Scale;
				// Keeps the sign while limiting the size: with maxRadians 0.5, a raw value of -0.8
				// becomes -0.5 and 0.3 stays 0.3.
				ang = System.Math.Sign(ang) * System.Math.Min(System.Math.Abs(ang), maxRadians);
				pos.Roll = ang;
			};
		}
	}
}
