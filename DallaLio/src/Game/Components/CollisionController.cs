/*
 * Keeps one collision shape in step with its enemy. Each tick, the shape's transform is set from
 * the enemy's first Positionable, optionally preceded by a local offset transform. Damage through
 * the shape is held near zero until the shape comes within an area around the origin, and a kill
 * can switch the shape off.
 */
using System;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    public class CollisionController : Component
    {
        public Matrix Transform
        {
            get { return transform; }
            set { transformSet = true; transform = value; }
        }

        public override void Reset()
        {
            Collision.Active = true;
            Transform = Matrix.Identity;
            // This must come after the Transform assignment, because that setter marks the
            // transform as set.
            transformSet = false;
        }

        public IEnemyCollision Collision { get; private set; }
        
        private Matrix transform = Matrix.Identity;
        private bool transformSet = false;

        public CollisionController(ComponentEnemy e, IEnemyCollision collision, float extent) : base(e)
        {
            Setup(e, collision, true, extent);
        }

        public CollisionController(ComponentEnemy e, IEnemyCollision collision, bool disableOnKill) : base(e)
        {
            Setup(e, collision, disableOnKill, -1000f);
        }

        public CollisionController(ComponentEnemy e, IEnemyCollision collision) : base(e)
        {
            Setup(e, collision, true, -1000f);
        }

        private void Setup(ComponentEnemy e, IEnemyCollision collision, bool disableOnKill, float extent)
        {
            Collision = collision;
            float multiplier = Collision.DamageMultiplier;
            // The original multiplier is saved, and the live one is capped at 0.001 until the
            // restore check below passes.
            Collision.DamageMultiplier = System.Math.Min(Collision.DamageMultiplier, 0.001f);
            e.OnTick += (float dt) =>
            {
                if (transformSet)
                {
                    Collision.Transform = Transform * GetOwnerComponent<Positionable>(0).Transform;
                }
                else
                {
                    Collision.Transform = GetOwnerComponent<Positionable>(0).Transform;
                }

                // A multiplier of exactly zero is never restored, because Min(0, 0.001) stays 0
                // and this check excludes it.
                if (Collision.DamageMultiplier != 0 && Collision.DamageMultiplier < 0.01f)
                {
                    Vector3 worldTranslate = Vector3.Transform(new Vector3(), Collision.Transform);

                    // With the default extent of -1000, the test passes for any centre within
                    // about 1020 units. With extent 0 and BoundRadius 2, a centre at X 21 gives
                    // 19, which is inside the limit of 20.
                    if (System.Math.Abs(worldTranslate.X) - Collision.BoundRadius + extent < 20f &&
                        System.Math.Abs(worldTranslate.Y) - Collision.BoundRadius + extent < 15f)
                    {
                            Collision.DamageMultiplier = multiplier;
                    }
                }
            };
            e.OnKill += () =>
            {
                // The shape is switched off only when disableOnKill is set; Reset switches it back
                // on.
                if (disableOnKill)
                {
                    Collision.Active = false;
                }
            };
        }
    }
}
