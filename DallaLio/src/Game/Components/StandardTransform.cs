/*
 * Rebuilds the owner's world transform each tick from its position and heading, then applies any
 * roll about the local X axis on top.
 */
using System;
using ProcyonPlatform;
using Matrix = ProcyonPlatform.Math.Matrix;
using Vector3 = ProcyonPlatform.Math.Vector3;
using MathHelper = ProcyonPlatform.Math.MathHelper;

namespace DallaLio.Game.Components
{
	public class StandardTransform : Component
	{
		//------------------------------------------------------------------
		public override void Reset() { }
		//------------------------------------------------------------------
		public StandardTransform(Components.ComponentEnemy e)
			: base(e)
		{
			e.OnTick += (float dt) =>
			{
				Positionable pos = GetFirstOwnerComponent<Positionable>();
				Vector3 up = new Vector3(0, 0, -1);
				// Forward turned a quarter turn in the XY plane with Z dropped; forward (1,0)
				// gives (0,-1,0).
				Vector3 lat = new Vector3(pos.Forward.Y, -pos.Forward.X, 0);
				pos.Transform = Matrix.CreateWorld(pos.Position3, up, lat);
				if (pos.Roll != 0)
				{
					// The stored roll is wrapped back into a single turn each tick; zero roll
					// skips the extra multiply.
					pos.Roll = MathHelper.WrapAngle(pos.Roll);
					pos.Transform = Matrix.CreateRotationX(pos.Roll) * pos.Transform;
				}
			};
		}
		//------------------------------------------------------------------
	};
}
