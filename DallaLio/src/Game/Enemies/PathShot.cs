/*
 * Builds a small enemy from components that follows a path, rolls and, when its path trigger
 * fires, shoots a burst of aimed bullets. Difficulty sets the burst size and aim spread. Each
 * activation picks a random player as the target for the next burst.
 */
namespace DallaLio.Game.Enemies
{
    using DallaLio.Game.Components;
    using DallaLio.Link;
    using DallaLio.Utility;
    using ProcyonPlatform.Math;
    using IRenderable = DallaLio.Link.IRenderable;

    [Entity(EntityType.DemoEnemy, 24)]
    public class PathShot : ComponentEnemy
    {
        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal()
        {

        }

        public PathShot(IRenderer renderer, ILoader content)
        {
            // These defaults hold for any level the switch does not match, such as Hard: three
            // aimed shots with a delay of 5 between them and zero inaccuracy.
            float speed = 0.24f;
            int health = 100;
            float inaccuracy = 0;
            int fireCount = 3;
            int fireDelay = 5;

            switch(DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Medium:
                    fireCount = 2;
                    inaccuracy = 4.0f;
                    break;
                case DifficultyLevel.Easy:
                    fireCount = 1;
                    inaccuracy = 6.0f;
                    break;
            }
                       
            RegisterComponent(new Positionable(this));
            RegisterComponent(new PathFollowComponent(this, speed));
            RegisterComponent(new SingleRandomPathTrigger(this));
            RegisterComponent(new ConstantRoll(this, 0.1f));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new EndPathDeactivate(this)); // prevents early-bird bullets from hitting you offscreen

            RegisterComponent(new AimedBulletShot(this, inaccuracy));

            // The last argument works out to 1.0 * 1.1 * 2 = 2.2, which is twice the 1.1 beam
            // radius passed to the mesh.
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, @"Collision/PathShot", 1.0f, 1.1f, this), 1.0f * 1.1f * 2));
            
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>(@"Models/PathShot")));
            RegisterComponent(new StandardDamageModel(this, 15, 0.07f, health));
            
            float radius = 1.8f;
            RegisterComponent(new MultiExplosion(this, 3, 3, 3, 4, radius, radius, 1.8f, 2.4f, 2.5f, 3.2f, 5f, 3.5f, 20));

            RegisterComponent(new RenderableFlasher(this));

            GetFirstComponent<PathFollowComponent>();
            // Both lambdas below capture this local, so the fire handler reads the target that the
            // latest activation chose. It stays 0 until the first activation.
            int whichPlayer = 0;

            // Chooses a new player index on every activation, using the player count as the bound.
            OnActivate += delegate { whichPlayer = new SmallRandom().NextInt(Level.Players.Length); };
            // Looks up the shot component when the trigger fires and sends fireCount shots,
            // fireDelay apart, at the player in whichPlayer.
            GetFirstComponent<SingleRandomPathTrigger>().OnTriggered += () => GetFirstComponent<AimedBulletShot>().Fire(fireCount, fireDelay, whichPlayer);

            FinishRegistration();
        }
    }
}
