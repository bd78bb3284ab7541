/*
 * Holds one entry read from a level file and turns it into a live object. CompleteCreation caches
 * the type's classification and pooling. MakeEntity then creates a fresh object, or EnsureEntity
 * takes one from the pool, and both pass it through Apply. Apply resets enemies and gives them the
 * reset path and the gatekeeper flag, sets each stored parameter by name, and then calls
 * FinishCreation where it is supported.
 */
using System.Collections.Generic;

namespace DallaLio.Assets
{
	using Game;
	using Link;

	public class LevelEntity
	{
		public int trigger;
		public string entityType;
		public bool gatekeeper;
		public Path path;
		public bool pooled;
		public EntityType classification;

		public object Entity;
		public Dictionary<string, object> parameters = new Dictionary<string, object>();

		public void Apply(object entity)
		{
			if (entity is IEnemy)
			{
				path.Reset();
				((IEnemy)entity).Reset();
				((IEnemy)entity).Path = path;
				((IEnemy)entity).IsGatekeeper = gatekeeper;
			}

			foreach (KeyValuePair<string, object> param in parameters)
			{
				EntityManager.SetProperty(entity, param.Key, param.Value);
			}

			if (entity is IFinishable)
				((IFinishable)entity).FinishCreation();
		}

		public void MakeEntity(IRenderer renderer, ILoader content)
		{
			Entity = EntityManager.Create<object>(entityType, renderer, content);
			Apply(Entity);
		}

		public void CompleteCreation()
		{
			classification = EntityManager.EntityClassification(entityType);
			pooled = EntityManager.IsPooled(entityType);
		}

		public void EnsureEntity()
		{
			// Only pooled types are fetched here; otherwise Entity is left as it was.
			if (pooled)
			{
				Entity = EntityManager.GetPooled(entityType);
				Apply(Entity);
			}
		}
	}
}
