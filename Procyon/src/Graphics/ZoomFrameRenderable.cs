/*
 * Draws a frame as the four side walls of a box, with no top or bottom face. Its centre, screen
 * size, thickness, centre lerp and colour are packed into the inherited Vector0 to Vector2 slots.
 * The constructor builds the geometry, material, mesh and model on the CPU and registers itself
 * with the renderer. GPU vertex and index buffers are created later, in DoRenderAction. The effect
 * called "ZoomFrame" is loaded into the level content zone.
 */
using System;
using DallaLio.Assets;
using DallaLio.Link;
using static Procyon.ProcyonGame;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;


namespace Procyon.Graphics {
	class ZoomFrameRenderable : Renderable, IZoomFrameRenderable, IRenderAction {
		/// <summary>
		/// W of Vector0 is preserved. Each of the other setters rewrites one component of Vector1
		/// and keeps the rest.
		/// </summary>
		public Vector3 Center { get { return new Vector3 (Vector0.X, Vector0.Y, Vector0.Z); } set { Vector0 = new Vector4 (value, Vector0.W); } }
		public float ScreenSize { get { return Vector1.X; } set { Vector1 = new Vector4 (value, Vector1.Y, Vector1.Z, Vector1.W); } }
		public float Thickness { get { return Vector1.Y; } set { Vector1 = new Vector4 (Vector1.X, value, Vector1.Z, Vector1.W); } }
		public float CenterLerp { get { return Vector1.Z; } set { Vector1 = new Vector4 (Vector1.X, Vector1.Y, value, Vector1.W); } }
		public Vector4 Color { get { return Vector2; } set { Vector2 = value; } }

		PosVertex[] verts;
		ushort[] inds;

		public ZoomFrameRenderable () {
			// The corners of a box from -1 to 1 in x and y, with z = 1 for the top ring and z = 0
			// for the bottom ring.
			verts = new PosVertex[]
			{
				new PosVertex(new Vector3(-1, -1, 1)), //Top.
				new PosVertex(new Vector3(1, -1, 1)),
				new PosVertex(new Vector3(1, 1, 1)),
				new PosVertex(new Vector3(-1, 1, 1)),
				new PosVertex(new Vector3(-1, -1, 0)), //Bottom.
				new PosVertex(new Vector3(1, -1, 0)),
				new PosVertex(new Vector3(1, 1, 0)),
				new PosVertex(new Vector3(-1, 1, 0)),
			};
			// Each row joins one top edge to the matching bottom edge as two triangles, giving 4
			// walls, 24 indices and 8 triangles.
			inds = new ushort[]
			{
				0, 1, 4, 4, 1, 5,
				1, 2, 5, 5, 2, 6,
				2, 3, 6, 6, 3, 7,
				3, 0, 7, 7, 0, 4,
			};

			Material material = new Material ();
			material.Constants = new Material.ConstAssignment[0];
			material.Effect = Loader.LoadEffect ("ZoomFrame", ContentZone.Level);
			material.Textures = new Material.TextureAssignment[0];

			Mesh mesh = new Mesh ();
			mesh.Subsets = new MeshSubset[]
			{
				new MeshSubset ()
				{
					// The subset points back to its own mesh. PrimitiveCount is 24 / 3 = 8.
					Mesh = mesh,
					BaseIndex = 0,
					MaterialName = "ZoomFrame",
					MinVertexIndex = 0,
					NumVertices = verts.Length,
					PrimitiveCount = inds.Length / 3,
					StartIndex = 0,
				},
			};

			Model model = new Model ();
			model.Mesh = mesh;
			model.Subsets = new ModelSubset[]
			{
				new ModelSubset ()
				{
					Model = model,
					Index = 0,
					Material = material,
				},
			};

			this.Model = model;

			// Buffer creation is deferred to the renderer's action callback instead of running
			// here.
			ProcyonGame.Renderer.AddAction (this);
		}

		public void DoRenderAction () {
			// Size is 16 bytes × 8 vertices = 128 bytes. The buffers are rebuilt from verts and
			// inds each time the action runs.
			Model.Mesh.Vertices = new VertexBuffer (ProcyonGame.Renderer.device, typeof (PosVertex), false, PosVertex.Stride * verts.Length);
			Model.Mesh.Vertices.SuppressWarning ();
			Model.Mesh.Vertices.SetData (verts);
			Model.Mesh.Indices = new IndexBuffer (ProcyonGame.Renderer.device, false, inds.Length, false);
			Model.Mesh.Indices.SuppressWarning ();
			Model.Mesh.Indices.SetData (inds);
		}

		public struct PosVertex {
			public Vector4 pos;

			public PosVertex (Vector3 pos) {
				this.pos = new Vector4 (pos, 1);
			}

			public static VertexElement[] Elements {
				get {
					return new VertexElement[]
			{ 
					new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.Position, 0),
			}; }
			}
			public static int Stride {
				// One Vector4 position, 16 bytes.
				get { return 16; }
			}
		}
	}
}
