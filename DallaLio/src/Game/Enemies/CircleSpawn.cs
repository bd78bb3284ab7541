/*
 * A spawner with no model or collision that, on its first tick, takes SpawnCount mines from the
 * pool, gives each its orbit settings and an evenly spaced starting angle, queues them into the
 * level and then deactivates itself.
 */
using DallaLio.Game.Components;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Enemies
{
    [Entity(EntityType.Enemy, 8)]
    class CircleSpawn : ComponentEnemy
    {
        ComponentProperty<int> SpawnCount;
        ComponentProperty<Vector2> CircleTargetPoint;
        ComponentProperty<float> CircleSpinSpeed;
        ComponentProperty<float> CircleShrinkSpeed;
        ComponentProperty<bool> Reverse;

        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        protected override void ResetInternal()
        {
        }

        public CircleSpawn()
        {
            this.SpawnCount = this.RegisterProperty<int>("SpawnCount", 0);
            this.CircleTargetPoint = this.RegisterProperty<Vector2>("CircleTargetPoint", new Vector2(-4f, 0f));
            this.CircleSpinSpeed = this.RegisterProperty<float>("CircleSpinSpeed", 0.024f);
            this.CircleShrinkSpeed = this.RegisterProperty<float>("CircleShrinkSpeed", 0.065f);
            this.Reverse = this.RegisterProperty<bool>("Reverse", false);


            this.FinishRegistration();
        }

        public override void Tick(float dt)
        {
            // With SpawnCount 0 the loop never runs, so the division below is never reached with a
            // zero count.
            for (int i = 0; i < this.SpawnCount.Value; i++)
            {
                IEnemy enemy = (IEnemy)EntityManager.GetPooled("CircleMine");
                // Reset comes before the properties so the pooled mine's radius and spin are
                // restored first; FinishCreation then applies difficulty scaling to the values
                // just set.
                enemy.Reset();
                EntityManager.SetProperty(enemy, "CircleShrinkSpeed", this.CircleShrinkSpeed.Value);
                // Reverse flips the orbit direction by negating the orbit speed.
                EntityManager.SetProperty(enemy, "CircleSpinSpeed", this.CircleSpinSpeed.Value * (Reverse.Value ? -1f : 1f));
                EntityManager.SetProperty(enemy, "CircleTargetPoint", this.CircleTargetPoint.Value);
                // Spaces mines evenly around a full turn: with SpawnCount 4 they start at 0,
                // 1.5708, 3.1416 and 4.7124.
                EntityManager.SetProperty(enemy, "InitialTheta", ((float)i / this.SpawnCount.Value) * 6.28319f);
                enemy.FinishCreation();
                this.Level.EnqueueEnemy(enemy);
            }

            this.Active = false;
        }
    }
}
