/*
 * An enemy that moves from point to point with MultiPointMovement and sweeps a purple beam at each
 * stop, driven by a StateMachine whose state names match its [State] methods. On reaching a point
 * it records the heading and sets up how many sweeps to make. It then runs Firing once or twice,
 * and Returning turns the beam back to the recorded heading before movement continues. Difficulty
 * changes the sweep angle and the charge time. A second collision mesh and model rotate about X
 * each tick.
 */
using System;
using DallaLio.Utility;
using DallaLio.Game.Components;
using DallaLio.Game;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Math;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.DemoEnemy, 4)]
    class Beamer : ComponentEnemy
    {
        /// <summary>
        /// These are the normal defaults: 30 ticks of charge and 68 degrees. The constructor
        /// changes them to 20 and 110 degrees on Hard, and 45 and 60 degrees on Easy.
        /// </summary>
        private readonly int chargeDuration = 30;
        private readonly float origTargetAngle = MathHelper.ToRadians(68);
        /// <summary>
        /// Ticks for one sweep or for the return turn.
        /// </summary>
        private readonly int turnDuration = 120;
        private StateMachine machine;
        /// <summary>
        /// True for the first sweep at a point, which picks its direction from the enemy's
        /// position. Later sweeps reverse that direction instead.
        /// </summary>
        private bool firstTick = true;
        /// <summary>
        /// Sweeps left at the current point. Firing counts it down.
        /// </summary>
        private int numFires = 1;
        /// <summary>
        /// Sweep angle for the current point, set from origTargetAngle when the point is reached.
        /// </summary>
        private float targetAngle;
        /// <summary>
        /// When true, Firing negates the sweep angle.
        /// </summary>
        private bool clockwise;
        /// <summary>
        /// Heading on arrival at the current point. Returning turns the beam back to it.
        /// </summary>
        private Vector2 pathForward = new Vector2();

        public Beamer(IRenderer renderer, ILoader content)
        {
            var hitPoints = 3200;
            switch (DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Hard:
                    origTargetAngle = MathHelper.ToRadians(110);
                    chargeDuration = 20;
                    break;

                case DifficultyLevel.Easy:
                    origTargetAngle = MathHelper.ToRadians(60);
                    chargeDuration = 45;
                    break;
            }

            this.RegisterComponent(new Positionable(this));
            this.RegisterComponent(new MultiPointMovement(this, 140, 60, 100));
            // Faces along the first path segment as soon as creation completes.
            this.OnFinishCreation += delegate { this.GetFirstComponent<Positionable>().Forward = Vector2.Normalize(this.Path.ControlPoints[1] - this.Path.ControlPoints[0]); };
            // The lambda reads machine when it runs, so assigning machine later in the constructor
            // is still in time.
            this.OnTick += dt => machine.Tick(dt);
            this.RegisterComponent(new StandardTransform(this));
            this.RegisterComponent(new StraightBeamShot(this));
            this.RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Beamer", 1f, this)));
            // This mesh is CollisionController index 1, which the tick handler below transforms,
            // so registration order matters.
            this.RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Beamer-Spinning", 1f, this)));
            this.RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Beamer")));
            this.RegisterComponent(new TransformedRenderableController(this, content.Load<IRenderable>("Models/Beamer-Spinning")));
            this.RegisterComponent(new StandardDamageModel(this, 150, 0.5f, hitPoints));
            this.RegisterComponent(new LargeExplosionDeath(this, new Vector2(), 5f, 4, 10, 14f, 11.5f, 20));
            this.RegisterComponent(new RenderableFlasher(this, true));

            FinishRegistration();

            // Idle until a point is reached.
            machine = new StateMachine(this, "Nothing");
            this.GetFirstComponent<StraightBeamShot>();
            Positionable pos = this.GetFirstComponent<Positionable>();
            // On arrival, a nearly horizontal heading (|Y| < 0.1) gets two sweeps at 0.75 of the
            // angle. For example, 68 degrees becomes 51 degrees per side.
            this.GetFirstComponent<MultiPointMovement>().OnPointReached = () =>
                                                                              {
                                                                                  numFires = 1;
                                                                                  pathForward = pos.Forward;
                                                                                  clockwise = false;
                                                                                  firstTick = true;
                                                                                  targetAngle = origTargetAngle;
                                                                                  if (System.Math.Abs(pathForward.Y) < 0.1f)
                                                                                  {
                                                                                      numFires = 2;
                                                                                      targetAngle *= 0.75f;
                                                                                  }
                                                                                  machine.State = "Firing";
                                                                              };
            // Captured by the tick handler below, where it grows by 0.1 per dt.
            float rotation = 0f;
            // Dying drops any sweep in progress.
            OnKill += () => machine.State = "Nothing";
            OnTick += delegate(float dt)
            {
                rotation += 0.1f * dt;
                // One matrix drives both the spinning collision mesh and the spinning model, so
                // the two stay aligned.
                Matrix mat = Matrix.CreateRotationX(rotation);
                this.GetComponent<CollisionController>(1).Transform = mat;
                this.GetFirstComponent<TransformedRenderableController>().Transform = mat;
            };
        }

        /// <summary>
        /// pathForward and targetAngle are not cleared here because OnPointReached sets them again
        /// at each point.
        /// </summary>
        protected override void ResetInternal()
        {
            machine.Reset();
            clockwise = false;
            firstTick = true;
            numFires = 1;
        }

        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        #region States

        [State]
        void Nothing(StateInfo info)
        {

        }

        [State]
        void Firing(StateInfo info)
        {
            // Locals shared by the OnBegin and OnTick delegates of this state.
            var initialForward = new Vector2();
            Positionable pos = null;
            StraightBeamShot beam = null;
            int duration = 0;
            float tick = 0;
            float targetAngle = 0;

            info.OnBegin = delegate
                               {
                                   duration = this.turnDuration;
                                   targetAngle = this.targetAngle;
                                   tick = 0;
                                   pos = this.GetFirstComponent<Positionable>();
                                   // The first sweep turns with a positive angle when Y < 0 and a
                                   // negative angle otherwise.
                                   if (this.firstTick)
                                   {
                                       if (pos.Position.Y < 0)
                                           clockwise = false;
                                       else
                                           clockwise = true;
                                       this.firstTick = false;
                                   }
                                   else
                                   {
                                       // A second sweep on a horizontal heading doubles its time
                                       // and angle, because it starts from where the first sweep
                                       // ended. Example: after +51 degrees, a sweep of -102
                                       // degrees ends at -51 degrees, crossing back through the
                                       // start.
                                       clockwise = !clockwise;
                                       if (System.Math.Abs(this.pathForward.Y) < 0.1f)
                                       {
                                           duration *= 2;
                                           targetAngle *= 2;
                                       }
                                   }
                                   beam = this.GetFirstComponent<StraightBeamShot>();
                                   targetAngle *= clockwise ? -1 : 1;
                                   initialForward = pos.Forward;
                                   // Requests a beam twice as long as the sweep. StopShot is
                                   // called when the sweep's tick count reaches duration.
                                   beam.BeginShot(BeamColor.Purple, new Vector2(-4.8f, 0), new Vector2(-60, 0), chargeDuration, duration * 2, 3);
                               };

            info.OnTick = delegate(float dt)
                              {
                                  // percent runs from 0 toward 1, and SmoothBoth eases the
                                  // rotation in and out. The angle is applied to initialForward,
                                  // so it does not build up across ticks.
                                  float percent = tick / duration;
                                  float angle = Interpolation.SmoothBoth(percent) * targetAngle;
                                  pos.Forward = Vector2.Rotate(initialForward, angle);
                                  tick += dt;
                                  if (tick >= duration)
                                  {
                                      beam.StopShot();
                                      this.numFires--;
                                      // After a 30-tick delay, the machine either sweeps again or
                                      // turns back.
                                      if (this.numFires == 0)
                                      {
                                          machine.DelayedChange("Returning", 30);
                                      }
                                      else
                                      {
                                          machine.DelayedChange("Firing", 30);
                                      }
                                  }
                              };
        }

        [State]
        void Returning(StateInfo info)
        {
            int duration = 0;
            float tick = 0;
            Positionable pos = null;
            StraightBeamShot beam = null;
            float currentAngle = 0;
            float targetAngle = 0;

            info.OnBegin = delegate
                               {
                                   tick = 0;
                                   pos = this.GetFirstComponent<Positionable>();
                                   beam = this.GetFirstComponent<StraightBeamShot>();
                                   // Both headings become angles so that they can be interpolated.
                                   currentAngle = (float)System.Math.Atan2(pos.Forward.Y, pos.Forward.X);
                                   targetAngle = (float)System.Math.Atan2(this.pathForward.Y, this.pathForward.X);
                                   // Unwraps the angles so the turn takes the short way round.
                                   // Example: current 170 degrees and target -170 degrees differ
                                   // by more than π, so the target becomes 190 degrees and the
                                   // turn is 20 degrees.
                                   if (System.Math.Abs(currentAngle - targetAngle) > MathHelper.Pi)
                                   {
                                       if (currentAngle < targetAngle)
                                           currentAngle += MathHelper.TwoPi;
                                       else
                                           targetAngle += MathHelper.TwoPi;
                                   }
                                   duration = this.turnDuration;
                                   // The beam stays on during the turn back, with a fixed 30-tick
                                   // charge.
                                   beam.BeginShot(BeamColor.Purple, new Vector2(-4.8f, 0), new Vector2(-60, 0), 30, duration * 2, 3);
                               };
            info.OnTick = delegate(float dt)
                              {
                                  tick += dt;
                                  float percent = tick / duration;
                                  float angle = Interpolation.SmoothBoth(currentAngle, targetAngle, percent);
                                  pos.Forward = Vector2.Rotate(new Vector2(1, 0), angle);
                                  // At the end, the beam stops, the machine goes idle, and
                                  // Continue resumes movement until the next OnPointReached.
                                  if (tick >= duration)
                                  {
                                      beam.StopShot();
                                      machine.State = "Nothing";
                                      this.GetFirstComponent<MultiPointMovement>().Continue();
                                  }
                              };
        }
        #endregion
    }
}
