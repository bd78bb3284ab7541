/*
 * Beam is a view onto five consecutive slots of a shared Vector4 array, starting at baseIndex.
 * Every property reads or writes that array directly, so several beams can share one array at
 * different base indexes. Slot 0 holds the start point with the thickness scale in W, slot 1 the
 * end point, slots 2 and 3 the core and bloom colours, and slot 4 the four radii.
 */
using DallaLio;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace Procyon.Graphics
{
	internal class Beam : IBeam
	{
		private const int ThicknessIndex = 0;

		private const int CoreColorIndex = 2;

		private const int BloomColorIndex = 3;

		private const int DimensionIndex = 4;

		private int baseIndex;
		private Vector4[] array;

		/// <summary>
		/// The array must have at least baseIndex + 5 entries. All five slots are zeroed here,
		/// apart from the W of slot 1.
		/// </summary>
		internal Beam(int baseIndex, Vector4[] array)
		{
			this.baseIndex = baseIndex;
			this.array = array;

			SetControlPoints(new Vector3(0.0f, 0.0f, 0.0f), new Vector3(0.0f, 0.0f, 0.0f));
			CoreColor = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
			BloomColor = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
			CoreInnerRadius = 0.0f;
			CoreOuterRadius = 0.0f;
			BloomInnerRadius = 0.0f;
			BloomOuterRadius = 0.0f;
			ThicknessScale = 0.0f;
		}

		public Vector3 Start
		{
			get;
			private set;
		}

		public Vector3 End
		{
			get;
			private set;
		}

		public void SetControlPoints(Vector3 a, Vector3 b)
		{
			Start = a;
			End = b;
			// The W of slot 0 holds ThicknessScale, so it is saved before new Vector4(a, 1.0f)
			// overwrites it and then restored.
			float thickness = array[baseIndex].W;
			array[baseIndex] = new Vector4(a, 1.0f);
			array[baseIndex + 1] = new Vector4(b, 1.0f);
			array[baseIndex].W = thickness;
		}

		public float CoreInnerRadius
		{
			get
			{
				return array[baseIndex + Beam.DimensionIndex].X;
			}
			set
			{
				array[baseIndex + Beam.DimensionIndex].X = value;
			}
		}

		public float CoreOuterRadius
		{
			get
			{
				return array[baseIndex + Beam.DimensionIndex].Y;
			}
			set
			{
				array[baseIndex + Beam.DimensionIndex].Y = value;
			}
		}

		public float BloomInnerRadius
		{
			get
			{
				return array[baseIndex + Beam.DimensionIndex].Z;
			}
			set
			{
				array[baseIndex + Beam.DimensionIndex].Z = value;
			}
		}

		public float BloomOuterRadius
		{
			get
			{
				return array[baseIndex + Beam.DimensionIndex].W;
			}
			set
			{
				array[baseIndex + Beam.DimensionIndex].W = value;
			}
		}

		public float ThicknessScale
		{
			get
			{
				return array[baseIndex].W;
			}
			set
			{
				array[baseIndex].W = value;
			}
		}

		public Vector4 CoreColor
		{
			get
			{
				return array[baseIndex + Beam.CoreColorIndex];
			}
			set
			{
				array[baseIndex + Beam.CoreColorIndex] = value;
			}
		}

		public Vector4 BloomColor
		{
			get
			{
				return array[baseIndex + Beam.BloomColorIndex];
			}
			set
			{
				array[baseIndex + Beam.BloomColorIndex] = value;
			}
		}
	}
}
