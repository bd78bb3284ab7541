/*
 * Sets the renderable's transform to the local Transform times the owner's Positionable transform,
 * or times a frozen BaseTransform while Overridden is true.
 */
using ProcyonPlatform.Math;
using DallaLio.Link;

namespace DallaLio.Game.Components
{
    public class TransformedRenderableController : RenderableController
    {
        public Matrix Transform, BaseTransform;

        private bool overridden;
        public bool Overridden
        {
            set
            {
                // The snapshot is taken only on the false-to-true change, so setting true again
                // keeps the first captured transform.
                if (value && !overridden)
                {
                    BaseTransform = GetFirstOwnerComponent<Positionable>().Transform;
                }
                overridden = value;
            }
            get
            {
                return overridden;
            }
        }

        public TransformedRenderableController(ComponentEnemy e, IRenderable r) : base(e, r)
        {
            Transform = Matrix.Identity;
        }

        public override void Transformer()
        {
            Renderable.Transform = Transform * (Overridden ? BaseTransform : GetFirstOwnerComponent<Positionable>().Transform);
        }
    }
}
