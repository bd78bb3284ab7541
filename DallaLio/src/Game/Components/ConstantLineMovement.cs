/*
 * Enemy behaviour components that mostly wire themselves into the owning ComponentEnemy's
 * OnFinishCreation, OnTick and OnKill events from their constructors and then act on the owner's
 * Positionable. Several drive a StateMachine whose states are the methods marked [State], selected
 * by name string and advanced by calling Tick from OnTick. Movement components change position,
 * roll or transform every tick. Firing components spawn bullets through Entity.Level. Death
 * components spawn explosions, shockwaves and debris on kill, and some then set Entity.Active to
 * false. Reset returns each component's own fields to their starting values.
 */
using System;
using System.Linq;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using DallaLio.Game.Entities;
using DallaLio.Utility;
using DallaLio.Math;

namespace DallaLio.Game.Components {
    /// <summary>
    /// Slides the entity along x from initialX to finalX at a fixed TargetY, then deactivates it
    /// when the end is reached.
    /// </summary>
    public class ConstantLineMovement : Component {
        private readonly float initialX;
        private readonly float finalX;
        private readonly float speed;
        private StateMachine machine;
        public float TargetY { get; private set; }

        public override void Reset() {
            machine.Reset();
        }

        public ConstantLineMovement(ComponentEnemy e, float initialX, float finalX, float speed)
            : base(e) {
            this.initialX = initialX;
            this.finalX = finalX;
            this.speed = speed;

            // The machine starts in "Move"; state names must match the [State] method names.
            machine = new StateMachine(this, "Move");

            // TargetY is only taken from the path when the enemy has one; otherwise it keeps its
            // current value.
            e.OnFinishCreation += delegate {
                Reset();
                if(e.Path != null) {
                    TargetY = e.Path.Start.Y;
                }
            };
            e.OnKill += delegate {
                // NoMovement has no handlers, so after a kill the position is no longer written.
                machine.State = "NoMovement";
            };

            e.OnTick += delegate(float dt) {
                machine.Tick(dt);
            };
        }

        [State]
        private void Move(StateInfo info) {
            // t and pos are locals captured by the delegates below, so OnBegin and OnTick of this
            // state share them; OnTick depends on OnBegin having filled pos.
            float t = 0;
            Positionable pos = null;
            info.OnBegin = delegate {
                pos = GetFirstOwnerComponent<Positionable>();
                t = 0;
            };
            info.OnTick = delegate(float dt) {
                // Progress per tick is speed / 60 divided by the travel distance. Example:
                // initialX 0, finalX 12, speed 60, dt 1 gives 60 / 60 / 12 = 1/12 per tick, so the
                // end is reached after 12 ticks. Abs keeps this positive when finalX < initialX.
                t += speed / 60 / System.Math.Abs(finalX - initialX) * dt;
                if (t > 1) {
                    t = 1;
                }
                float val = Interpolation.Linear(initialX, finalX, t);
                pos.Position = new Vector2(val, TargetY);

                // Reaching t = 1 deactivates the entity on the same tick as the final position
                // write.
                if (t >= 1) {
                    Entity.Active = false;
                }
            };
            info.OnEnd = delegate {
            };
        }

        [State]
        private void NoMovement(StateInfo info) { }
    }

		/// <summary>
		/// Adds speed * dt to the roll every tick; Reset does nothing, so the roll keeps
		/// accumulating.
		/// </summary>
		public class ConstantRoll : Component
		{
	        public override void Reset() {
			}

			public ConstantRoll(ComponentEnemy e, float speed) : base(e) {
				e.OnTick += delegate(float dt) {
					Positionable pos = this.GetFirstOwnerComponent<Positionable>();
					pos.Roll += speed * dt;
				};
			}
		}

    /// <summary>
    /// Spins the entity about Z by prepending a rotation of the total accumulated angle to its
    /// transform each tick.
    /// </summary>
    public class ConstantSpin2D : Component {
        private ComponentProperty<Boolean> ReverseSpin;
        private float spinAngle;

        public float SpinSpeed { get; set; }
        private float initialSpinSpeed;

        public override void Reset() {
            spinAngle = 0;
            SpinSpeed = initialSpinSpeed;
        }

