/*
 * Plays a death sequence for an enemy. On kill it emits one shockwave and disables every collision
 * controller of the owner. Later ticks then set off waves of random explosions around the owner,
 * then a final blast, then a cooldown before the entity is deactivated. All timing counts whole
 * ticks crossed by the accumulated float t. Reset restores the counters so the sequence can run
 * again.
 */
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components {
	public class MultiExplosion : Component {
		SmallRandom rand = SmallRandom.Unique();

		bool started;
		float t;
		int waveCount;
		int cooldown;
		readonly int cooldownInit;
		readonly int numWaves;

		/// <summary>
		/// Shorthand constructor with zero offset and a shock tilt of 1.
		/// </summary>
		public MultiExplosion(ComponentEnemy e, int numWaves, int explosionsPerWave, int delayBetween, int cooldown, float explosionRangeX, float explosionRangeY, float minNormal, float maxNormal, float minLast, float maxLast, float shockOut, float shockIn, int shockTime) :
			this(e, Vector2.Zero, 1, numWaves, explosionsPerWave, delayBetween, cooldown, explosionRangeX, explosionRangeY, minNormal, maxNormal, minLast, maxLast, shockOut, shockIn, shockTime) { }

		public MultiExplosion(ComponentEnemy e, Vector2 offset, float shockTilt, int numWaves, int explosionsPerWave, int delayBetween, int cooldownInit, float explosionRangeX, float explosionRangeY, float minNormal, float maxNormal, float minLast, float maxLast, float shockOut, float shockIn, int shockTime) : base(e) {
			this.numWaves = numWaves;
			this.cooldownInit = cooldownInit;
			this.Reset();
			e.OnKill += () => {
				started = true;
				int i = 0;
				// The negated offset is transformed into the owner's frame to place the shockwave,
				// and its direction gets a random sideways tilt scaled by shockTilt.
				Entity.Level.GenerateShockwave(Vector3.Transform(new Vector3(-offset, 0), GetFirstOwnerComponent<Positionable>().Transform), new Vector3(rand.NextDirection() * rand.NextFloat(0.7f, 0.9f) * shockTilt, -1.0f), shockOut * 0.3f, shockIn * 0.3f, shockOut, shockIn, shockTime);
				CollisionController c;
				// Walks the owner's CollisionController components by index until the lookup
				// returns null, turning each one's collision off.
				while((c = GetOwnerComponent<CollisionController>(i++)) != null) {
					c.Collision.Active = false;
				}
			};
			e.OnTick += (dt) => {
				if (!started) return;
				bool fullParticles = ProcyonContext.GraphicsSettings.ParticleQuality >= ParticleQuality.HighQuality;
				// Comparing the integer parts of t before and after adding dt makes the body run
				// once per whole tick crossed, however dt is split.
				int oldt = (int)t;
				t += dt;
				int newt = (int)t;
				if (oldt != newt) {
					if (waveCount > 0) {
						// A wave step happens only on ticks that are multiples of delayBetween.
						// For example, with numWaves 4 and delayBetween 10, ticks 10, 20 and 30
						// spawn regular waves, and at tick 40 waveCount reaches 0 and the final
						// blast fires.
						if (newt % delayBetween == 0) {
							waveCount--;
							if (waveCount > 0) {
								var pos = GetFirstOwnerComponent<Positionable>();
								var forward = pos.Forward;
								var perp = Vector2.Perp(forward);
								for (int i = 0; i < explosionsPerWave; i++) {
									var center = pos.Position;
									// Takes a random point in the unit circle, scales it to an
									// ellipse of the given ranges and shifts it by offset. It is
									// then rotated into the owner's facing frame, with forward and
									// its perpendicular as axes.
									var offsetInFrame = rand.NextPointInCircle(Vector2.Zero, 1.0f) * new Vector2(explosionRangeX, explosionRangeY) + offset;
									offsetInFrame = offsetInFrame.X * forward + offsetInFrame.Y * perp;

									// Only the first explosion of a wave passes true as the fourth
									// argument. Below high particle quality, only even-indexed
									// explosions get true as the last argument.
									e.Level.MakeExplosion(new Vector3(center + offsetInFrame, 0), minNormal, maxNormal, i == 0, fullParticles || ((i & 1) == 0));
								}
							}
							else {
								var center = new Vector3(GetFirstOwnerComponent<Positionable>().Position, 0);
								e.Level.MakeExplosion(center, minLast, maxLast, false);
							}
						}
					}
					else {
						// Cooldown counts whole ticks after the final blast; a cooldownInit of 0
						// or less deactivates on the first such tick.
						cooldown--;
						if (cooldown <= 0) {
							e.Active = false;
						}
					}
				}
			};
		}

		public override void Reset() {
			t = 0;
			waveCount = numWaves;
			started = false;
			cooldown = cooldownInit;
		}
	}
}
