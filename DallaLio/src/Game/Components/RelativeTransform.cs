namespace DallaLio.Game.Components
{
    /// <summary>
    /// Carries the owner along with a parent: each tick the owner's own transform is placed in
    /// the parent's space. It must be registered after whatever builds the owner's transform.
    /// </summary>
    public class RelativeTransform : Component
    {
        public override void Reset()
        {
        }

        public RelativeTransform(ComponentEnemy e, Positionable parent) : base(e)
        {
            e.OnTick += (dt) =>
            {
                Positionable pos = GetFirstOwnerComponent<Positionable>();
                pos.Transform = pos.Transform * parent.Transform;
            };
        }
    }
}
