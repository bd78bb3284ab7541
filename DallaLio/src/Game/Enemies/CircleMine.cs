/*
 * A small mine that orbits a target point on a shrinking circle while its model spins, and
 * explodes on its own once the circle closes in. Spawners set its orbit properties before
 * FinishCreation, where difficulty scales them and the starting angle is taken. Each tick advances
 * angle and radius, then recomputes position, facing and world transform from them. Killing it
 * freezes the orbit through the disabled flag.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using ProcyonPlatform.Math;
using System;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.Enemy, 300)]
    class CircleMine : ComponentEnemy
    {
        /// <summary>
        /// Distance from CircleTargetPoint; starts at 26 and shrinks each tick. Example: at shrink
        /// speed 0.065 it reaches InnerMin after (26 - 1) / 0.065, about 385 tick units, or about
        /// 350 on Hard where the speed becomes 0.0715.
        /// </summary>
        private float circleRadius = InitialCircleRadius;
        private const float InitialCircleRadius = 26f;
        private const float InnerMin = 1f;

        ComponentProperty<Vector2> CircleTargetPoint;
        ComponentProperty<float> CircleSpinSpeed;
        ComponentProperty<float> CircleShrinkSpeed;
        ComponentProperty<float> InitialTheta;
        ComponentProperty<bool> ReverseSpin;

        private float circleTheta;

        private float spinAngle;
        /// <summary>
        /// Set by OnKill; stops angle and radius from changing, though position is still recomputed
        /// each tick.
        /// </summary>
        private bool disabled;

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        /// <summary>
        /// Speed of the model's own spin, separate from the orbit speed in CircleSpinSpeed;
        /// ResetInternal sets it to 0.1.
        /// </summary>
        public float SpinSpeed { get; set; }

        protected override void ResetInternal()
        {
            circleRadius = InitialCircleRadius;
            disabled = false;
            spinAngle = 0f;
            SpinSpeed = 0.1f;
        }

        public CircleMine(IRenderer renderer, ILoader content)
        {
            const int HP = 10;

            this.CircleTargetPoint = this.RegisterProperty<Vector2>("CircleTargetPoint", default(Vector2));
            this.CircleSpinSpeed = this.RegisterProperty<float>("CircleSpinSpeed", 0f);
            this.CircleShrinkSpeed = this.RegisterProperty<float>("CircleShrinkSpeed", 0f);
            this.InitialTheta = this.RegisterProperty<float>("InitialTheta", 0f);
            this.ReverseSpin = this.RegisterProperty<bool>("ReverseSpin", false);

            Positionable pos = new Positionable(this);
            RegisterComponent<Positionable>(pos);

            // Runs after the spawner's SetProperty calls, so the scaling applies to the values
            // just set: on Hard the orbit is 1.4 times faster and shrinking 1.1 times faster, on
            // Easy the orbit is 0.8 times as fast.
            this.OnFinishCreation += () =>
                {
                    if(DifficultyManager.Difficulty == DifficultyLevel.Hard) {
                        this.CircleShrinkSpeed.Value *= 1.1f;
                        this.CircleSpinSpeed.Value *= 1.4f;
                    }
                    if(DifficultyManager.Difficulty == DifficultyLevel.Easy) {
                        this.CircleSpinSpeed.Value *= 0.8f;
                    }

                    spinAngle = 0f;
                    // Negates the 0.1 set by ResetInternal so the model spins the other way; orbit
                    // direction comes from the sign of CircleSpinSpeed instead.
                    if(ReverseSpin.Value) SpinSpeed = -SpinSpeed;

                    circleTheta = InitialTheta.Value;
                };

            this.OnTick += delegate(float dt)
            {
                if (!this.disabled)
                {
                    circleTheta += CircleSpinSpeed.Value * dt;
                    circleRadius -= CircleShrinkSpeed.Value * dt;
                }

                // Checked after shrinking; the explosion uses the previous tick's position because
                // the position update comes after this block, and that update still runs on the
                // deactivating tick.
                if (circleRadius <= InnerMin)
                {
                    this.Level.MakeExplosion(pos.Position3, 1.2f, 2.2f, true);
                    this.Active = false;
                }

                float cos = (float)System.Math.Cos(circleTheta);
                float sin = (float)System.Math.Sin(circleTheta);

                // Point on the circle: for theta 0 and radius 26 this is the target point plus
                // (26, 0).
                pos.Position = CircleTargetPoint.Value + new Vector2(circleRadius * cos, circleRadius * sin);
                spinAngle += SpinSpeed * dt;
                // Forward points along -X at spin angle 0 and turns by SpinSpeed * dt each tick.
                pos.Forward = Vector2.Rotate(new Vector2(-1f, 0f), spinAngle);
                // Up is forward turned a quarter turn in the XY plane, so both forward and up lie
                // in that plane.
                pos.Transform = Matrix.CreateWorld(pos.Position3, new Vector3(pos.Forward, 0f), new Vector3(pos.Forward.Y, -pos.Forward.X, 0f));
            };

            this.OnKill += delegate()
                {
                    this.disabled = true;
                };

            RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionSphere(default(Vector3), 0.4f, 1f, this), 2.2f));
            RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/Mine")));
            RegisterComponent<StandardDamageModel>(new StandardDamageModel(this, 2, 0.02f, HP));
            RegisterComponent<SimpleExplosionDeath>(new SimpleExplosionDeath(this, 1.2f, 2.2f));

            this.FinishRegistration();
        }
    }
}
