using System;
using System.Collections.Generic;
using System.Reflection;
using DallaLio.Game.Components;
using DallaLio.Link;

namespace DallaLio.Game
{
    /// <summary>
    /// Knows every class marked with the Entity attribute by its class name, which is the name
    /// level files use. It builds entities by name and keeps the pools of enemy types that have a
    /// pool size. Pools are built for a level and kept while the level's content stays loaded, so
    /// a pooled enemy must go back through ReturnToPool when it is done.
    /// </summary>
    public static class EntityManager
    {
        private class EntityInfo
        {
            public Type Type;
            public Entity Attribute;
        }

        private static Dictionary<string, EntityInfo> entities = new Dictionary<string, EntityInfo>();
        private static Dictionary<string, Stack<IEnemy>> pools = new Dictionary<string, Stack<IEnemy>>();

        private static IRenderer poolRenderer;
        private static ILoader poolLoader;

        // What the pools were built for; mirrors the check that decides whether level content is
        // reloaded (Level.ShouldUnload), since pooled enemies hold that content.
        private static int poolLevelIndex = -1;
        private static DifficultyLevel poolDifficulty;
        private static int poolPlayerCount;

        /// <summary>
        /// Registers the Entity classes of every loaded assembly, skipping framework assemblies as
        /// the content loader does.
        /// </summary>
        public static void Initialize(IRenderer renderer, ILoader loader)
        {
            lock (pools)
            {
                entities.Clear();
                pools.Clear();
                poolLevelIndex = -1;
                poolRenderer = renderer;
                poolLoader = loader;

                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.FullName.StartsWith("Microsoft.") || assembly.FullName.StartsWith("System."))
                    {
                        continue;
                    }
                    foreach (Type type in assembly.GetTypes())
                    {
                        var attributes = (Entity[])type.GetCustomAttributes(typeof(Entity), false);
                        if (attributes.Length != 0)
                        {
                            entities.Add(type.Name, new EntityInfo { Type = type, Attribute = attributes[0] });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills every pool to its size for the level about to start. Pools built for the same
        /// level, difficulty and player count are kept, as their content is still loaded.
        /// </summary>
        public static void BuildPools(IRenderer renderer, ILoader loader, int levelIndex)
        {
            lock (pools)
            {
                poolRenderer = renderer;
                poolLoader = loader;
                if (levelIndex == poolLevelIndex && DifficultyManager.Difficulty == poolDifficulty && DifficultyManager.PlayerCount == poolPlayerCount)
                {
                    return;
                }
                poolLevelIndex = levelIndex;
                poolDifficulty = DifficultyManager.Difficulty;
                poolPlayerCount = DifficultyManager.PlayerCount;

                pools.Clear();
                foreach (var pair in entities)
                {
                    int size = pair.Value.Attribute.PoolSize;
                    if (size <= 0)
                    {
                        continue;
                    }
                    var pool = new Stack<IEnemy>(size);
                    for (int i = 0; i < size; i++)
                    {
                        pool.Push(CreatePooled(pair.Key));
                    }
                    pools.Add(pair.Key, pool);
                }
            }
        }

        /// <summary>
        /// Builds a new entity of the named class with whichever constructor it has: (IRenderer,
        /// ILoader), (IRenderer, ILoader, Level) with no level yet, or none.
        /// </summary>
        public static T Create<T>(string typeName, IRenderer renderer, ILoader loader)
        {
            Type type = GetInfo(typeName).Type;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            ConstructorInfo constructor = type.GetConstructor(flags, null, new Type[] { typeof(IRenderer), typeof(ILoader) }, null);
            if (constructor != null)
            {
                return (T)constructor.Invoke(new object[] { renderer, loader });
            }
            constructor = type.GetConstructor(flags, null, new Type[] { typeof(IRenderer), typeof(ILoader), typeof(Level.Level) }, null);
            if (constructor != null)
            {
                return (T)constructor.Invoke(new object[] { renderer, loader, null });
            }
            return (T)Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// Takes an enemy from the named pool, building a new one when the pool is empty. Callers
        /// reset and set it up before use.
        /// </summary>
        public static object GetPooled(string typeName)
        {
            lock (pools)
            {
                Stack<IEnemy> pool;
                if (pools.TryGetValue(typeName, out pool) && pool.Count > 0)
                {
                    return pool.Pop();
                }
                return CreatePooled(typeName);
            }
        }

        public static void ReturnToPool(string poolName, IEnemy enemy)
        {
            lock (pools)
            {
                Stack<IEnemy> pool;
                if (!pools.TryGetValue(poolName, out pool))
                {
                    pool = new Stack<IEnemy>();
                    pools.Add(poolName, pool);
                }
                pool.Push(enemy);
            }
        }

        public static bool IsPooled(string typeName)
        {
            return GetInfo(typeName).Attribute.PoolSize > 0;
        }

        public static EntityType EntityClassification(string typeName)
        {
            return GetInfo(typeName).Attribute.Type;
        }

        /// <summary>
        /// Sets a level parameter: a registered property of a component enemy, otherwise a
        /// property or field of that name, with numbers converted to the member's type (level files
        /// store every number as a float).
        /// </summary>
        public static void SetProperty(object entity, string name, object value)
        {
            var componentEnemy = entity as ComponentEnemy;
            if (componentEnemy != null && componentEnemy.HasProperty(name))
            {
                componentEnemy.SetPropertyValue(name, value);
                return;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = entity.GetType();
            PropertyInfo property = type.GetProperty(name, flags);
            if (property != null)
            {
                property.SetValue(entity, ConvertTo(value, property.PropertyType), null);
                return;
            }
            FieldInfo field = type.GetField(name, flags);
            if (field != null)
            {
                field.SetValue(entity, ConvertTo(value, field.FieldType));
                return;
            }
            throw new ArgumentException("No property " + name + " on " + type.Name);
        }

        private static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            return System.Convert.ChangeType(value, type);
        }

        private static IEnemy CreatePooled(string typeName)
        {
            var enemy = Create<IEnemy>(typeName, poolRenderer, poolLoader);
            enemy.PoolName = typeName;
            return enemy;
        }

        private static EntityInfo GetInfo(string typeName)
        {
            EntityInfo info;
            if (!entities.TryGetValue(typeName, out info))
            {
                throw new ArgumentException("Unknown entity type " + typeName);
            }
            return info;
        }
    }
}
