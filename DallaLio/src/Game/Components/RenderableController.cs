using DallaLio.Link;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Shows one renderable while the owner is active and moves it with the owner's transform
    /// whenever the level updates renderables.
    /// </summary>
    public class RenderableController : Component
    {
        public IRenderable Renderable { get; private set; }

        public override void Reset()
        {
            Renderable.Visible = false;
        }

        public RenderableController(ComponentEnemy e, IRenderable renderable) : base(e)
        {
            Renderable = renderable;

            // A renderable hidden while alive (a destroyed part) shows again only when the owner
            // is activated anew.
            e.OnActivate += () =>
            {
                Renderable.Visible = true;
            };
            e.OnDeactivate += () =>
            {
                Renderable.Visible = false;
            };
            e.OnUpdateRenderables += Transformer;
        }

        /// <summary>
        /// Places the renderable; subclasses add a local transform.
        /// </summary>
        public virtual void Transformer()
        {
            Renderable.Transform = GetFirstOwnerComponent<Positionable>().Transform;
        }
    }
}
