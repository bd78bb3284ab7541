/*
 * Builds a small enemy that follows a path, pauses, fires a wave of bullets while paused and
 * resumes once the wave is done. Two delegates set after registration link the pause and the shot.
 * The pause calls the shot's Activate, and the shot's finish calls the pause back to resume
 * movement.
 */
namespace DallaLio.Game.Enemies
{
    using DallaLio.Game.Components;
    using DallaLio.Link;
    using DallaLio.Utility;
    using ProcyonPlatform.Math;
    using IRenderable = DallaLio.Link.IRenderable;

    [Entity(EntityType.DemoEnemy, 12)]
    public class WaveShooter : ComponentEnemy
    {
        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal()
        {

        }

        public WaveShooter(IRenderer renderer, ILoader content)
        {
            float speed = 0.24f;
            float rotateSpeed = 0.2f;
            int health = 250;
            float radius = 1.75f;

            // These defaults hold for any level other than Hard and Easy, such as Medium: 10
            // bullets over an arc of 30 at speed factor 0.3. Hard widens this to 30 bullets over
            // 70 at 0.4, and Easy narrows it to 5 over 20 at 0.2.
            int numBullets = 10;
            float arc = 30;
            float speedMod = 0.3f;

            switch (DifficultyManager.Difficulty)
            {
                case DifficultyLevel.Hard:
                    arc = 70;
                    speedMod = 0.4f;
                    numBullets = 30;
                    break;
                case DifficultyLevel.Easy:
                    arc = 20;
                    numBullets = 5;
                    speedMod = 0.2f;
                    break;
            }

            RegisterComponent(new Positionable(this));
            RegisterComponent(new PathPause(this, 30, 30));
            RegisterComponent(new PathFollowComponent(this, speed));
            RegisterComponent(new PathAngleComponent(this, rotateSpeed, MathHelper.Pi / 4));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new EndPathDeactivate(this)); // prevents early-bird bullets from hitting you offscreen

            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, @"Collision/WaveShooter", 1.0f, this), 1.0f * 1.1f * 2));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>(@"Models/WaveShooter")));

            RegisterComponent(new WaveBulletShot(this, Vector2.Zero, 0, numBullets, arc, speedMod, 1, 0f));
            
            RegisterComponent(new StandardDamageModel(this, 15, 0.1f, health));
            RegisterComponent(new MultiExplosion(this, 3, 5, 2, 4, radius, radius / 2, 2.0f, 2.4f, 3, 3.5f, 5, 4.5f, 20));

            RegisterComponent(new RenderableFlasher(this));

            FinishRegistration();

            // These are plain assignments, not +=, so each one replaces any handler already held.
            // Together they form the loop pause, fire, resume.
            GetFirstComponent<PathPause>().OnPathPaused = GetFirstComponent<WaveBulletShot>().Activate;
            GetFirstComponent<WaveBulletShot>().OnFinished = GetFirstComponent<PathPause>().ResumePathMovement;
        }
    }
}
