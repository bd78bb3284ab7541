/*
 * A collision sphere attached to an enemy, stored as a center offset plus radius and moved into
 * place by a transform matrix. Setting Transform recomputes the world center once, so both
 * Collides overloads read a cached value instead of transforming on every test. Owner,
 * DamageMultiplier and Identifier are carried for callers. The sphere test honors Active, while
 * the segment test passes straight to Collision.SphereVsSegment.
 */
using ProcyonPlatform.Math;
using DallaLio.Math;

namespace DallaLio.Game
{
    internal class EnemyCollisionSphere : IEnemyCollision
    {
        private Vector3 transformedCenter;
        private Matrix transform;

        public bool Active
        {
            get;
            set;
        }

        public float DamageMultiplier
        {
            get;
            set;
        }

        public IEnemy Owner
        {
            get;
            private set;
        }

        public Vector3 Center
        {
            get;
            private set;
        }

        public float BoundRadius
        {
            get;
            private set;
        }

        public Vector3 TransformedCenter
        {
            get { return transformedCenter; }
        }

        public int Identifier
        {
            get;
            set;
        }

        public Vector3 BeamCenterOffset
        {
            get;
            set;
        }

        public float MinXHack
        {
            get { return 1000; }
        }

        public float BeamHackRadius
        {
            get { return BoundRadius * 2.5f; }
        }

        public Matrix Transform
        {
            get
            {
                return transform;
            }
            set
            {
                transform = value;                
                transformedCenter = Vector3.Transform(Center, transform);
            }
        }

        public EnemyCollisionSphere(Vector3 centerOffset, float radius, float damageMultiplier, IEnemy owner)
        {
            Center = centerOffset;
            Active = true;
            DamageMultiplier = damageMultiplier;
            Owner = owner;
            BoundRadius = radius;
            // Assigned last so the setter caches TransformedCenter from the Center set above. With
            // the identity matrix it equals Center until a caller assigns another transform.
            Transform = Matrix.Identity;
        }

        public bool Collides(Vector3 sphereCenter, float sphereRadius)
        {
            if (!Active)
            {
                return false;
            }

            // Only X and Y are compared, so this is a circle overlap in the XY plane and depth is
            // ignored. Example: cached center (11,5) and probe (14,9) with radius 1 against
            // BoundRadius 4 give 9+16=25 <= 5*5, a hit, since touching counts.
            float dx = sphereCenter.X - this.transformedCenter.X;
            float dy = sphereCenter.Y - this.transformedCenter.Y;

            float brSum = sphereRadius + this.BoundRadius;

            return (dx * dx + dy * dy) <= (brSum * brSum);
        }

        public bool Collides(ref Vector3 segmentA, ref Vector3 segmentB, out float t)
        {            
            return Collision.SphereVsSegment(ref this.transformedCenter, this.BoundRadius, ref segmentA, ref segmentB, out t);
        }
    }
}
