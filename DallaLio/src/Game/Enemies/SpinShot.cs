/*
 * Builds a spinning enemy that moves along a path and streams bullets from a fixed forward point,
 * switching between firing and cruising on each path trigger. The body, front ring and back ring
 * each get their own collision mesh and model. On every tick the two rings are turned about the X
 * axis in opposite directions. Collision and rendering take the same matrices, so hits line up
 * with what is drawn. The ring angle is the only state kept across ticks, and ResetInternal zeroes
 * it.
 */
namespace DallaLio.Game.Enemies
{
    using DallaLio.Game.Components;
    using DallaLio.Link;
    using DallaLio.Utility;
    using ProcyonPlatform.Math;

    [Entity(EntityType.Enemy, 8)]
    public class SpinShot : ComponentEnemy
    {
        private float rotation;
        /// <summary>
        /// When true, the stream is started with 15 instead of 5.
        /// </summary>
        private ComponentProperty<bool> PinkBullets;

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal()
        {
            rotation = 0;
        }

        public SpinShot(IRenderer renderer, ILoader content)
        {
            PinkBullets = RegisterProperty("PinkBullets", false);

            float speed = DifficultyManager.GetSpeed(0.044f, 0.049f, 0.055f);
            int fireRate = 4;
            // The base bullet speed is 0.24 * 0.4 = 0.096. Easy scales it to 0.0768 and Medium to
            // 0.0864. Hard keeps 0.096 and fireRate 4 and turns on radial.
            float bulletSpeed = 0.24f * 0.4f;
            int health = 1920;
            var radial = false;
            switch(DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Easy:
                    bulletSpeed *= 0.8f;
                    fireRate = 9;
                    break;
                case DifficultyLevel.Medium:
                    bulletSpeed *= 0.9f;
                    fireRate = 6;
                    break;
                case DifficultyLevel.Hard:
                    radial = true;
                    break;
            }

            RegisterComponent(new Positionable(this));
            RegisterComponent(new PathFollowComponent(this, 0.11f));
            RegisterComponent(new PositionTranslation(this));
            RegisterComponent(new ConstantSpin2D(this, speed));

            RegisterComponent(new ForwardBulletStream(this, new Vector3(-1.20797f, 0f, 0f), new Vector2(-0.06f, 0), fireRate, bulletSpeed, true, radial));

            // The controllers are indexed 0, 1 and 2 in this order. The tick handler takes index 1
            // as the front ring and index 2 as the back ring.
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/SpinShot-Body", 1f, this)));
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/SpinShot-FrontRing", 1f, this)));
            RegisterComponent(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/SpinShot-BackRing", 1f, this)));

            RegisterComponent(new RenderableController(this, content.Load<DallaLio.Link.IRenderable>("Models/SpinShot-Body")));
            // The two transformed controllers are indexed 0 for the front ring and 1 for the back
            // ring. The body's plain controller gets no per-tick transform here.
            RegisterComponent(new TransformedRenderableController(this, content.Load<DallaLio.Link.IRenderable>("Models/SpinShot-FrontRing")));
            RegisterComponent(new TransformedRenderableController(this, content.Load<DallaLio.Link.IRenderable>("Models/SpinShot-BackRing")));

            RegisterComponent(new StandardDamageModel(this, 60, 0.75f, health));
            float radius = 1.75f;
            RegisterComponent(new MultiExplosion(this, 3, 5, 2, 4, radius, radius / 2, 2.0f, 2.4f, 3, 3.5f, 5, 4.5f, 20));
            RegisterComponent(new RenderableFlasher(this, true));

            FinishRegistration();

            var path = GetFirstComponent<PathFollowComponent>();

            path.OnPathEnd += () => Active = false;

            var pos = GetFirstComponent<Positionable>();
            var bulletShot = GetFirstComponent<ForwardBulletStream>();
            var spinner = GetFirstComponent<ConstantSpin2D>();

            // Each trigger flips the stream. A running stream stops and the path speed doubles. A
            // stopped one starts and the speed halves, for example 0.11 to 0.055 while firing and
            // back to 0.11 afterwards. The second check reads Enabled after the flip, so the speed
            // change follows the new state.
            path.OnTriggered += () =>
            {
                if (bulletShot.Enabled)
                {
                    bulletShot.Stop();
                }
                else
                {
                    bulletShot.Start(PinkBullets.Value ? 15 : 5);
                }

                if (bulletShot.Enabled)
                {
                    path.Speed /= 2;
                }
                else
                {
                    path.Speed *= 2;
                }
            };

            OnTick += (dt) =>
            {
                // The angle grows by the spin speed times dt. The sign of the spinner's SpinSpeed
                // sets the direction: the front ring turns with it and the back ring against it.
                rotation += speed * dt;
                var mat = Matrix.CreateRotationX(rotation * System.Math.Sign(spinner.SpinSpeed));
                var rmat = Matrix.CreateRotationX(-rotation * System.Math.Sign(spinner.SpinSpeed));

                GetComponent<CollisionController>(1).Transform = mat;
                GetComponent<CollisionController>(2).Transform = rmat;

                GetComponent<TransformedRenderableController>(0).Transform = mat;
                GetComponent<TransformedRenderableController>(1).Transform = rmat;
            };
        }

    }
}
