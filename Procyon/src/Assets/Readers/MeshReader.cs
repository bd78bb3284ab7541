/*
 * Reads a mesh file into a Mesh: vertex bytes in the MeshVertex layout, 16-bit indices, and
 * subsets that name their material. A render action builds the buffers later, so the returned mesh
 * has counts and subsets but no vertex or index buffer until that action runs.
 */
namespace Procyon.Assets.Readers
{
	using System;
	using System.IO;

	using Procyon.Graphics;

	using DallaLio.Assets;
	using DallaLio.Link;
	using RenmeFen.Graphics;

	[DallaLio.Assets.ContentReader(new Type[] { })]
	internal class MeshReader : IContentReader<Mesh>
	{
		private class MeshReaderAction : IRenderAction
		{
			private Mesh mesh;
			private byte[] verts;
			private byte[] inds;

			public MeshReaderAction(Mesh mesh, byte[] verts, byte[] inds)
			{
				this.mesh = mesh;
				this.verts = verts;
				this.inds = inds;
			}

			public void DoRenderAction()
			{
				Renderer renderer = ProcyonGame.Renderer;
				this.mesh.Vertices = new VertexBuffer(renderer.device, typeof(MeshVertex), false, this.verts.Length);
				this.mesh.Vertices.SetData<byte>(this.verts);
				// The index count is recovered as bytes over two, matching the 16-bit layout read
				// in Read.
				this.mesh.Indices = new IndexBuffer(renderer.device, false, this.inds.Length / 2, false);
				this.mesh.Indices.SetData<byte>(this.inds);
			}
		}

		public Mesh Read(string filename, BinaryReader reader, ContentZone zone)
		{
			Mesh mesh = new Mesh();
			mesh.NumVertices = reader.ReadInt32();
			// The byte count is vertex count times MeshVertex.Stride; BinaryReader.ReadBytes
			// returns fewer bytes if the stream ends early.
			byte[] verts = reader.ReadBytes(mesh.NumVertices * MeshVertex.Stride);
			mesh.NumIndices = reader.ReadInt32();
			// Two bytes per index, so 90 indices read 180 bytes.
			byte[] indexBytes = reader.ReadBytes(mesh.NumIndices * 2);
			mesh.Subsets = new MeshSubset[reader.ReadInt32()];
			for (int index = 0; index < mesh.Subsets.Length; ++index)
			{
				mesh.Subsets[index] = new MeshSubset();
				mesh.Subsets[index].Mesh = mesh;
				// Subsets keep the material name as text; this reader resolves no material.
				mesh.Subsets[index].MaterialName = reader.ReadString();
				mesh.Subsets[index].BaseIndex = reader.ReadInt32();
				mesh.Subsets[index].MinVertexIndex = reader.ReadInt32();
				mesh.Subsets[index].NumVertices = reader.ReadInt32();
				mesh.Subsets[index].StartIndex = reader.ReadInt32();
				mesh.Subsets[index].PrimitiveCount = reader.ReadInt32();
			}
			ProcyonGame.Renderer.AddAction(new MeshReader.MeshReaderAction(mesh, verts, indexBytes));
			return mesh;
		}
	}
}