        public ConstantSpin2D(ComponentEnemy e, float speed) : base(e) {
            // Registers an entity property "ReverseSpin" that defaults to false and is read at the
            // end of creation.
            ReverseSpin = this.Entity.RegisterProperty<Boolean>("ReverseSpin", false);

            initialSpinSpeed = speed;
            Reset();

            e.OnTick += delegate(float dt) {
                spinAngle += SpinSpeed * dt;
                Positionable pos = this.GetFirstOwnerComponent<Positionable>();
                // The rotation uses spinAngle, the sum of all increments, not just this tick's
                // SpinSpeed * dt.
                pos.Transform = Matrix.CreateRotationZ(spinAngle) * pos.Transform;
            };

            // Negates the current SpinSpeed instead of recomputing it from initialSpinSpeed, so
            // the reversal depends on Reset having restored the initial speed first.
            e.OnFinishCreation += delegate {
                spinAngle = MathHelper.ToRadians(0);
                if(ReverseSpin.Value) {
                    SpinSpeed = -SpinSpeed;
                }
            };
        }
    }

    class DebrisLaunch : Component {
        public override void Reset() {

        }

        /// <summary>
        /// On kill, launches one piece of debris from a point fixed to the entity.
        /// </summary>
        public DebrisLaunch(ComponentEnemy e, Vector2 offset, float degrees, float speed, float size, int lifeTicks, int smokeLifeTicks, int delay) : base(e) {
            e.OnKill += delegate {
                Positionable pos = Entity.GetFirstComponent<Positionable>();
                // offset is local to the entity and is moved into world space by its transform.
                Vector3 pos3 = Vector3.Transform(new Vector3(offset, 0), pos.Transform);
                // The direction is Forward rotated by degrees, and the velocity is that vector
                // times speed, so its length also scales with Forward's length.
                Vector3 dir = new Vector3(Vector2.Rotate(pos.Forward, MathHelper.ToRadians(degrees)), 0);
                Entity.Level.SpawnDebris(pos3, dir * speed, size, lifeTicks, smokeLifeTicks, delay);
            };
        }
    }

    public class EndPathDeactivate : Component {
		public override void Reset() {
			
		}

        public EndPathDeactivate(ComponentEnemy e) : base(e) {
            // The path component is looked up at construction, so it must already be on the owner
            // when this component is created.
            PathFollowComponent path = this.GetFirstOwnerComponent<PathFollowComponent>();
            path.OnPathEnd += delegate {
                Entity.Active = false;
            };
        }
    }

	/// <summary>
	/// While enabled, fires bullets along the entity's facing at a fixed interval; Start sets the
	/// particle index and enables firing, and Stop disables it.
	/// </summary>
	public class ForwardBulletStream : Component
	{
		public bool Enabled { get; private set; }
		private readonly float BulletSpeed;
		private readonly int InitialFireDelay;
		private readonly int FireDelay;

		private int particleIndex;

		public void Start(int particleIndex) {
			this.particleIndex = particleIndex;
			Enabled = true;
		}

		public void Stop() {
			Enabled = false;
		}

		public override void Reset() {
			Enabled = false;
			soundflip = false;
		}

		public ForwardBulletStream(ComponentEnemy e, Vector3 offset, Vector2 bulletVelocityMod, int repeatDelay, float bulletSpeed, bool useSound, bool alternateSound) : base(e) {
			Enabled = false;
			BulletSpeed = bulletSpeed;
			FireDelay = repeatDelay;
			InitialFireDelay = repeatDelay;
			// fireTick is a countdown captured by the tick delegate and is not reset by Reset;
			// OnFinishCreation restores it.
			float fireTick = repeatDelay;

			e.OnFinishCreation += delegate {
				fireTick = InitialFireDelay;
			};

			e.OnTick += delegate(float dt) {
				if(!Enabled) {
					return;
				}

				fireTick -= dt;
				if(fireTick <= 0) {
					Positionable pos = GetFirstOwnerComponent<Positionable>();
					Vector3 spawnPos = Vector3.Transform(offset, pos.Transform);
					// Adding FireDelay instead of assigning it keeps the overshoot. Example:
					// FireDelay 10, dt 1.5: after 7 ticks fireTick is -0.5, a shot fires, and
					// fireTick becomes 9.5. At most one shot fires per tick.
					fireTick += FireDelay;

					//sound
					bool playSound = useSound;
					// soundflip toggles on every shot and starts false after Reset, so with
					// alternateSound only the 1st, 3rd, 5th... shots play the sound.
					soundflip = !soundflip;
					if(alternateSound && !soundflip) {
						playSound = false;
					}
					if(playSound) {
						Entity.Level.Play("AimedShot");
					}

					//shooting
					float fireAngle = pos.GetFullAngle();
					// Builds the velocity from the facing angle, adds bulletVelocityMod, then
					// converts it back to a speed and angle. Example: angle 0, BulletSpeed 1, mod
					// (0, 1) gives vel (1, 1), speed about 1.414 and angle pi/4.
					Vector2 vel = new Vector2((float)System.Math.Cos(fireAngle), (float)System.Math.Sin(fireAngle)) * this.BulletSpeed;
					vel += bulletVelocityMod;
					float fireSpeed = vel.Length();
					float angle = (float)System.Math.Atan2(vel.Y, vel.X);
					// particleIndex is the value passed to the most recent Start call.
					Entity.Level.SpawnEnemyBullet(Entity, spawnPos, fireSpeed, angle, 0.15f, particleIndex, true);
				}
			};
		}

