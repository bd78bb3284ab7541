/*
 * Builds a background from one file. The file holds a material table, a vertex format tag, meshes
 * whose subsets point into that table by index, and finally four bounds. Each mesh becomes a
 * Renderable wrapping a Model, with one ModelSubset per mesh subset. Raw vertex and index bytes
 * are kept in lists parallel to the renderables and handed to a render action, which creates the
 * GPU buffers later on the renderer's side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Procyon.Graphics;
using DallaLio.Assets;
using DallaLio.Link;
using ProcyonPlatform;
using RenmeFen.Graphics;


namespace Procyon.Assets.Readers
{
	/// <summary>
	/// Registered for IBackground through the interface and for Background through the attribute.
	/// </summary>
	[ContentReader(new Type[] { typeof(Background) })]
	internal class BackgroundReader : IContentReader<IBackground>
	{
		public IBackground Read(string filename, System.IO.BinaryReader input, DallaLio.Assets.ContentZone zone)
		{
			List<byte[]> vertexData = new List<byte[]>();
			List<byte[]> indexData = new List<byte[]>();
			List<Type> typeList = new List<Type>();
			Background background = new Background();
			List<Material> materialList = new List<Material>();
			int materialCount = input.ReadInt32();
			for (int materialIndex = 0; materialIndex < materialCount; ++materialIndex)
			{
				Material material = new Material();
				// Each material reads its effect, then textures, then constants: the reverse of
				// the constants-then-textures order the standalone material format uses.
				material.Effect = ProcyonGame.Loader.LoadEffect(input.ReadString(), zone);
				material.Textures = new Material.TextureAssignment[input.ReadInt32()];
				for (int textureIndex = 0; textureIndex < material.Textures.Length; ++textureIndex)
				{
					Material.TextureAssignment textureAssignment = new Material.TextureAssignment();
					// Dependencies of a common background go to the common cache; otherwise they
					// follow the loader's current zone. Texture slots follow their order in the
					// file.
					textureAssignment.Texture = ProcyonGame.Loader.Load<Procyon.Graphics.Texture>(input.ReadString(), zone == ContentZone.Common);
					textureAssignment.Index = textureIndex;
					material.Textures[textureIndex] = textureAssignment;
				}
				material.Constants = new Material.ConstAssignment[input.ReadInt32()];
				for (int constIndex = 0; constIndex < material.Constants.Length; ++constIndex)
				{
					Material.ConstAssignment constAssignment = new Material.ConstAssignment();
					constAssignment.Name = input.ReadString();
					constAssignment.Value = input.ReadVector4();
					material.Constants[constIndex] = constAssignment;
				}
				materialList.Add(material);
			}
			string vertexFormat = input.ReadString();
			int meshCount = input.ReadInt32();
			for (int meshIndex = 0; meshIndex < meshCount; ++meshIndex)
			{
				byte[] bytes;
				Type type;
				Mesh mesh = new Mesh();
				mesh.NumVertices = input.ReadInt32();
				// Any tag other than ao selects the plain vertex layout.
				if (vertexFormat == "ao")
				{
					bytes = input.ReadBytes(mesh.NumVertices * BackgroundAOVertex.Stride);
					type = typeof(BackgroundAOVertex);
				}
				else
				{
					bytes = input.ReadBytes(mesh.NumVertices * BackgroundVertex.Stride);
					type = typeof(BackgroundVertex);
				}
				mesh.NumIndices = input.ReadInt32();
				// Indices are 16-bit, so 300 indices take 600 bytes.
				byte[] indexBytes = input.ReadBytes(mesh.NumIndices * 2);
				// These three lists stay parallel to background.renderables, with one entry per
				// mesh in file order.
				vertexData.Add(bytes);
				indexData.Add(indexBytes);
				typeList.Add(type);
				mesh.Subsets = new MeshSubset[input.ReadInt32()];
				Dictionary<int, int> materialIndices = new Dictionary<int, int>();
				for (int subsetIndex = 0; subsetIndex < mesh.Subsets.Length; ++subsetIndex)
				{
					mesh.Subsets[subsetIndex] = new MeshSubset();
					mesh.Subsets[subsetIndex].Mesh = mesh;
					mesh.Subsets[subsetIndex].MaterialName = "arbitrary unused material name";
					// This is an index into materialList, resolved after all subsets of the mesh
					// are read.
					materialIndices[subsetIndex] = input.ReadInt32();
					mesh.Subsets[subsetIndex].BaseIndex = input.ReadInt32();
					mesh.Subsets[subsetIndex].MinVertexIndex = input.ReadInt32();
					mesh.Subsets[subsetIndex].NumVertices = input.ReadInt32();
					mesh.Subsets[subsetIndex].StartIndex = input.ReadInt32();
					mesh.Subsets[subsetIndex].PrimitiveCount = input.ReadInt32();
				}
				Model model = new Model();
				model.Mesh = mesh;
				model.Subsets = new ModelSubset[mesh.Subsets.Length];
				for (int subsetIndex = 0; subsetIndex < mesh.Subsets.Length; ++subsetIndex)
				{
					model.Subsets[subsetIndex] = new ModelSubset();
					model.Subsets[subsetIndex].Model = model;
					model.Subsets[subsetIndex].Index = subsetIndex;
					// An index outside the material table throws ArgumentOutOfRangeException.
					model.Subsets[subsetIndex].Material = materialList[materialIndices[subsetIndex]];
				}
				Renderable renderable = new Renderable();
				renderable.Model = model;
				background.renderables.Add(renderable);
			}
			background.MinX = input.ReadSingle();
			background.MaxX = input.ReadSingle();
			background.MaxVisExtentX = input.ReadSingle();
			background.MaxZ = input.ReadSingle();
			// The render action creates the buffers; until it runs, the meshes carry only counts
			// and subsets.
			ProcyonGame.Renderer.AddAction(new BackgroundReader.BackgroundReaderAction(background, typeList, vertexData, indexData));
			return background;
		}

		public class BackgroundReaderAction : IRenderAction
		{
			private Background background;
			private List<Type> vertexTypes;
			private List<byte[]> vertexDatas;
			private List<byte[]> indexDatas;

			public BackgroundReaderAction(
			  Background background,
			  List<Type> vertexTypes,
			  List<byte[]> vertexDatas,
			  List<byte[]> indexDatas)
			{
				this.background = background;
				this.vertexTypes = vertexTypes;
				this.vertexDatas = vertexDatas;
				this.indexDatas = indexDatas;
			}

			public void DoRenderAction()
			{
				// Relies on renderables having been filled only by Read, so entry index matches
				// the position in the byte lists.
				for (int index = 0; index < this.background.renderables.Count; ++index)
				{
					Mesh mesh = background.renderables[index].Model.Mesh;
					mesh.Vertices = new VertexBuffer(ProcyonGame.Renderer.device, this.vertexTypes[index], false, this.vertexDatas[index].Length);
					mesh.Vertices.SuppressWarning();
					mesh.Vertices.SetData<byte>(this.vertexDatas[index]);
					// The index count is bytes over two, matching the 16-bit indices read above.
					mesh.Indices = new IndexBuffer(ProcyonGame.Renderer.device, false, this.indexDatas[index].Length / 2, false);
					mesh.Indices.SuppressWarning();
					mesh.Indices.SetData<byte>(this.indexDatas[index]);
				}
			}
		}
	}
}
