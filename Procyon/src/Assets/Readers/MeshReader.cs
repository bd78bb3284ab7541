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
		// Creates the mesh's GPU buffers on the render thread from bytes captured by Read.
		private class MeshReaderAction : IRenderAction
		{
			private Mesh m;
			private byte[] verts;
			private byte[] inds;

			public MeshReaderAction(Mesh m, byte[] verts, byte[] inds)
			{
				this.m = m;
				this.verts = verts;
				this.inds = inds;
			}

			public void DoRenderAction()
			{
				Renderer renderer = ProcyonGame.Renderer;
				this.m.Vertices = new VertexBuffer(renderer.device, typeof(MeshVertex), false, this.verts.Length);
				this.m.Vertices.SetData<byte>(this.verts);
				this.m.Indices = new IndexBuffer(renderer.device, false, this.inds.Length / 2, false);
				this.m.Indices.SetData<byte>(this.inds);
			}
		}

		public Mesh Read(string filename, BinaryReader reader, ContentZone zone)
		{
			Mesh m = new Mesh();
			m.NumVertices = reader.ReadInt32();
			// Vertices are 20 bytes each here, read as raw bytes and laid out as MeshVertex when
			// the buffer is filled.
			byte[] verts = reader.ReadBytes(m.NumVertices * 20);
			m.NumIndices = reader.ReadInt32();
			// 16-bit indices, two bytes each.
			byte[] indexBytes = reader.ReadBytes(m.NumIndices * 2);
			m.Subsets = new MeshSubset[reader.ReadInt32()];
			for (int index = 0; index < m.Subsets.Length; ++index)
			{
				m.Subsets[index] = new MeshSubset();
				m.Subsets[index].Mesh = m;
				m.Subsets[index].MaterialName = reader.ReadString();
				m.Subsets[index].BaseIndex = reader.ReadInt32();
				m.Subsets[index].MinVertexIndex = reader.ReadInt32();
				m.Subsets[index].NumVertices = reader.ReadInt32();
				m.Subsets[index].StartIndex = reader.ReadInt32();
				m.Subsets[index].PrimitiveCount = reader.ReadInt32();
			}
			Renderer renderer = ProcyonGame.Renderer;
			// The mesh is returned before its buffers exist; they are set only once the render
			// thread runs this action.
			renderer.AddAction(new MeshReader.MeshReaderAction(m, verts, indexBytes));
			return m;
		}
	}
}
