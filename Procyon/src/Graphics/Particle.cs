/*
 * A particle is a view onto two Vector4 slots in a shared bank array. Slot 2·baseIndex holds
 * position in XYZ and a packed rotation/alpha value in W, and slot 2·baseIndex+1 holds the
 * sprite's table entry with W multiplied by scale. Setters write straight into the array, and a
 * zero Z in the second slot marks the particle dead.
 */
namespace Procyon.Graphics
{
	using System;
	using DallaLio.Link;
	using ProcyonPlatform.Math;

	public class Particle : IParticle
	{
		int			baseIndex;
		Vector4[]	array;
		Vector4[]	texCoords;
		
		int			spriteIndex;
		float		scale;
		float		rotation;
		float		alpha;
		
		internal Particle(int baseIndex, Vector4[] array, Vector4[] texCoords)
		{
			this.baseIndex = baseIndex;
			this.array = array;
			spriteIndex = 0;
			scale = 1f;
			this.texCoords = texCoords;
			alpha = 1f;
		}
		
		#region Member Functions
		private void WriteRotAngle()
		{
			// The integer part is the rotation in 512 steps and the fraction is alpha in 2048
			// steps over 0..8, e.g. rotation π and alpha 1 give 256 + 255/2048.
			int		rotationStep = (int)Math.Floor(((rotation / (2.0 * Math.PI)) * 512.0));
			int		alphaStep = (int)Math.Floor(alpha * 2047 / 8);
			array[baseIndex * 2].W = rotationStep + (alphaStep / 2048f);
		}
		#endregion
		
		#region Interface
		public Vector3 Position
		{
			get
			{
				return new Vector3(array[baseIndex * 2].X, array[baseIndex * 2].Y, array[baseIndex * 2].Z);
			}
			set
			{
				array[baseIndex * 2].X = value.X;
				array[baseIndex * 2].Y = value.Y;
				array[baseIndex * 2].Z = value.Z;
			}
		}
		
		public float Rotation
		{
			get
			{
				return rotation;
			}
			set
			{
				rotation = value;
				// Together the two loops bring any angle into the range 0..TwoPi.
				while (rotation < MathHelper.TwoPi)
					rotation += MathHelper.TwoPi;
				while (rotation >= MathHelper.TwoPi)
					rotation -= MathHelper.TwoPi;
				
				WriteRotAngle();
			}
		}
		
		public float Alpha
		{
			get
			{
				return alpha;
			}
			set
			{
				alpha = value;
				if (alpha < 0.0f)
					alpha = 0.0f;
				if (alpha > 8.0f)
					alpha = 8.0f;
				WriteRotAngle();
			}
		}
		
		public int SpriteIndex
		{
			get
			{
				return spriteIndex;
			}
			set
			{
				spriteIndex = value;
				array[baseIndex * 2 + 1] = texCoords[spriteIndex];
				array[baseIndex * 2 + 1].W *= scale;
			}
		}
		
		public bool Dead
		{
			get
			{
				return (array[baseIndex * 2 + 1].Z == 0);
			}
			set
			{
				// Assigning false does nothing; only a SpriteIndex write gives the second slot a
				// new Z.
				if (value)
				{
					array[baseIndex * 2 + 1].Z = 0f;
					array[baseIndex * 2 + 1].W = 0f;
				}
			}
		}
		
		public float Scale
		{
			get
			{
				return scale;
			}
			set
			{
				// Reverse the old scale, then forward the new scale
				array[baseIndex * 2 + 1].W /= scale;
				scale = value;
				array[baseIndex * 2 + 1].W *= scale;
			}
		}
		#endregion
	}
}