		private bool soundflip = false;
	}

	/// <summary>
	/// Raises OnTrigger once, the first tick the hit points fall below a threshold, and not again
	/// until Reset.
	/// </summary>
	public class HealthTrigger : Component
	{
        private readonly int HealthAmount;
        private Boolean Triggered = false;

        public Component.ComponentTrigger OnTrigger;

		public override void Reset() {
			Triggered = false;
		}

		public HealthTrigger(ComponentEnemy e, int healthAmount) : base(e) {
            this.HealthAmount = healthAmount;
			e.OnTick += delegate(float dt) {
				// The damage model is looked up on the first tick rather than in the constructor,
				// so it only has to exist by then.
				if (damage == null) {
					damage = GetFirstOwnerComponent<StandardDamageModel> ();
				}
				// The comparison is strict: with HealthAmount 50, 50 hit points do not trigger it
				// and 49 do.
				if (!Triggered && damage.HitPoints < this.HealthAmount) {
					Triggered = true;
					OnTrigger ();
				}
			};
        }

		private StandardDamageModel damage;
	}

    /// <summary>
    /// On kill, spawns a burst of explosions, a shockwave and a ring of debris, disables
    /// collisions, and deactivates the entity once a short timer runs out.
    /// </summary>
    public class HexExplosion : Component {
        private SmallRandom Rand = SmallRandom.Unique();
        public override void Reset() {
            // Six ticks pass between the explosion and deactivation.
            timer = 6;
            active = false;
        }

        private Boolean active;
        private float timer;

        public HexExplosion(ComponentEnemy e, float rangeX, float rangeY) : base(e) {
            Reset();

            e.OnKill += delegate() {
                ExplodeNow();
            };

			e.OnTick += delegate(float dt) {
				if(!active) {
					return;
				}
				timer -= dt;

				if (timer <= 0) {
					e.Active = false;
				}
			};
        }

        /// <summary>
        /// Can be called directly as well as on kill; each call spawns the full effect and restarts
        /// nothing but sets active.
        /// </summary>
        public void ExplodeNow() {
            Positionable pos = this.GetFirstOwnerComponent<Positionable>();
            for (int i = 0; i < 8; i++) {
                Vector2 dir = Rand.NextDirection() * .7f;
                float curX = pos.Position.X + dir.X;
                float curY = pos.Position.Y + dir.Y;
                // Eight explosions are placed at random offsets of NextDirection scaled by 0.7
                // around the position; only the first passes true for the last argument.
                this.Entity.Level.MakeExplosion(new Vector3(curX, curY, 0), 1.2f, 1.5f, i == 0);
            }
            // Shockwave
            this.Entity.Level.GenerateShockwave(pos.Position3, new Vector3(0, 0, -1), 1.5f, 1f, 3.5f, 3f, 20);

            // Debris
            float angle = (float)System.Math.Atan2(pos.Forward.Y, pos.Forward.X);
            // Six debris pieces are spread 60 degrees apart, starting from the facing angle; each
            // starts 1.2 to 2 units out along its direction and moves outward at 0.3 to 0.35.
            for (int i = 0; i < 6; i++) {
                Vector3 posMod = new Vector3((float)System.Math.Cos(angle), (float)System.Math.Sin(angle), 0);
                Vector3 vel = Rand.NextFloat(.3f, .35f) * Vector3.Normalize(posMod);
                posMod *= Rand.NextFloat(1.2f, 2f);
                this.Entity.Level.SpawnDebris(posMod + new Vector3(pos.Position.X, pos.Position.Y, 0), vel,
                                              2.5f, 25, 40, Rand.NextInt(1, 3));
                angle += MathHelper.TwoPi / 6;
            }

            // Deactivate
            for (int i = 0; ; i++) {
                CollisionController cc = GetOwnerComponent<CollisionController>(i);
                if (cc == null)
                    break;
                cc.Collision.Active = false;
            }
            // Starts the countdown in the tick handler that deactivates the entity.
            active = true;
        }
    }

