namespace DallaLio.Game.Components
{
    /// <summary>
    /// On kill: one explosion with sound at the owner's position, then the owner is deactivated.
    /// </summary>
    public class SimpleExplosionDeath : Component
    {
        public override void Reset()
        {
        }

        public SimpleExplosionDeath(ComponentEnemy e, float minScale, float maxScale) : base(e)
        {
            e.OnKill += () =>
            {
                Entity.Level.MakeExplosion(GetFirstOwnerComponent<Positionable>().GetFullPosition(), minScale, maxScale, true);
                Entity.Active = false;
            };
        }
    }
}
