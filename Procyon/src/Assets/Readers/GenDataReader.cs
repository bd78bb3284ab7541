/*
 * Reads a model count and then, for each model, raw vertex bytes, 16-bit index bytes and subsets
 * that each name a material fetched through the loader. The vertex and index bytes are set aside
 * and handed to a render action queued on the renderer. That action builds the GPU buffers later,
 * so the returned meshes have no buffers until it runs. The action pairs models with byte arrays
 * by list position.
 */
namespace Procyon.Assets.Readers
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Procyon.Graphics;
	using ProcyonPlatform;
	using ProcyonPlatform.Math;
	using DallaLio.Assets;
	using DallaLio.Link;
	using RenmeFen.Graphics;

	/// <summary>
	/// Always re-read and never cached, so each call returns new renderables, and the loader never
	/// disposes them.
	/// </summary>
	[ContentReader(ContentReaderFlags.AlwaysReload, new Type[] { })]
	internal class GenDataReader : IContentReader<List<IRenderable>>
	{
		// 24-byte layout: position at 0 (12 bytes), texture coordinate at 12 (8 bytes), packed
		// color at 20 (4 bytes).
		public struct GenDataVertex
		{
			private Vector3 Position;
			private Vector2 TexCoord;
			private Byte4 Color;

			public static VertexElement[] Elements
			{
				get
				{
					return new VertexElement[3]
					{
						new VertexElement(0, DeclType.Float3, DeclMethod.Default, DeclUsage.Position, 0),
						new VertexElement(12, DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
						new VertexElement(20, DeclType.Ubyte4, DeclMethod.Default, DeclUsage.Color, 0)
					};
				}
			}

			/// <summary>
			/// Equals the element sizes summed, 12 + 8 + 4 = 24; Read uses it to size each vertex
			/// block, so 100 vertices read 2400 bytes.
			/// </summary>
			public static int Stride
			{
				get
				{
					return 24;
				}
			}
		}

		private class GenDataAction : IRenderAction
		{
			private List<Model> models;
			private List<byte[]> vertices;
			private List<byte[]> indices;

			public GenDataAction(List<Model> models, List<byte[]> vertices, List<byte[]> indices)
			{
				this.models = models;
				this.vertices = vertices;
				this.indices = indices;
			}

			public void DoRenderAction()
			{
				// Entry i of models, vertices and indices belongs to one model, because Read adds
				// to all three in the same loop pass.
				for (int index = 0; index < this.models.Count; ++index)
				{
					Mesh mesh = models[index].Mesh;
					// Sized by the captured byte length rather than the vertex count.
					mesh.Vertices = new VertexBuffer(ProcyonGame.Renderer.device, typeof(GenDataReader.GenDataVertex), false, this.vertices[index].Length);
					mesh.Vertices.SuppressWarning();
					mesh.Vertices.SetData<byte>(this.vertices[index]);
					// Uses the mesh's index count, which matches the two-bytes-per-index data read
					// in Read.
					mesh.Indices = new IndexBuffer(ProcyonGame.Renderer.device, false, mesh.NumIndices, false);
					mesh.Indices.SuppressWarning();
					mesh.Indices.SetData<byte>(this.indices[index]);
				}
			}
		}

		public List<IRenderable> Read(string filename, BinaryReader input, ContentZone zone)
		{
			List<Model> models = new List<Model>();
			List<IRenderable> renderables = new List<IRenderable>();
			List<byte[]> vertexData = new List<byte[]>();
			List<byte[]> indexData = new List<byte[]>();
			// A count of zero returns an empty list, though a render action is still queued.
			int modelCount = input.ReadInt32();
			for (int modelIndex = 0; modelIndex < modelCount; ++modelIndex)
			{
				Mesh mesh = new Mesh();
				Model model = new Model();
				model.Mesh = mesh;
				mesh.NumVertices = input.ReadInt32();
				byte[] bytes = input.ReadBytes(mesh.NumVertices * GenDataReader.GenDataVertex.Stride);
				vertexData.Add(bytes);
				mesh.NumIndices = input.ReadInt32();
				// Two bytes per index, so 300 indices read 600 bytes.
				byte[] indexBytes = input.ReadBytes(mesh.NumIndices * 2);
				indexData.Add(indexBytes);
				mesh.Subsets = new MeshSubset[input.ReadInt32()];
				// Model subsets pair one to one with mesh subsets, so both arrays take the length
				// read here.
				model.Subsets = new ModelSubset[mesh.Subsets.Length];
				for (int subsetIndex = 0; subsetIndex < mesh.Subsets.Length; ++subsetIndex)
				{
					MeshSubset meshSubset = new MeshSubset();
					meshSubset.Mesh = mesh;
					// Each subset holds five 32-bit values in this order, then the material name,
					// and this order must match the writer.
					meshSubset.BaseIndex = input.ReadInt32();
					meshSubset.MinVertexIndex = input.ReadInt32();
					meshSubset.NumVertices = input.ReadInt32();
					meshSubset.StartIndex = input.ReadInt32();
					meshSubset.PrimitiveCount = input.ReadInt32();
					mesh.Subsets[subsetIndex] = meshSubset;
					ModelSubset modelSubset = new ModelSubset();
					modelSubset.Index = subsetIndex;
					modelSubset.Model = model;
					// Materials load into the current zone rather than following the zone
					// argument.
					modelSubset.Material = ProcyonGame.Loader.Load<Material>(input.ReadString());
					model.Subsets[subsetIndex] = modelSubset;
				}
				models.Add(model);
			}
			// Renderables keep the order of the models list.
			foreach (Model model in models)
			{
				Renderable renderable = new Renderable();
				renderable.Model = model;
				renderables.Add(renderable);
			}
			ProcyonGame.Renderer.AddAction(new GenDataReader.GenDataAction(models, vertexData, indexData));
			return renderables;
		}
	}
}
