/*
 * Builds a large enemy that moves between points and stops at each one to fire bullet bursts. Each
 * time MultiPointMovement reports a point reached, all four BulletBurst components fire and a
 * Timer is started for the length of the burst. When the Timer expires, movement continues to the
 * next point. Bullet count and delay depend on difficulty, and the PinkBullets property changes
 * the value passed to Fire.
 */
using DallaLio.Game.Components;
using ProcyonPlatform.Math;
using DallaLio.Utility;
using DallaLio.Link;
using System.Collections.Generic;

namespace DallaLio.Game.Enemies
{
    [DallaLio.Game.Entity(DallaLio.Game.EntityType.Enemy, 6)]
    public class Midsize : DallaLio.Game.Components.ComponentEnemy
    {
        private SmallRandom rand = new SmallRandom();

        private List<BulletBurst> shooters = new List<BulletBurst>();

        /// <summary>
        /// A named property that defaults to false. When it is true, each shooter is fired with 15
        /// instead of 5.
        /// </summary>
        private ComponentProperty<bool> PinkBullets;

        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        protected override void ResetInternal() { }

        public Midsize(IRenderer renderer, ILoader content)
        {
            PinkBullets = RegisterProperty("PinkBullets", false);

            int hitPoints = 1600;
            int bulletCount = 5;
            int bulletDelay = 30;

            // Set the bullet count to the maximum on hard mode.
            if (DifficultyManager.Difficulty == DifficultyLevel.Hard)
            {
                bulletCount = 25;
                bulletDelay = 6;
            }

            // Medium fires 10 bullets every 15 ticks, and Easy keeps 5 bullets every 30. The two
            // difficulty checks cannot both match.
            if (DifficultyManager.Difficulty == DifficultyLevel.Medium)
            {
                bulletDelay = 15;
                bulletCount = 10;
            }

            RegisterComponent(new Positionable(this));
            RegisterComponent(new MultiPointMovement(this, 90, 30, 60));
            RegisterComponent(new StandardTransform(this));
            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Midsize", 1f, this)));
            RegisterComponent(new RenderableController(this, content.Load<IRenderable>("Models/Midsize")));
            RegisterComponent(new StandardDamageModel(this, 60, .2f, hitPoints));
            RegisterComponent(new LargeExplosionDeath(this, Vector2.Zero, 1.5f, 4.0f, 5, 7.0f, 5.5f, 15, .2f));
            RegisterComponent(new RenderableFlasher(this));
            // The handler below starts this Timer with an explicit length computed from the burst
            // settings.
            RegisterComponent(new Timer(this, 1000));

            // Two shooters share the upper mount (+Y) and two share the lower mount (-Y), with the
            // offset scaled by 1.7. The fifth argument spreads them at -25, -10, 10 and 25, and
            // the final flag is true for the upper pair and false for the lower.
            shooters.Add(new BulletBurst(this, new Vector3(-1.53214f, 1.32697f, 0) * 1.7f, bulletCount, bulletDelay, -25, true));
            shooters.Add(new BulletBurst(this, new Vector3(-1.53214f, 1.32697f, 0) * 1.7f, bulletCount, bulletDelay, -10, true));
            shooters.Add(new BulletBurst(this, new Vector3(-1.53214f, -1.32697f, 0) * 1.7f, bulletCount, bulletDelay, 10, false));
            shooters.Add(new BulletBurst(this, new Vector3(-1.53214f, -1.32697f, 0) * 1.7f, bulletCount, bulletDelay, 25, false));

            foreach (var b in shooters)
                RegisterComponent(b);

            GetFirstComponent<MultiPointMovement>().OnPointReached += delegate
            {
                foreach (var shooter in shooters)
                {
                    shooter.Fire(PinkBullets.Value ? 15 : 5);
                }

                // The wait covers the whole burst plus one delay: Easy gives (5+1)*30 = 180 ticks,
                // Medium (10+1)*15 = 165, and Hard (25+1)*6 = 156.
                GetFirstComponent<Timer>().Start((bulletCount + 1) * bulletDelay);
            };

            GetFirstComponent<Timer>().OnTimeReached += delegate
            {
                GetFirstComponent<MultiPointMovement>().Continue();
            };
        
            FinishRegistration();
        }
    }
}
