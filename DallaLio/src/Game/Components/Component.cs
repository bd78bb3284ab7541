namespace DallaLio.Game.Components
{
  /// <summary>
  /// Derive to make game logic components
  /// Compoenents are how the physics, drawing, and
  /// game logic of an object are handled.
  /// </summary>
  public abstract class Component
  {
    public ComponentEnemy Entity { get; private set; }

    /// <summary>
    /// The owner is set only here; with a null entity, owner lookups throw.
    /// </summary>
    protected Component(ComponentEnemy entity)
    {
      Entity = entity;
    }

    public ComponentType GetOwnerComponent<ComponentType>(int index) where ComponentType : Component
    {
      return Entity.GetComponent<ComponentType>(index);
    }

    public ComponentType GetFirstOwnerComponent<ComponentType>() where ComponentType : Component
    {
      // Index 0 is the owner's first component of this kind.
      return Entity.GetComponent<ComponentType>(0);
    }

    public abstract void Reset();

    public delegate void ComponentTrigger();
  }
}
