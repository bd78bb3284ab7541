/*
 * Draws mesh subsets by hardware instancing: each Render call has the renderable write six Vector4
 * rows into a static transform array, and the queued instances go out in one
 * DrawInstancedPrimitives call when the queue fills or FinishSubset runs. The queue is static and
 * shared by all subsets, so FinishSubset must run before another subset renders, or the queued
 * instances would be drawn with that subset's geometry. The vertex structs give the declarations
 * and strides for mesh and meter vertices.
 */
namespace Procyon.Graphics
{
	using System;
	using RenmeFen.Graphics;
	using ProcyonPlatform.Math;
	using DallaLio.Utility;

	internal class Mesh : IDisposable
	{
		public MeshSubset[]		Subsets;
		public VertexBuffer		Vertices;
		public IndexBuffer		Indices;
		public int				NumVertices;
		public int				NumIndices;
		
		/// <summary>
		/// Releases both GPU buffers, skipping whichever is null.
		/// </summary>
		public void Dispose()
		{
			if (Vertices != null)
				Vertices.Dispose();
			if (Indices != null)
				Indices.Dispose();
		}
	}
	
	internal class MeshSubset : ListItem<MeshSubset>
	{
		public Mesh		Mesh;
		public string	MaterialName;
		public int		BaseIndex;
		public int		MinVertexIndex;
		public int		NumVertices;
		public int		StartIndex;
		public int		PrimitiveCount;
		
		/// <summary>
		/// Six Vector4 rows per instance, sized for Renderer.MaxInstances; currentQueue counts the
		/// instances written so far.
		/// </summary>
		static Vector4[]	transforms = new Vector4[Renderer.MaxInstances * 6];
		static int			currentQueue = 0;
		
		private void DrawInstances()
		{
			if (Mesh.Vertices == null)
				return;
			
			Renderer	renderer = ProcyonGame.Renderer;
			renderer.device.SetVertexBuffer(null);
			// Uploads only the filled rows, e.g. 3 queued instances send 18 vectors, which are
			// then bound as the second stream beside the mesh vertices.
			renderer.InstancingVertices.SetData<Vector4>(0, transforms, 0, currentQueue * 6, SetDataOptions.Discard);
			renderer.device.SetVertexBuffers(Mesh.Vertices, renderer.InstancingVertices);
			renderer.device.SetIndices(Mesh.Indices);
			renderer.CurrentEffect.CommitChanges();
			renderer.device.DrawInstancedPrimitives(PrimitiveType.TriangleList, BaseIndex, MinVertexIndex, NumVertices, StartIndex, PrimitiveCount, currentQueue);
			// Reset only after drawing, so the next Render writes from row 0.
			currentQueue = 0;
		}
		
		public void Render(Renderable renderable)
		{
			int			maximum = Renderer.MaxInstances;
			// Apply returning false means this instance cannot share a batch, so the limit drops
			// to 1 and it is drawn alone right away.
			bool		canBatch = renderable.Apply(transforms, currentQueue * 6);
			if (!canBatch)
				maximum = 1;
			currentQueue += 1;
			// A full queue, or a limit lowered below the count, draws and clears everything queued
			// before another Apply can run past slot 127.
			if (currentQueue >= maximum)
				DrawInstances();
		}
		
		public void FinishSubset()
		{
			if (currentQueue > 0)
				DrawInstances();
		}
	}
	
	internal struct MeshVertex
	{
		public Vector4	pos;
		public Byte4	normal;
		
		public static VertexElement[] Elements
		{
			get
			{
				return new VertexElement[]
				{
					new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.Position, 0),
					new VertexElement(16, DeclType.Ubyte4, DeclMethod.Default, DeclUsage.Normal, 0),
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

	internal struct MeterVertex
	{
		public Vector2	pos1;
		public Vector2	pos2;
		public Vector4	blend;
		public Vector4	color;
		public Vector4	glowData;

		public static VertexElement[] Elements
		{
			get
			{
				return new VertexElement[]
				{
					new VertexElement(0, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 0),
					new VertexElement(8, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 1),
					new VertexElement(16, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
					new VertexElement(32, DeclType.Float4, DeclMethod.Default, DeclUsage.Color, 0),
					new VertexElement(48, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 1),
				};
			}
		}

		public static int Stride
		{
			get
			{
				return 64;
			}
		}
	}
}
