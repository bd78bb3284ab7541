namespace DallaLio.Game
{
    /// <summary>
    /// Untyped view of a ComponentProperty, so the enemy can reset and set its properties by name.
    /// </summary>
    public interface IComponentProperty
    {
        void Reset();
        void SetValue(object o);
    }
}
