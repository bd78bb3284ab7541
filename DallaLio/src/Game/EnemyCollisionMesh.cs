/*
 * Tests hits against a 3D tree of axis-aligned boxes loaded from content, for an enemy placed in
 * the world by a transform matrix. Both queries are mapped into the tree's local space through a
 * cached inverse transform. The Transform setter keeps that inverse in step, and the constructor
 * sets the transform to identity after loading the tree. Unlike the line version, the bound radius
 * comes from the tree's bounding sphere, and MinXHack can be lowered from its 1000 default.
 */
namespace DallaLio.Game
{
    using DallaLio.Link;
    using DallaLio.Math;
    using DallaLio.Utility;
    using ProcyonPlatform.Math;

    public class EnemyCollisionMesh : IEnemyCollision
    {
        private ProcyonPlatform.Math.Matrix transform;
        private ProcyonPlatform.Math.Matrix invTransform;

        private CollisionTreeNode tree;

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
                // This is read from the tree on each call, in local space. The transform does not
                // scale it.
                return this.tree.Sphere.Radius;
            }
        }

        public Vector3 TransformedCenter { get; private set; }

        public float MinXHack
        {
            get
            {
                return this.minXHack;
            }
        }

        public float BeamHackRadius { get; private set; }

        /// <summary>
        /// Replaces the 1000 default with the negated X box extent, so an extent of 2.5 gives -2.5.
        /// Nothing here restores the default.
        /// </summary>
        public void UseMinXHack()
        {
            this.minXHack = -this.tree.BoxExtent.X;
        }

        public ProcyonPlatform.Math.Matrix Transform
        {
            get
            {
                return transform;
            }
            set
            {
                // Center stays in local space, while TransformedCenter is the box center moved by
                // the new transform.
                this.transform = value;
                invTransform = ProcyonPlatform.Math.Matrix.Invert(transform);
                Center = tree.BoxCenter;
                TransformedCenter = Vector3.Transform(tree.BoxCenter, transform);
            }
        }

        public EnemyCollisionMesh(ILoader loader, string collisionFilename, float damageMultiplier, IEnemy owner) : this(loader, collisionFilename, damageMultiplier, 0, owner) { }

        /// <summary>
        /// Field initializers run before the constructor body, so MinXHack reads 1000 until
        /// UseMinXHack is called.
        /// </summary>
        private float minXHack = 1000;

        public EnemyCollisionMesh(ILoader loader, string collisionFilename, float damageMultiplier, float beamHackRadius, IEnemy owner)
        {
            this.BeamHackRadius = beamHackRadius;

            this.Center = new Vector3();
            this.Active = true;
            this.DamageMultiplier = damageMultiplier;
            this.Owner = owner;
            this.tree = loader.Load<CollisionTreeNode>(collisionFilename);

            this.Transform = ProcyonPlatform.Math.Matrix.Identity;
        }

        public bool Collides(Vector3 sphereCenter, float sphereRadius)
        {
            if (!Active)
                return false;

            // The sphere center is moved into local space and tested against the box tree with its
            // radius unchanged.
            sphereCenter = Vector3.Transform(sphereCenter, invTransform);

            return Collision.SphereVsAABBTree(ref sphereCenter, sphereRadius, tree);
        }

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
                        
            // Unlike the line version, the full 3D points are tested. A hit counts only when t is
            // at most 1. Otherwise t is forced to 1 as the miss value.
            var collides = Collision.LineSegmentVsAABBTree(ref vecA, ref vecB, tree, out t);

            if (collides && t <= 1.0f)
                return true;

            t = 1.0f;
            return false;           
        }
    }
}
