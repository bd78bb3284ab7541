using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Flashes the owner's renderables white for a few ticks whenever its damage model loses hit
    /// points. The flash goes into Vector0 of each renderable. TransformedRenderableControllers are
    /// registered under their own type, so they flash only when asked for.
    /// </summary>
    public class RenderableFlasher : Component
    {
        private const float FlashTicks = 6;

        private readonly bool includeTransformed;
        private StandardDamageModel damage;
        private int lastHitPoints;
        private float flash;

        public override void Reset()
        {
            flash = 0;
        }

        public RenderableFlasher(ComponentEnemy e) : this(e, false)
        {
        }

        public RenderableFlasher(ComponentEnemy e, bool includeTransformed) : base(e)
        {
            this.includeTransformed = includeTransformed;

            // Runs after the damage model's own handler, which is registered first.
            e.OnApplyDamage += (players) =>
            {
                if (damage == null)
                {
                    damage = GetFirstOwnerComponent<StandardDamageModel>();
                    lastHitPoints = damage.HitPoints;
                }
                // Only a drop flashes, so the refill after a reset does not.
                if (damage.HitPoints < lastHitPoints)
                {
                    flash = 1;
                }
                lastHitPoints = damage.HitPoints;
            };
            e.OnTick += (dt) =>
            {
                flash = System.Math.Max(0, flash - dt / FlashTicks);
            };
            e.OnUpdateRenderables += () =>
            {
                Vector4 value = new Vector4(flash, flash, flash, 0);
                RenderableController controller;
                for (int i = 0; (controller = GetOwnerComponent<RenderableController>(i)) != null; i++)
                {
                    controller.Renderable.Vector0 = value;
                }
                if (includeTransformed)
                {
                    TransformedRenderableController transformed;
                    for (int i = 0; (transformed = GetOwnerComponent<TransformedRenderableController>(i)) != null; i++)
                    {
                        transformed.Renderable.Vector0 = value;
                    }
                }
            };
        }
    }
}