	/// <summary>
	/// Fires a burst of homing bullets: Fire switches the machine to Firing, which fires one shot
	/// per wake-up and returns to Nothing when the count runs out.
	/// </summary>
	public class HomingBulletShot : Component
	{
	    private StateMachine machine;
		private readonly float BulletSpeed;
		private readonly Vector2 fireOrigin;
        private readonly float defaultFireAngle;
        private float fireAngle;
		private readonly float fireOffset;
		private int fireDelay;
		private int fireCount = 1;
		private SmallRandom rand = new SmallRandom();

		/// <summary>
		/// Same as the full constructor with a fireOffset of 0.
		/// </summary>
		public HomingBulletShot(ComponentEnemy e, Vector2 fireOrigin, float bulletSpeed, float fireAngle)
			:this(e, fireOrigin, bulletSpeed, fireAngle, 0) {
		    }

	    [State]
		private void Nothing(StateInfo info) {
		}

		[State]
		private void Firing(StateInfo info) {
			info.OnTick += delegate(float dt) {
				Positionable pos = this.Entity.GetFirstComponent<Positionable>();
				float angle = (float)System.Math.Atan2(pos.Forward.Y, pos.Forward.X);
				// fireOffset moves the spawn point backwards along the facing before the entity
				// transform is applied.
				Vector2 rearOffset = Vector2.Rotate(new Vector2(-fireOffset, 0), angle);
				Vector3 pos3 = Vector3.Transform(Vector3.FromVector2(fireOrigin + rearOffset), pos.Transform);
				// fireAngle is in degrees and is added to the facing angle.
				angle += MathHelper.ToRadians(fireAngle);
				this.Entity.Level.SpawnEnemyHomingBullet(this.Entity, pos3, BulletSpeed, angle, 20);
				this.Entity.Level.Play("HomingShot");

				// The count is decremented after the shot, so a count of 0 or less still fires
				// once. Example: Fire(3, 10) gives shot, sleep 10, shot, sleep 10, shot, then
				// Nothing.
				fireCount--;
				if(fireCount <= 0) {
					machine.State = "Nothing";
                    return;
                }
				machine.Sleep(fireDelay);
			};
		}

		public void Fire(int count, int delay) {
            // Uses the angle given to the constructor.
            Fire(count, delay, defaultFireAngle);
		}
        public void Fire(int count, int delay, float fireAngle) {
            this.fireAngle = fireAngle;
			fireCount = count;
			fireDelay = delay;
			machine.State = "Firing";
		}

		public override void Reset() {
			machine.Reset();
		}

		public HomingBulletShot(ComponentEnemy e, Vector2 fireOrigin, float bulletSpeed, float fireAngle, float fireOffset) : base(e) {
			this.fireOrigin = fireOrigin;
            this.defaultFireAngle = fireAngle;
			this.fireOffset = fireOffset;
			this.BulletSpeed = bulletSpeed;
			machine = new StateMachine(this, "Nothing");
			e.OnTick += delegate(float dt) {
				machine.Tick(dt);
			};
		}
	}

    /// <summary>
    /// Steers the entity toward a target player while Active, moving it forward at a fixed speed
    /// each tick.
    /// </summary>
    public class HomingMovement : Component {
        private bool active;
        private SeekState seekState = new SeekState ();
        private int target;

        public bool Active {
            get { return active; }
            set 
            { 
                active = value; 
                if(active) {
                    // Turning homing on resets the seek state and picks the target player; Reset
                    // writes the field directly, so it picks no target.
                    seekState.Reset (180);
                    target = Entity.Level.GetTargetPlayer();
                }
            }
        }

        public override void Reset() {
            seekState.Reset (300);
            active = false;
        }
		
		private Positionable pos;

