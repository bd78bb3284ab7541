/*
 * Draws a fixed pool of 40 beams with one indexed draw per bank, using a vertex buffer and an
 * index buffer that are built once in the constructor and never change. Each vertex holds only its
 * position along the beam, its side, its cap flag and its beam slot. The per-beam data lives in a
 * shared Vector4 array (a bank), which Draw uploads as the "beams" constant. Each pooled Beam is
 * created with its offset into that bank, handed out by GetBeam and taken back by ReturnBeam.
 * Update stores the two sphere vectors and advances the texture scroll that Draw passes to the
 * effect with the camera axes.
 */
using System;
using DallaLio.Utility;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;
using Link=DallaLio.Link;
namespace Procyon.Graphics {

    public class BeamSystem : ProcyonPlatform.Unfinalizeable, Link.IBeamSystem {
        const int BeamSubdivisions = 32;
        /// <summary>
        /// Together with VectorsPerBeam, this sizes a bank at 40 * 5 = 200 Vector4 entries, and
        /// beam slot k owns entries 5k through 5k + 4.
        /// </summary>
        const int MaxBeamsPerBank = 40;
        const int VectorsPerBeam = 5;

        Effect effect;
        Vector4[][] banks;
        Vector4 sphere1, sphere2;

        VertexBuffer vb;
        IndexBuffer ib;

        /// <summary>
        /// Holds the beams not currently handed out; its capacity equals the total number of beam
        /// slots across all banks.
        /// </summary>
        OrderlessList<Beam> unassignedBeams;
        Texture beamTex;

        int verticesPerBeam, indicesPerBeam;

        /// <summary>
        /// Only ever decreases, and Reset sets it back to zero.
        /// </summary>
        float scrollTime;

        public BeamSystem() {
            beamTex = ProcyonGame.Loader.Load<Texture>("Textures/BeamTexture.Diffuse");
            effect = ProcyonGame.Loader.Load<Effect>("EnemyBeams");

            int numBanks = 1;
            banks = new Vector4[numBanks][];
            for (int i = 0; i < numBanks; i++)
                banks[i] = new Vector4[MaxBeamsPerBank * VectorsPerBeam];

            unassignedBeams = new OrderlessList<Beam>(MaxBeamsPerBank * numBanks);

            // Reset needs banks and unassignedBeams to exist already. It does not touch the
            // buffers, so it can run before they are built.
            Reset();

            // Each beam is a strip of (BeamSubdivisions + 1) vertex pairs plus a duplicated pair
            // at each end for rounded caps: (32 + 1) * 2 + 4 = 70 vertices.
            verticesPerBeam = ((BeamSubdivisions + 1) * 2) + 4;
            // A strip of n vertices forms n - 2 triangles of 3 indices each: (70 - 2) * 3 = 204
            // indices per beam.
            indicesPerBeam = ((verticesPerBeam - 2) * 3);

            //setup vb
            BeamShadedVertex[] verts = new BeamShadedVertex[verticesPerBeam * MaxBeamsPerBank];
            for (int i = 0; i < MaxBeamsPerBank; i++) {
                for (int j = 0; j <= BeamSubdivisions; j++) {
                    // t runs from 0 to 1 in 32 steps, so pair j = 16 sits at t = 0.5, halfway
                    // along the beam.
                    float t = j / (float)BeamSubdivisions;

                    // Pairs fill slots 2 through 67; slots 0-1 and 68-69 are the cap pairs copied
                    // below.
                    verts[i * verticesPerBeam + (j + 1) * 2] = new BeamShadedVertex(t, -1, 0, i);
                    verts[i * verticesPerBeam + (j + 1) * 2 + 1] = new BeamShadedVertex(t, 1, 0, i);
                }
                // Each cap pair copies the neighbouring body pair, keeping its t, side and slot,
                // and differs only in Round: -1 at the start, +1 at the end and 0 on the body.
                verts[i * verticesPerBeam] = verts[i * verticesPerBeam + 2];
                verts[i * verticesPerBeam].Round = -1;
                verts[i * verticesPerBeam + 1] = verts[i * verticesPerBeam + 3];
                verts[i * verticesPerBeam + 1].Round = -1;

                verts[i * verticesPerBeam + verticesPerBeam - 2] = verts[i * verticesPerBeam + verticesPerBeam - 4];
                verts[i * verticesPerBeam + verticesPerBeam - 2].Round = 1;
                verts[i * verticesPerBeam + verticesPerBeam - 1] = verts[i * verticesPerBeam + verticesPerBeam - 3];
                verts[i * verticesPerBeam + verticesPerBeam - 1].Round = 1;
            }

            //setup ib
            ushort[] inds = new ushort[indicesPerBeam * MaxBeamsPerBank];
            for (int i = 0; i < MaxBeamsPerBank; i++) {
                int vertIndex = i * verticesPerBeam;
                int indexIndex = i * indicesPerBeam;

                // 204 / 6 = 34 quads per beam, each taking two triangles from four consecutive
                // vertices.
                for (int j = 0; j < indicesPerBeam / 6; j++) {
                    ushort[] indices = new ushort[] { (ushort)(vertIndex + j * 2), (ushort)(vertIndex + j * 2 + 1), (ushort)(vertIndex + j * 2 + 2), (ushort)(vertIndex + j * 2 + 3) };

                    inds[indexIndex + j * 6 + 0] = indices[0];
                    // Quad j uses vertices 2j to 2j + 3 and emits triangles (0, 2, 1) and (2, 3,
                    // 1), so both triangles share the same winding. Quad 33 reaches vertex 69, the
                    // last cap vertex.
                    inds[indexIndex + j * 6 + 1] = indices[2];
                    inds[indexIndex + j * 6 + 2] = indices[1];
                    inds[indexIndex + j * 6 + 3] = indices[2];
                    inds[indexIndex + j * 6 + 4] = indices[3];
                    inds[indexIndex + j * 6 + 5] = indices[1];
                }
            }

            // 40 beams * 70 vertices * 16 bytes = 44800 bytes, and 40 * 204 = 8160 indices, which
            // fits 16-bit indices.
            vb = new VertexBuffer(ProcyonGame.Renderer.device, typeof(BeamShadedVertex), false, verts.Length * BeamShadedVertex.Stride);
            vb.SetData(verts);

            ib = new IndexBuffer(ProcyonGame.Renderer.device, false, inds.Length, false);
            ib.SetData(inds);
        }

