/*
 * Builds a boss claw as a compound enemy whose parts are registered in a fixed order and then
 * sealed with FinishRegistration. The claw follows its parent's Positionable through
 * RelativeTransform, and an OpenCloseMovement component swings it between two angles. The Open and
 * Close calls drive that movement, and its opened and closed events are passed on through the
 * claw's public trigger fields. The claw is neither a small enemy nor scored.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using ProcyonPlatform.Math;
namespace DallaLio.Game.Enemies
{
    public class Boss2Claw : CompoundComponentEnemy
    {
        public override bool IsSmallEnemy
        {
            get
            {
                return false;
            }
        }
        public override bool Scored
        {
            get
            {
                return false;
            }
        }
        public Boss2Claw(IRenderer renderer, ILoader content, ComponentEnemy parent, bool inverse)
        {
            this.Controlled = true;
            base.RegisterComponent<Positionable>(new Positionable(this));

            // The offset vector scaled by 1.3 comes to about (-7.157, 5.440), and the swing runs
            // from 0 to -45 degrees, which is about -0.785 radians.
            base.RegisterComponent<OpenCloseMovement>(new OpenCloseMovement(this, new Vector2(-5.50505f, 4.18432f) * 1.3f, 0f, MathHelper.ToRadians(-45f), 60, 60, true));
            base.RegisterComponent<StandardTransform>(new StandardTransform(this));
            if (inverse)
            {
                // For an inverse claw, every tick multiplies the Positionable transform by a
                // rotation of about pi around X. This turns the claw half a turn so that one model
                // can serve both sides.
                this.OnTick += (float dt) => {this.GetFirstComponent<Positionable>().Transform = this.GetFirstComponent<Positionable>().Transform * Matrix.CreateRotationX(3.14159f);};
            }
            base.RegisterComponent<RelativeTransform>(new RelativeTransform(this, parent.GetFirstComponent<Positionable>()));
            base.RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/Boss2New-Claw")));
            base.RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss2New-Claw", 0f, this)));
            this.FinishRegistration();

            this.GetFirstComponent<OpenCloseMovement>().OnOpened += delegate
            {
                // The null check means the event is simply dropped when no listener is attached.
                if (this.OnOpened != null)
                {
                    this.OnOpened();
                }
            };
            
            this.GetFirstComponent<OpenCloseMovement>().OnClosed += delegate
            {
                if (this.OnClosed != null)
                {
                    this.OnClosed();
                }
            };
        }
        protected override void ResetInternal()
        {
        }
        public void Hide()
        {
            int index = 0;
            RenderableController component;
            // Walks the renderers by index and stops at the first null, so every renderer up to
            // the first gap is hidden.
            while ((component = base.GetComponent<RenderableController>(index)) != null)
            {
                component.Renderable.Visible = false;
                index++;
            }
        }
        public void Open()
        {
            this.GetFirstComponent<OpenCloseMovement>().Open();
            // OnOpening fires only after the movement has been told to open; Close raises no
            // matching trigger.
            if (this.OnOpening != null)
            {
                this.OnOpening();
            }
        }
        public void Close()
        {
            this.GetFirstComponent<OpenCloseMovement>().Close();
        }
        public Game.Components.Component.ComponentTrigger OnOpened;

        public Game.Components.Component.ComponentTrigger OnOpening;

        public Game.Components.Component.ComponentTrigger OnClosed;

        public Game.Components.Component.ComponentTrigger OnFlapOpened;

        public Game.Components.Component.ComponentTrigger OnFlapOpening;

        public Game.Components.Component.ComponentTrigger OnFlapClosed;
    }
}
