using System;

namespace DallaLio.Game
{
    /// <summary>
    /// System attribute for mapping an entity class to an entity type.
    /// Allows us to allocate pools of entities
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class Entity : Attribute
    {
        /// <summary>
        /// Type of entity.
        /// </summary>
        public EntityType Type;

        /// <summary>
        /// Size of the pool initially allocated during startup.
        /// </summary>
        public int PoolSize;

        /// <summary>
        /// A pool size of 0 is used when none is given.
        /// </summary>
        public Entity(EntityType type)
            : this(type, 0)
        {
        }
        public Entity(EntityType type, int poolsize)
        {
            Type = type;
            PoolSize = poolsize;
        }
    }
}