        protected override void InternalDispose() {
            vb.Dispose();
            ib.Dispose();
        }

        public void Reset() {
            scrollTime = 0;
            // Discards every handed-out beam as well; new Beam objects are created below for every
            // slot, and all bank entries are zeroed.
            unassignedBeams.Clear();
            for (int i = 0; i < banks.Length; i++) {
                for (int j = 0; j < banks[i].Length; j++) {
                    banks[i][j] = new Vector4(0, 0, 0, 0);
                }
                // j steps by VectorsPerBeam, so the beams get offsets 0, 5, ..., 195 in the bank.
                for (int j = 0; j < MaxBeamsPerBank * VectorsPerBeam; j += VectorsPerBeam) {
                    var beam = new Beam(j, banks[i]);
                    unassignedBeams.Add(beam);
                }
            }
        }

        public void Update(Vector4 sphere1, Vector4 sphere2, float dt) {
            this.sphere1 = sphere1;
            this.sphere2 = sphere2;

            // A zero W is replaced by a small positive value, so the effect never receives exactly
            // zero in that component.
            if (this.sphere1.W == 0)
                this.sphere1.W = 0.00001f;
            if (this.sphere2.W == 0)
                this.sphere2.W = 0.00001f;
            // At dt = 0.5 the scroll moves by -0.35.
            scrollTime -= 0.7f * dt;
        }

        public Link.IBeam GetBeam() {
            // Marks the beam as drawn at full thickness; ReturnBeam sets the scale back to 0.
            var beam = unassignedBeams.PullOne();
            beam.ThicknessScale = 1;
            return beam;
        }

        public void ReturnBeam(Link.IBeam ibeam) {
            // Accepts only handles created by this class; any other IBeam makes the cast throw
            // InvalidCastException.
            var beam = (Beam)ibeam;
            beam.ThicknessScale = 0;
            unassignedBeams.Add(beam);
        }

        public void Draw(bool glow) {
            var renderer = ProcyonGame.Renderer;
            var camera = renderer.Camera;
            Vector3 cameraRt = camera.Right;
            Vector3 cameraUp = camera.Up;

            renderer.device.SetVertexBuffer(vb);
            renderer.device.SetIndices(ib);
            // Pass 0 is used for the glow rendering and pass 1 otherwise. Begin must come first,
            // because Effect.SetValue throws until an effect has been begun.
            effect.Begin(glow ? 0 : 1);

            effect.SetValue("ViewProjection", renderer.ViewProj);
            effect.SetValue("cameraUp", cameraUp);
            effect.SetValue("cameraRt", cameraRt);
            effect.SetValue("scrollTime", scrollTime);
            effect.SetValue("samp", beamTex.InternalTexture);
            effect.SetValue("sphere1", sphere1);
            effect.SetValue("sphere2", sphere2);
            effect.CommitChanges();

            for (int i = 0; i < banks.Length; i++) {
                effect.SetValue("beams", banks[i]);
                // All 40 slots are drawn each time, whether or not they are handed out: 40 * 70 =
                // 2800 vertices and 40 * 204 / 3 = 2720 triangles per bank.
                renderer.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, MaxBeamsPerBank * verticesPerBeam, 0, MaxBeamsPerBank * indicesPerBeam / 3);
                effect.CommitChanges();
            }

            effect.End();
        }

        /// <summary>
        /// Packs four values into the one float4 Position element, so Stride is 4 floats * 4 bytes
        /// = 16.
        /// </summary>
        struct BeamShadedVertex {
            public Vector4 pos;
            public override string ToString() {
                return string.Format("{0}, {1}, {2}, {3}", pos.X, pos.Y, pos.Z, pos.W);
            }
            public float T { get { return pos.X; } set { pos.X = value; } }
            public float Thick { get { return pos.Y; } set { pos.Y = value; } }
            public float Round { get { return pos.Z; } set { pos.Z = value; } }
            /// <summary>
            /// The slot number is stored as a float and truncated back to an int when read.
            /// </summary>
            public int Index { get { return (int)pos.W; } set { pos.W = value; } }
            public BeamShadedVertex(float t, float thick, float round, int index) {
                this.pos = new Vector4();
                this.T = t;
                this.Thick = thick;
                this.Round = round;
                this.Index = index;
            }

            public static VertexElement[] Elements {
                get {
                    return new VertexElement[] { new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.Position, 0) };
                }
            }
            public static int Stride { get { return 16; } }
        }
    }
}
