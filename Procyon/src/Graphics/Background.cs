/*
 * Defines two vertex layouts for background meshes, together with a Background that groups
 * renderables so that visibility, shader vectors and position are applied to all of them at once.
 */
using System.Collections.Generic;
using DallaLio;
using DallaLio.Link;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;

namespace Procyon.Graphics
{
	internal class BackgroundVertex
	{
		public Vector4 Position;

		public Vector2 Tex0;

		public Vector2 Tex1;

		public Byte4 Normal;

		public Byte4 Tangent;

		public Byte4 Bitangent;

		public Color Color;

		/// <summary>
		/// The offsets follow from the field sizes: Float4 takes 16 bytes, the two Float2 fields
		/// sit at 16 and 24, the three Byte4 fields at 32, 36 and 40, and the colour at 44. That
		/// ends at 48, which must equal Stride.
		/// </summary>
		public static VertexElement[] Elements
		{
			get
			{
				return new VertexElement[]
				{
					new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.Position, 0),
					new VertexElement(16, DeclType.Float2, DeclMethod.Default, DeclUsage.TexCoord, 0),
					new VertexElement(24, DeclType.Float2, DeclMethod.Default, DeclUsage.TexCoord, 1),
					new VertexElement(32, DeclType.Byte4, DeclMethod.Default, DeclUsage.Normal, 0),
					new VertexElement(36, DeclType.Byte4, DeclMethod.Default, DeclUsage.Tangent, 0),
					new VertexElement(40, DeclType.Byte4, DeclMethod.Default, DeclUsage.Bitangent, 0),
					new VertexElement(44, DeclType.ColorBGRA, DeclMethod.Default, DeclUsage.Color, 0)
				};
			}
		}

		public static int Stride
		{
			get
			{
				return 48;
			}
		}
	}

	internal class BackgroundAOVertex
	{
		private Vector3 pos;

		public Byte4 Normal;

		public Color Color;

		/// <summary>
		/// Float3 takes 12 bytes, Byte4 sits at 12 and the colour at 16, which ends at the 20-byte
		/// Stride.
		/// </summary>
		public static VertexElement[] Elements
		{
			get
			{
				return new VertexElement[]
				{
					new VertexElement(0, DeclType.Float3, DeclMethod.Default, DeclUsage.Position, 0),
					new VertexElement(12, DeclType.Byte4, DeclMethod.Default, DeclUsage.Normal, 0),
					new VertexElement(16, DeclType.ColorBGRA, DeclMethod.Default, DeclUsage.Color, 0)
				};
			}
		}

		public static int Stride
		{
			get
			{
				return 20;
			}
		}
	}

	internal class Background : IBackground
	{
		public List<Renderable> renderables = new List<Renderable>();

		public float MinX { get; set; }

		public float MaxX { get; set; }

		public float MaxVisExtentX { get; set; }

		public float MaxZ { get; set; }

		/// <summary>
		/// Each renderable is copied with Renderable.Copy, which does not carry over visibility.
		/// The copy starts hidden until Visible is set.
		/// </summary>
		public IBackground Copy()
		{
			Background b = new Background();
			b.MaxVisExtentX = this.MaxVisExtentX;
			b.MaxX = this.MaxX;
			b.MaxZ = this.MaxZ;
			b.MinX = this.MinX;
			b.renderables = new List<Renderable>();
			for (int i = 0; i < renderables.Count; i++)
			{
				b.renderables.Add(renderables[i].Copy() as Renderable);
			}
			return b;
		}

		public bool Visible
		{
			get
			{
				// Only the first renderable is read, and an empty background reports false.
				return renderables.Count > 0 ? renderables[0].Visible : false;
			}
			set
			{
				foreach (var item in renderables)
				{
					item.Visible = value;
				}
			}
		}

		public void SetVector0(Vector4 vec)
		{
			foreach (var item in renderables)
			{
				item.Vector0 = vec;
			}
		}

		public void SetVector1(Vector4 vec)
		{
			foreach (var item in renderables)
			{
				item.Vector1 = vec;
			}
		}

		/// <summary>
		/// Position is a pure X/Z translation with Y fixed at 0. Vector0 is overwritten with t in X
		/// and a 1/0 portrait flag in Y, which replaces anything set by SetVector0.
		/// </summary>
		public void SetPosition(float x, float z, float t)
		{
			var mat = Matrix.CreateTranslation(new Vector3(x, 0.0f, z));
			foreach (var item in renderables)
			{
				item.Transform = mat;
				item.Vector0 = new Vector4(t, ProcyonContext.Portrait ? 1.0f : 0.0f, 0, 0);
			}
		}
	}
}
