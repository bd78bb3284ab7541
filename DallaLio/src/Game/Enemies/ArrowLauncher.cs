/*
 * An enemy that follows its path, spins faster when the path ends, and then bursts, firing
 * LaunchCount pooled arrows spaced evenly around its facing. The constructor chains these steps:
 * PathFollowComponent.OnPathEnd activates Spin2DSpeedChange, and reaching that speed calls Pop.
 * Pop also clears the scored flag and switches off every collision controller. ResetInternal sets
 * scored back to true.
 */
using System;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Game;
using DallaLio.Game.Components;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.Enemy, 12)]
    public class ArrowLauncher : ComponentEnemy
    {
        /// <summary>
        /// Number of arrows per burst; Pop turns by TwoPi / LaunchCount between arrows, so 3 gives
        /// 120 degrees.
        /// </summary>
        private const int LaunchCount = 3;

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        public Vector2 ArrowTarget { get; set; }

        public float ArrowLaunchDistance { get; set; }

        public int ArrowFlyInTicks { get; set; }

        public int ArrowTurnTicks { get; set; }

        public float ArrowFlyOutSpeed { get; set; }

        public int ArrowAccelerateTicks { get; set; }

        /// <summary>
        /// True from construction or ResetInternal until Pop runs.
        /// </summary>
        public override bool Scored { get { return scored; } }

        protected override void ResetInternal()
        {
            scored = true;
        }

        private bool scored = true;
        private IRenderer renderer;
        private ILoader content;

        public ArrowLauncher(IRenderer renderer, ILoader content)
        {
            var pathSpeed = DifficultyManager.GetSpeed(0.25f, 0.25f, 0.25f);
            var hitPoints = 400;
            this.renderer = renderer;
            this.content = content;


            this.RegisterComponent(new Positionable(this));
            this.RegisterComponent(new PathFollowComponent(this, pathSpeed));
            this.RegisterComponent(new PositionTranslation(this));
            this.RegisterComponent(new ConstantSpin2D(this, 0.05f));
            this.RegisterComponent(new Spin2DSpeedChange(this, 0.5f, 50));
            this.RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/ArrowLauncher", 1f, this)));
            this.RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/ArrowLauncher")));
            this.RegisterComponent(new StandardDamageModel(this, 150, 1f, hitPoints));
            this.RegisterComponent(new HexExplosion(this, 0.7f, 0.35f));
            this.RegisterComponent(new RenderableFlasher(this));

            // Components must already be registered for GetFirstComponent to find them. Path end
            // starts the spin-up, and reaching the spin speed then triggers Pop.
            this.GetFirstComponent<PathFollowComponent>().OnPathEnd = this.GetFirstComponent<Spin2DSpeedChange>().Activate;
            this.GetFirstComponent<Spin2DSpeedChange>().OnSpeedReached = Pop;
            this.GetFirstComponent<PathFollowComponent>().EndSlowdownTicks = 20;

            FinishRegistration();
        }

        private void Pop()
        {
            this.scored = false;
            this.Level.Play("ArrowLauncher_Launch");
            this.GetFirstComponent<HexExplosion>().ExplodeNow();
            var pos = this.GetFirstComponent<Positionable>();
            // Heading of the current forward vector, so the first arrow leaves straight ahead.
            var angle = (float)System.Math.Atan2(pos.Forward.Y, pos.Forward.X);
            for (int i = 0; i < LaunchCount; i++)
            {
                var arrow = EntityManager.GetPooled("LaunchedArrow") as LaunchedArrow;
                arrow.Reset();
                arrow.FinishCreation();
                arrow.Level = this.Level;
                // Example: a forward of (1,0) gives angle 0, so the arrows leave at 0, 2π/3 and
                // 4π/3 radians.
                var arrowAngle = Vector2.Rotate(new Vector2(1, 0), angle);
                // Each arrow starts 0.6 units out from the centre along its own direction.
                arrow.Launch(pos.Position + arrowAngle * 0.6f, arrowAngle, 1);
                angle += MathHelper.TwoPi / LaunchCount;
            }

            // disable our own collision
            var index = 0;
            // Walks the components by index until GetComponent returns null, so every
            // CollisionController is switched off, not only the first one.
            CollisionController cont;
            while ((cont = this.GetComponent<CollisionController>(index)) != null)
            {
                cont.Collision.Active = false;
                index++;
            }
        }
    }
}
