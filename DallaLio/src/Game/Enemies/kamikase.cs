/*
 * Builds a small enemy that flies to a single point, waits there for a set time, and then charges
 * along an aimed straight line. The constructor registers its components and then chains the
 * phases with two handlers, so the waiting and charging happen in a fixed order.
 */
using DallaLio.Game.Components;
using ProcyonPlatform.Math;
using DallaLio.Utility;
using DallaLio.Link;

namespace DallaLio.Game.Enemies
{
    [DallaLio.Game.Entity(DallaLio.Game.EntityType.Enemy, 50)]
    public class Kamikase : DallaLio.Game.Components.ComponentEnemy
    {
        private SmallRandom rand = new SmallRandom();

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal() { }

        public Kamikase(DallaLio.Link.IRenderer renderer, DallaLio.Link.ILoader content)
        {
            float speed = DifficultyManager.GetSpeed(.4f, .58f, .7f);
            // GetSpeed returns a float, and the cast truncates it to a whole tick count, so 40f
            // gives 40 ticks.
            int rotateTicks = (int)DifficultyManager.GetSpeed(40f, 30f, 20f);

            RegisterComponent(new Positionable(this));
            RegisterComponent(new SinglePointMovement(this, 30));
            RegisterComponent(new AimedLinearMovement(this, 4, speed));
            RegisterComponent(new ConstantRoll(this, .15f));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new ConstantSpin2D(this, .25f));
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Kamikase", 1f, .9f, this), 2.2f));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Kamikase")));
            RegisterComponent(new StandardDamageModel(this, 20, .035f, 50));
            RegisterComponent(new SimpleExplosionDeath(this, 1.2f, 2.2f));
            RegisterComponent(new RenderableFlasher(this));
            RegisterComponent(new Timer(this, rotateTicks));
            
            // When the point is reached, the Timer (registered with rotateTicks) starts. When it
            // runs out, AimedLinearMovement begins, so the charge can only start after the wait
            // ends.
            GetFirstComponent<SinglePointMovement>().OnPointReached += delegate
            {
                GetFirstComponent<Timer>().Start();
            }; 
            
            GetFirstComponent<Timer>().OnTimeReached += delegate
            {
                GetFirstComponent<AimedLinearMovement>().Begin();
            };

            FinishRegistration();
        }
    }
}