        public HomingMovement(ComponentEnemy e, float velocity, float turnRate, float minHomingDistance) : base(e) {
            Reset();

            e.OnKill += delegate {
                Active = false;
            };

			e.OnTick += delegate(float dt) {
                if (Active) {
					if(pos == null) {
						pos = GetFirstOwnerComponent<Positionable> ();
					}
                    // target is the player index chosen when Active was last set to true.
                    Player player = this.Entity.Level.Players[target];
                    // A respawning player makes the seek state disengage along the current facing
                    // before the update.
                    if(player.IsRespawning) {
                        seekState.Disengage (pos.Forward);
                    }
					Vector2 forward = pos.Forward;
					seekState.Update (pos.Position, ref forward, new Vector2 (player.Position.X, player.Position.Y), turnRate * .08f, turnRate, 20, 8, 30, dt);
					pos.Forward = forward;
					// The entity moves along the Forward that the seek update just produced.
					pos.Position += pos.Forward * velocity * dt;
                }
            };
        }
    }

	/// <summary>
	/// Rocks the roll on a cosine wave, either setting it each tick or, with accumulate, adding to
	/// it.
	/// </summary>
	class HoverRoll : Component {
        public override void Reset() {
			t = 0;
        }

        public HoverRoll(ComponentEnemy e, float turnScale, float frequency, bool accumulate) : base(e) {
            Reset();

			e.OnTick += delegate(float dt) {
				// t advances by dt / 60, so with dt 1 and frequency 2 one cycle takes 120 ticks.
				t += 1 / 60f * dt;
				Positionable pos = GetOwnerComponent<Positionable>(0);
				// Without accumulate the roll is zeroed first, so it equals the cosine term
				// itself; with accumulate each tick's term is summed onto the previous roll.
				if(!accumulate) {
					pos.Roll = 0;
				}
				pos.Roll += (float)System.Math.Cos(t * MathHelper.TwoPi / frequency) * turnScale;
			};
        }

		private float t = 0;
	}

    /// <summary>
    /// On kill, grows an elliptical ring of explosions from size 1 to the full range over
    /// explosionTicks, adds one shockwave halfway through, and then deactivates the entity.
    /// </summary>
    class LargeExplosionDeath : Component {
        private SmallRandom Rand = SmallRandom.Unique();

        private Positionable pos;
        private StateMachine machine;
        private readonly Vector2 offset;
        private readonly float xRangeFull;
        private readonly float yRangeFull;
        private readonly int explosionTicks;
        private readonly float shockwaveOuter;
        private readonly float shockwaveInner;
        private readonly int shockwaveTicks;

        public override void Reset() {
            machine.Reset();
        }

        /// <summary>
        /// Same as the full constructor with rumbleStrength 1.
        /// </summary>
        public LargeExplosionDeath(ComponentEnemy e, Vector2 offset, float xRange, float yRange, int explosionTicks, float shockwaveOuter, float shockwaveInner, int shockwaveTicks)
            : this(e, offset, xRange, yRange, explosionTicks, shockwaveOuter, shockwaveInner, shockwaveTicks, 1) {
            
        }

        private readonly float rumbleStrength;
        public LargeExplosionDeath(ComponentEnemy e, Vector2 offset, float xRange, float yRange, int explosionTicks, float shockwaveOuter, float shockwaveInner, int shockwaveTicks, float rumbleStrength) : base(e) {
            this.offset = offset;
            this.xRangeFull = xRange;
            this.yRangeFull = yRange;
            this.explosionTicks = explosionTicks;
            this.shockwaveInner = shockwaveInner;
            this.shockwaveOuter = shockwaveOuter;
            this.shockwaveTicks = shockwaveTicks;
            this.rumbleStrength = rumbleStrength;
            machine = new StateMachine(this, "Nothing");

            e.OnFinishCreation += delegate {
                pos = GetFirstOwnerComponent<Positionable>();
            };

            e.OnTick += delegate(float dt) {
                machine.Tick(dt);
            };

            e.OnKill += delegate {
                machine.State = "Exploding";
            };
        }

        [State]
        private void Nothing(StateInfo info) {
        }

