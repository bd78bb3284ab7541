/*
 * A path-following enemy that pauses along its path, fires homing bullets from two mirrored
 * muzzles, waits on a timer and then resumes. PathPause raises OnPathPaused, which fires and
 * starts the Timer; the Timer's OnTimeReached then calls back into PathPause to resume path
 * movement. Difficulty sets the bullets' third constructor argument and whether one or both
 * muzzles fire.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Enemies
{
    /* Shoots 2 bullets that follow the player for a while */

    [Entity(EntityType.Enemy, 10)]
    public class HomingShooter : ComponentEnemy
    {
        /// <summary>
        /// Captured at construction, so the pause handler uses the difficulty in force when this
        /// instance was built.
        /// </summary>
        private DifficultyLevel difficulty;
        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal()
        {
        }

        SmallRandom rand = SmallRandom.Unique();
        public HomingShooter(IRenderer renderer, ILoader content)
        {
            float speed = 0.33f;
            float turn = 0.7f, spacingSpeed = 0.255f;
            int hp = 400;
            float radius = 2.25f;

            // Default 0.255 for Medium or any unlisted level; Hard raises it to 0.35, Easy lowers
            // it to 0.2.
            this.difficulty = DifficultyManager.Difficulty;
            switch(DifficultyManager.Difficulty) {
                case DifficultyLevel.Hard:
                    spacingSpeed = 0.35f;
                    break;
                case DifficultyLevel.Easy:
                    spacingSpeed = 0.2f;
                    break;
            }

            this.RegisterComponent<Positionable>(new Positionable(this));
            this.RegisterComponent<PathPause>(new PathPause(this, 30, 30));
            this.RegisterComponent<PathFollowComponent>(new PathFollowComponent(this, speed));
            this.RegisterComponent<PathAngleComponent>(new PathAngleComponent(this, turn, 0.7853975f));
            this.RegisterComponent<StandardTransform>(new StandardTransform(this));
            this.RegisterComponent<EndPathDeactivate>(new EndPathDeactivate(this));

            this.RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionMesh(content, "Collision/HomingShooter", 1f, 1.45f, this)));

            this.RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/HomingShooter")));
            // The two shots sit at mirrored offsets above and below the centreline with opposite
            // angles, -45 and 45.
            this.RegisterComponent<HomingBulletShot>(new HomingBulletShot(this, new Vector2(-1.6678f, 1.31635f), spacingSpeed, -45f));
            this.RegisterComponent<HomingBulletShot>(new HomingBulletShot(this, new Vector2(-1.6678f, -1.31635f), spacingSpeed, 45f));

            this.RegisterComponent<StandardDamageModel>(new StandardDamageModel(this, 25, 0.1f, hp));
            this.RegisterComponent<MultiExplosion>(new MultiExplosion(this, 6, 3, 2, 4, radius, radius, 1f, 2f, 2f, 2.9f, 5f, 3.5f, 20));

            this.RegisterComponent<RenderableFlasher>(new RenderableFlasher(this));
            this.RegisterComponent<Timer>(new Timer(this, 20));

            this.FinishRegistration();

            PathPause pause = this.GetFirstComponent<PathPause>();
            pause.OnPathPaused = delegate()
            {
                // On Easy a single shot, picked at random from the two registered, fires per
                // pause; otherwise both fire.
                if(this.difficulty == DifficultyLevel.Easy) {
                    this.GetComponent<HomingBulletShot>(rand.NextInt(2)).Fire(1, 100);
                } else {
                    this.GetComponent<HomingBulletShot>(0).Fire(1, 100);
                    this.GetComponent<HomingBulletShot>(1).Fire(1, 100);
                }
                // Path movement resumes only when this Timer, built with 20, reaches its time.
                this.GetFirstComponent<Timer>().Start();
            };
            this.GetFirstComponent<Timer>().OnTimeReached = this.GetFirstComponent<PathPause>().ResumePathMovement;
        }
    }
}
