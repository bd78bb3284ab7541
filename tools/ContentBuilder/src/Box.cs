using System.Collections.Generic;

namespace ContentBuilder
{
	/// <summary>
	/// An axis-aligned box around the origin: 4 corners per face (24 vertices) and 2 triangles
	/// per face (36 indices). Meshes, backgrounds, generated data and collision all use it.
	/// </summary>
	internal class Box
	{
		public readonly float[] HalfSize;
		public readonly List<float[]> Positions = new List<float[]>();
		public readonly List<float[]> Normals = new List<float[]>();
		public readonly List<ushort> Indices = new List<ushort>();

		public Box(float x, float y, float z)
		{
			HalfSize = new[] { x, y, z };
			for (int axis = 0; axis < 3; axis++)
			{
				for (int sign = 1; sign >= -1; sign -= 2)
				{
					// u and v span the face; their order flips with the sign so every face winds
					// the same way seen from outside.
					int u = (axis + (sign > 0 ? 1 : 2)) % 3;
					int v = (axis + (sign > 0 ? 2 : 1)) % 3;
					var normal = new float[3];
					normal[axis] = sign;
					int first = Positions.Count;
					foreach (var corner in new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } })
					{
						var p = new float[3];
						p[axis] = sign * HalfSize[axis];
						p[u] = corner[0] * HalfSize[u];
						p[v] = corner[1] * HalfSize[v];
						Positions.Add(p);
						Normals.Add(normal);
					}
					foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
						Indices.Add((ushort)(first + i));
				}
			}
		}

		public int PrimitiveCount
		{
			get { return Indices.Count / 3; }
		}

		/// <summary>
		/// Half the box diagonal: the radius of the sphere around it.
		/// </summary>
		public float Radius
		{
			get { return (float)System.Math.Sqrt(HalfSize[0] * HalfSize[0] + HalfSize[1] * HalfSize[1] + HalfSize[2] * HalfSize[2]); }
		}
	}
}
