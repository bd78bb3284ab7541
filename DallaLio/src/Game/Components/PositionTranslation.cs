using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Rebuilds the owner's transform from its position alone, with no turn or roll; spinning
    /// enemies register it before ConstantSpin2D, which adds the rotation.
    /// </summary>
    public class PositionTranslation : Component
    {
        public override void Reset()
        {
        }

        public PositionTranslation(ComponentEnemy e) : base(e)
        {
            e.OnTick += (dt) =>
            {
                Positionable pos = GetFirstOwnerComponent<Positionable>();
                pos.Transform = Matrix.CreateTranslation(pos.Position3);
            };
        }
    }
}
