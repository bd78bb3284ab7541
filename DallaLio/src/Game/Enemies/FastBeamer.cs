/*
 * A beam-firing enemy that flies between points and, at each stop, charges and fires a straight
 * beam before moving on. Every tick it steers its forward direction toward the player chosen by
 * its vertical position, turning quickly between shots and slowly while the beam shot is active.
 * Difficulty picks charge time and turn rates in the constructor, and the movement and beam
 * components hand control back and forth through OnPointReached and OnFinished.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using System;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.Enemy, 0)]
    class FastBeamer : ComponentEnemy
    {

        private ComponentProperty<bool> PurpleBeam;

        int FlyInSpeed = 35;
        int SpacingSpeed = 20;
        int FlyOutSpeed = 60;

        float SlowTurnSpeed = 0.004f;
        float FastTurnSpeed = 0.04f;

        /// <summary>
        /// These field defaults apply for any difficulty not listed in the switch below.
        /// </summary>
        int ChargeDuration = 25;
        int BeamDuration;

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal()
        {
        }

        public FastBeamer(IRenderer renderer, ILoader content)
        {

            const int HP = 800;

            this.PurpleBeam = this.RegisterProperty<bool>("PurpleBeam", false);

            switch (DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Medium:
                    ChargeDuration = 30;
                    FastTurnSpeed = 0.03f;
                    SlowTurnSpeed = 0.002f;
                    break;
                case DifficultyLevel.Easy:
                    ChargeDuration = 40;
                    FastTurnSpeed = 0.02f;
                    SlowTurnSpeed = 0f;
                    break;
                default:
                    break;
            }

            // Charge and beam together always last 50: 25 + 25 by default, 30 + 20 on Medium, 40 +
            // 10 on Easy.
            BeamDuration = 50 - ChargeDuration;

            this.RegisterComponent<Positionable>(new Positionable(this));
            this.RegisterComponent<MultiPointMovement>(new MultiPointMovement(this, this.FlyInSpeed, this.SpacingSpeed, this.FlyOutSpeed));

            this.OnTick += delegate(float dt)
            {
                StraightBeamShot shot = this.GetFirstComponent<StraightBeamShot>();
                // Turning slows while the shot is active; on Easy the slow rate is 0, so the aim
                // stays fixed during the shot.
                float turnSpeed = FastTurnSpeed;
                if (shot.Active)
                    turnSpeed = this.SlowTurnSpeed;

                Positionable pos = this.GetFirstComponent<Positionable>();
                float cur = (float)System.Math.Atan2(pos.Forward.Y, pos.Forward.X);
                Vector2 playerPos = Vector2.FromVector3(this.Level.Players[this.Level.GetVerticalTargetPlayer(pos.Position.Y)].Position);
                Vector2 dir = playerPos - pos.Position;
                float targ = (float)System.Math.Atan2(dir.Y, dir.X);

                // Wrapping gives the shortest signed turn, so the enemy does not turn the long way
                // round.
                float diff = MathHelper.WrapAngle(targ - cur);
                // A fixed step toward the target, shortened to the remaining difference when that
                // is smaller: with rate 0.04 and diff 0.01 the step is 0.01, and a diff of 0 gives
                // no turn.
                float delta = turnSpeed * System.Math.Sign(diff);
                if (System.Math.Abs(delta) > System.Math.Abs(diff))
                    delta = diff;

                // The step is scaled by dt after clamping, so it acts as a rate per unit of time.
                cur += delta * dt;

                // Rebuilds forward as a unit vector from the new angle.
                pos.Forward = Vector2.Rotate(new Vector2(1f, 0f), cur);
            };

            this.RegisterComponent<ConstantRoll>(new ConstantRoll(this, 0.2f));
            this.RegisterComponent<StandardTransform>(new StandardTransform(this));

            this.RegisterComponent<StraightBeamShot>(new StraightBeamShot(this));
            this.RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/FastBeamer", 1f, this)));

            this.RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/FastBeamer")));
            this.RegisterComponent<StandardDamageModel>(new StandardDamageModel(this, 30, 0.5f, HP));
            this.RegisterComponent<MultiExplosion>(new MultiExplosion(this, 3, 3, 2, 4, 2f, 1f, 1.5f, 2.2f, 2.5f, 3.2f, 4f, 2.5f, 20));
            this.RegisterComponent<RenderableFlasher>(new RenderableFlasher(this));

            this.FinishRegistration();

            MultiPointMovement move = this.GetFirstComponent<MultiPointMovement>();
            // Reaching a point starts the beam, with its colour read from PurpleBeam at that
            // moment; OnFinished below resumes the path.
            move.OnPointReached = delegate()
            {
                this.GetFirstComponent<StraightBeamShot>().BeginShot(
                    this.PurpleBeam.Value ? BeamColor.Purple : BeamColor.Red,
                    new Vector2(-1.6f, 0f),
                    new Vector2(-40f, 0f),
                    ChargeDuration,
                    BeamDuration,
                    1.5f,
                    true,
                    false);
            };
            // When the beam ends, Continue sends the movement on to its next point.
            this.GetFirstComponent<StraightBeamShot>().OnFinished = this.GetFirstComponent<MultiPointMovement>().Continue;
        }
    }
}
