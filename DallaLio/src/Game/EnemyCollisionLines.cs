/*
 * Tests hits against a 2D tree of line segments loaded from content, for an enemy placed in the
 * world by a transform matrix. Each query is moved into the tree's local space through a cached
 * inverse transform and tested in the XY plane only, so the query's Z is dropped. Setting
 * Transform recomputes the inverse and the world-space center. The constructor sets Transform to
 * identity only after loading the tree, because the setter reads the tree.
 */
namespace DallaLio.Game
{
    using DallaLio.Link;
    using DallaLio.Math;
    using DallaLio.Utility;
    using ProcyonPlatform.Math;

    internal class EnemyCollisionLines : IEnemyCollision
    {
        private Matrix transform;
        private Matrix invTransform;
        /// <summary>
        /// This is the length of the tree's box extent, fixed at construction. Later transforms do
        /// not change it.
        /// </summary>
        private float boundRadius;

        public Vector3 BeamCenterOffset { get; set; }

        public bool Active { get; set; }

        public float DamageMultiplier { get; set; }

        public IEnemy Owner { get; private set; }

        public int Identifier { get; set; }

        public Vector3 Center { get; private set; }

        public float BoundRadius
        {
            get
            {
                return boundRadius;
            }
        }

        public Vector3 TransformedCenter { get; private set; }

        private LineTreeNode tree;

        /// <summary>
        /// This is fixed at 1000. Unlike the mesh version, this class offers no way to lower it.
        /// </summary>
        public float MinXHack
        {
            get { return 1000f; }
        }

        public float BeamHackRadius { get; private set; }

        public Matrix Transform
        {
            get
            {
                return transform;
            }
            // The inverse is cached here because both Collides overloads use it on every query.
            // The center is the 2D box center lifted to Z = 0.
            set
            {
                this.transform = value;
                this.invTransform = Matrix.Invert(transform);
                this.Center = new Vector3(this.tree.BoxCenter, 0);
                this.TransformedCenter = Vector3.Transform(new Vector3(this.tree.BoxCenter, 0), transform);
            }
        }

        /// <summary>
        /// Chains to the full constructor with a beam radius of 0.
        /// </summary>
        public EnemyCollisionLines(ILoader loader, string collisionFilename, float damageMultiplier, IEnemy owner) : this(loader, collisionFilename, damageMultiplier, 0, owner) { }

        public EnemyCollisionLines(ILoader loader, string collisionFilename, float damageMultiplier, float beamHackRadius, IEnemy owner)
        {
            this.BeamHackRadius = beamHackRadius;

            this.Center = new Vector3();
            this.Active = true;
            this.DamageMultiplier = damageMultiplier;
            this.Owner = owner;
            this.tree = loader.Load<LineTreeNode>(collisionFilename);

            this.boundRadius = tree.BoxExtent.Length();

            this.Transform = Matrix.Identity;
        }

        public bool Collides(Vector3 sphereCenter, float sphereRadius)
        {
            if (!Active)
                return false;

            // The sphere becomes a circle at its local X and Y, and its radius is used unchanged
            // in local space.
            sphereCenter = Vector3.Transform(sphereCenter, invTransform);
            var c = new Vector2(sphereCenter.X, sphereCenter.Y);
            return Collision.CircleVsLineTree(ref c, sphereRadius, tree);
        }

        /// <summary>
        /// This is a segment test from a to b, where t is the hit fraction along the segment. t is
        /// 0 when inactive and 1 on a miss. A reported hit at, for example, t = 1.4 lies past b, so
        /// it also counts as a miss with t set to 1.
        /// </summary>
        public bool Collides(ref Vector3 a, ref Vector3 b, out float t)
        {
            if (!Active)
            {
                t = 0;
                return false;
            }

            Vector3 vecA;
            Vector3 vecB;

            Vector3.Transform(ref a, ref invTransform, out vecA);
            Vector3.Transform(ref b, ref invTransform, out vecB);

            var vecA2 = new Vector2() { X = vecA.X, Y = vecA.Y };
            var vecB2 = new Vector2() { X = vecB.X, Y = vecB.Y };
           
            var collides = Collision.RayVsLineTree(ref vecA2, ref vecB2, tree, out t);

            if (collides && t <= 1.0f)
                return true;

            t = 1.0f;
            return false;   
        }
    }
}
