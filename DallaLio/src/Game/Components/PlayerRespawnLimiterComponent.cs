/*
 * Lets an entity narrow the player's respawn height while it is active. Two optional float
 * properties, unset while NaN, are added to the player's lower and upper respawn limits on
 * activation and withdrawn with the same values on deactivation.
 */
using System;

using ProcyonPlatform;
using Matrix = ProcyonPlatform.Math.Matrix;
using Vector3 = ProcyonPlatform.Math.Vector3;

namespace DallaLio.Game.Components
{
	class PlayerRespawnLimiterComponent : Component
	{
		//------------------------------------------------------------------
		public override void Reset() { }
		//------------------------------------------------------------------
		ComponentProperty<float> MinPlayerRespawnY;
		ComponentProperty<float> MaxPlayerRespawnY;
		//------------------------------------------------------------------
		public PlayerRespawnLimiterComponent(Components.ComponentEnemy e)
			: base(e)
		{
			//Create game interface-able properties.
			MinPlayerRespawnY = Entity.RegisterProperty<float>("MinPlayerRespawnY", float.NaN);
			MaxPlayerRespawnY = Entity.RegisterProperty<float>("MaxPlayerRespawnY", float.NaN);

			e.OnActivate += delegate
			{
				if (!float.IsNaN(MinPlayerRespawnY.Value))
					Entities.Player.AddMinRespawnY(MinPlayerRespawnY.Value);

				if (!float.IsNaN(MaxPlayerRespawnY.Value))
					Entities.Player.AddMaxRespawnY(MaxPlayerRespawnY.Value);
			};

			e.OnDeactivate += delegate
			{
				// Removal mirrors the add with the value currently held, so the player's limits
				// return to what they were before activation.
				if (!float.IsNaN(MinPlayerRespawnY.Value))
					Entities.Player.RemoveMinRespawnY(MinPlayerRespawnY.Value);

				if (!float.IsNaN(MaxPlayerRespawnY.Value))
					Entities.Player.RemoveMaxRespawnY(MaxPlayerRespawnY.Value);
			};
		}
		//------------------------------------------------------------------
	};
}
