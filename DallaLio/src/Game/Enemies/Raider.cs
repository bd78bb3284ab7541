/*
 * Assembles a small enemy purely from components: path movement at speed 0.24, path angling,
 * collision lines, a model, a damage model, a simple explosion death and a flasher. It has no
 * weapon component and wires no events of its own.
 */
namespace DallaLio.Game.Enemies
{
    using DallaLio.Game.Components;
    using DallaLio.Link;
    using DallaLio.Utility;
    using ProcyonPlatform;
    using ProcyonPlatform.Math;
    using IRenderable = DallaLio.Link.IRenderable;

    [Entity(EntityType.DemoEnemy, 250)]
    public class Raider : ComponentEnemy
    {
        private SmallRandom rand = new SmallRandom();

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal()
        {

        }

        public Raider(IRenderer renderer, ILoader content)
        {
            float speed = 0.24f;

            RegisterComponent(new Positionable(this));
            RegisterComponent(new PathFollowComponent(this, speed));
            // The last argument, MathHelper.Pi / 4, is 45 degrees in radians, passed with 0.7.
            RegisterComponent(new PathAngleComponent(this, 0.7f, MathHelper.Pi / 4));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new EndPathDeactivate(this)); // prevents early-bird bullets from hitting you offscreen

            // The radius argument is again 1.0 * 1.1 * 2 = 2.2. The four-argument
            // EnemyCollisionLines constructor passes a beam radius of 0.
            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, @"Collision/Raider", 1.0f, this), 1.0f * 1.1f * 2));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>(@"Models/Raider")));
            // Health is 20, the last argument, which is far below the 100 to 1920 used by the
            // other enemies in this folder.
            RegisterComponent(new StandardDamageModel(this, 3, 0.035f, 20));
            RegisterComponent(new SimpleExplosionDeath(this, 1.2f, 2.2f));

            RegisterComponent(new RenderableFlasher(this));

            FinishRegistration();
        }
    }
}