        [State]
        private void Exploding(StateInfo info) {
            // These locals are shared between OnBegin and OnTick; their initial values are
            // replaced in OnBegin.
            float xRangeCur = float.NaN, yRangeCur = float.NaN;
            Vector3 origin = new Vector3();
            Vector2 forward = new Vector2(), perp = new Vector2();
            float tick = float.MinValue;
            Boolean shockwaved = false;

            info.OnBegin = delegate {
                tick = 0;
                xRangeCur = 1;
                yRangeCur = 1;
                shockwaved = false;

                Positionable posComp = GetFirstOwnerComponent<Positionable>();
                // The origin and axes are fixed when the state begins, so the ring does not follow
                // later movement.
                origin = Vector3.Transform(new Vector3(offset, 0), posComp.Transform);
                forward = posComp.Forward;
                perp = Vector2.Perp(forward);

                if (rumbleStrength > 0) {
                    // Adds rumble for indices 0 and 1.
                    for (int i = 0; i < 2; i++) {
                        ProcyonContext.Rumble.AddRumbleExp(i, 0.2f * rumbleStrength, 0.5f * rumbleStrength, 40);
                    }
                }

                Entity.Level.Play("LargeExplosion");
            };

            info.OnTick = delegate(float dt) {
                // A ring is spawned only when the integer part of tick changes, so about once per
                // whole tick regardless of dt.
                int lastSpawnCount = (int)tick;
                tick += dt;
                int spawnCount = (int)tick;
                // Between 0 and 1
                float scale = tick / explosionTicks;
                if (scale > 0.5f && !shockwaved) {
                    shockwaved = true;
                    Entity.Level.GenerateShockwave(origin, new Vector3(Rand.NextDirection() * Rand.NextFloat(.4f, .7f), -1), shockwaveOuter * .4f, shockwaveInner * .4f,
                                                   shockwaveOuter, shockwaveInner, shockwaveTicks);
                }

                xRangeCur = MathHelper.Lerp(1, xRangeFull, scale);
                yRangeCur = MathHelper.Lerp(1, yRangeFull, scale);
                float rangeMax = System.Math.Max(xRangeCur, yRangeCur);
                if (lastSpawnCount != spawnCount) {

                    // The ring count grows with the larger radius. Example: rangeMax 6 gives
                    // ceil(2 * pi * 6 / 3) = 13, cut to 13 * 2 / 3 = 8 below high particle
                    // quality.
                    int explosionCount = (int)System.Math.Ceiling(MathHelper.TwoPi * rangeMax / 3);
                    bool useNormalParticles = ProcyonContext.GraphicsSettings.ParticleQuality >= ParticleQuality.HighQuality;
                    if (!useNormalParticles) {
                        explosionCount *= 2;
                        explosionCount /= 3;
                    }
                    for (int i = 0; i < explosionCount; i++) {
                        // Dividing by count - 1 makes the last explosion land on 2 pi, the same
                        // point as the first.
                        float subAngle = (float)i / (explosionCount - 1) * MathHelper.TwoPi;
                        float subX = (float)System.Math.Cos(subAngle) * xRangeCur;
                        float subY = (float)System.Math.Sin(subAngle) * yRangeCur;
                        // At lower particle quality, odd-indexed explosions pass false for the
                        // last argument.
                        Entity.Level.MakeExplosion(new Vector3(subX * forward + subY * perp, 0) + origin, 3f, 4f, false, useNormalParticles || (i & 1) == 0);
                    }
                }

                if (tick > explosionTicks) {
                    machine.DelayedChange("Deactivate", 3);
                }
            };
        }

        [State]
        private void Deactivate(StateInfo info) {
            // Deactivation happens as soon as this state is entered.
            info.OnBegin += delegate { Entity.Active = false; };
        }
    }

    /// <summary>
    /// Each tick while Active, composes the entity's transform with a fixed offset and the parent's
    /// transform.
    /// </summary>
    public class MatchParentMovement : Component {
        public Component.ComponentTrigger OnPointReached;

        public override void Reset() {
            Active = true;
        }

        public Boolean Active = true;

        public MatchParentMovement(ComponentEnemy e, ComponentEnemy parent, Matrix offsetMat) : base(e) {
            {
                // Both Positionables are fetched once at construction, so they must exist on the
                // entity and the parent by then.
                Positionable pos = this.GetFirstOwnerComponent<Positionable>();
                Positionable parentPos = parent.GetFirstComponent<Positionable>();
                e.OnTick += delegate(float dt) {
                    if (Active) {
                        pos.Transform = pos.Transform * offsetMat * parentPos.Transform;
                    }
                };
            }
        }

        /// <summary>
        /// Converts the offset vector to a translation matrix.
        /// </summary>
        public MatchParentMovement(ComponentEnemy e, ComponentEnemy parent, Vector3 offset)
            : this(e, parent, Matrix.CreateTranslation(offset)) {
        }
    }
}
