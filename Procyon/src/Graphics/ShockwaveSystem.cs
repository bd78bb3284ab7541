/*
 * Pools up to 256 expanding ring effects and draws all live ones with one instanced call.
 * GenerateShockwave takes a pooled ring and fills in its parameters. Update ages each ring,
 * retires expired ones and writes three per-instance vectors into a shared array. Draw uploads the
 * live part of that array and renders one ring mesh once per live ring. Each ring's index field
 * must match its slot in the active list, because that index picks its slice of the instance
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DallaLio.Game;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;

using ProcyonPlatform;
using M = ProcyonPlatform.Math;

using RenmeFen;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;

namespace Procyon.Graphics {
    class ShockwaveSystem : ProcyonPlatform.Unfinalizeable, IShockwaveSystem {
        const int MaxShockwaves = 256;
        /// <summary>
        /// The 127 quads around the ring use 128 vertex pairs (256 vertices), because the last pair
        /// repeats the first angle to close the loop. Six indices per quad give 762.
        /// </summary>
        const int QuadCount = 127;
        const int VertCount = 256;
        const int IndexCount = 762;

        /// <summary>
        /// Each ring has three vectors: position, normal, and a third packing both radii, the fade
        /// and a time value. These match the three TEXCOORD elements of ShockwaveInstanceVertex.
        /// </summary>
        const int VecsPerShockwave = 3;

        VertexBuffer waveVb;
        VertexBuffer instanceVb;
        IndexBuffer waveIb;

        Effect effect;

        Queue<Shockwave> pool = new Queue<Shockwave>(MaxShockwaves);
        List<Shockwave> active = new List<Shockwave>(MaxShockwaves);

        Vector4[] data = new Vector4[VecsPerShockwave * MaxShockwaves];

        SmallRandom rand = new SmallRandom();

        public ShockwaveSystem() {
            for (int i = 0; i < MaxShockwaves; i++) {
                pool.Enqueue(new Shockwave());
            }

            effect = ProcyonGame.Loader.Load<Effect>("Shockwave");

            waveVb = new VertexBuffer(ProcyonGame.Renderer.device, typeof(ShockwaveVertex), false, ShockwaveVertex.Stride * VertCount);
            waveIb = new IndexBuffer(ProcyonGame.Renderer.device, false, IndexCount, false);
            instanceVb = new VertexBuffer(ProcyonGame.Renderer.device, typeof(ShockwaveInstanceVertex), true, ShockwaveInstanceVertex.Stride * data.Length);

            M.Vector2[] waveData = new M.Vector2[VertCount];

            // Vertices hold an angle and a 0 or 1 side flag rather than a position. The loop runs
            // i up to QuadCount inclusive, so the final pair lands at 2π on top of the first.
            for (int i = 0; i <= QuadCount; i++) {
                float a = 6.28319f * i / QuadCount;

                waveData[i * 2] = new M.Vector2(a, 0);
                waveData[i * 2 + 1] = new M.Vector2(a, 1);
            }

            waveVb.SetData(waveData);

            ushort[] waveIndices = new ushort[IndexCount];

            for (int i = 0; i < QuadCount; i++) {
                int t = i * 2;

                // Two triangles per quad join column t (vertices t and t+1) to the next column
                // (t+2 and t+3).
                waveIndices[i * 6] = (ushort)t;
                waveIndices[i * 6 + 1] = (ushort)(t + 2);
                waveIndices[i * 6 + 2] = (ushort)(t + 3);
                waveIndices[i * 6 + 3] = (ushort)t;
                waveIndices[i * 6 + 4] = (ushort)(t + 3);
                waveIndices[i * 6 + 5] = (ushort)(t + 1);
            }

            waveIb.SetData(waveIndices);

        }

        protected override void InternalDispose() {
            instanceVb.Dispose();
            waveVb.Dispose();
            waveIb.Dispose();
        }

        /// <summary>
        /// Returns every live ring to the pool. Stale index values are overwritten when a ring is
        /// next activated.
        /// </summary>
        public void Reset() {
            foreach (Shockwave w in active) {
                pool.Enqueue(w);
            }

            active.Clear();
        }

        /// <summary>
        /// The Parameters fields are fixed when a ring is generated. The Data fields change as the
        /// ring ages or moves within the active list.
        /// </summary>
        class Shockwave {
            #region Parameters
            public Vector3 position;
            public Vector3 normal;
            public float startRadOuter, startRadInner;
            public float endRadOuter, endRadInner;
            public int totalLifetime;
            #endregion

            #region Data
            public float currentLifetime;
            public int index;
            public float randTime;
            #endregion
        };

        struct ShockwaveVertex {
            public static VertexElement[] Elements {
                get {
                    return new VertexElement[] {
                        new VertexElement(0, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 0)
                    };
                }
            }

            public static int Stride {
                get { return sizeof(float) * (2); }
            }

            public M.Vector2 Position;
        }

        struct ShockwaveInstanceVertex {
            public static VertexElement[] Elements {
                get {
                    return new VertexElement[] {
                        new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
                        new VertexElement(16, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 1),
                        new VertexElement(32, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 2)
                    };
                }
            }

            public static int Stride {
                get { return sizeof(float) * (4 + 4 + 4); }
            }

            public M.Vector4 Mat0;
            public M.Vector4 Mat1;
            public M.Vector4 Mat2;
        }

        /// <summary>
        /// Callers must first check that the pool is not empty. The new ring takes the next free
        /// slot at the end of active.
        /// </summary>
        Shockwave ActivateShockwave() {
            Shockwave w = pool.Dequeue();
            w.index = active.Count;
            w.randTime = rand.NextFloat(0, 6.28319f);
            active.Add(w);
            return w;
        }

        void DeactivateShockwave(Shockwave wave) {
            // Swap-remove: the last ring moves into the freed slot and takes over its index. This
            // keeps active contiguous, so the first active.Count instance slots are exactly the
            // live ones.
            if (wave.index == active.Count - 1) {
                active.RemoveAt(wave.index);
                pool.Enqueue(wave);
            } else {
                Shockwave last = active[active.Count - 1];

                active.RemoveAt(active.Count - 1);
                active[wave.index] = last;
                last.index = wave.index;
                pool.Enqueue(wave);
            }
        }

        public void Update(float dt) {
            // i advances only when the ring survives, because a removal moves the last ring into
            // slot i and that ring still needs processing.
            for (int i = 0; i < active.Count;) {
                Shockwave w = active[i];

                w.currentLifetime += dt;

                if (w.currentLifetime >= w.totalLifetime) {
                    this.DeactivateShockwave(w);
                } else {
                    i += 1;

                    // For example, lifetime 40 and age 10 give iPerc 0.25. The radii are then a
                    // quarter of the way from their start to end values, and the fade component is
                    // 0.75.
                    float iPerc = w.currentLifetime / (float)w.totalLifetime;

                    data[w.index * VecsPerShockwave] = new M.Vector4(w.position, 0);
                    data[w.index * VecsPerShockwave + 1] = new M.Vector4(w.normal, 0);
                    data[w.index * VecsPerShockwave + 2] = new M.Vector4(M.MathHelper.Lerp(w.startRadOuter, w.endRadOuter, iPerc), M.MathHelper.Lerp(w.startRadInner, w.endRadInner, iPerc), (1f - iPerc), w.currentLifetime / 60f + w.randTime);
                }
            }
        }

        public void Draw(bool colorWrite) {
            if (!ProcyonGame.ShouldHaveShockwaves) {
                return;
            }

            if (active.Count == 0) {
                return;
            }

            // Uploads only the slices of the live rings, starting at the beginning of the instance
            // buffer.
            instanceVb.SetData(0, data, 0, VecsPerShockwave * active.Count, SetDataOptions.NoOverwrite);
	        
	        // Uses pass 0 when colour writes are wanted and pass 1 otherwise.
	        effect.Begin(colorWrite ? 0 : 1);

            effect.SetValue("ViewProjection", ProcyonGame.Renderer.ViewProj);
            effect.CommitChanges();

            ProcyonGame.Renderer.device.SetVertexBuffers(waveVb, instanceVb);
            ProcyonGame.Renderer.device.SetIndices(waveIb);
            ProcyonGame.Renderer.device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, VertCount, 0, IndexCount / 3, active.Count);

	        effect.End();
        }

        public void GenerateShockwave(Vector3 position, Vector3 normal, float startRadOuter, float startRadInner, float endRadOuter, float endRadInner, int lifetime) {
            lock (this) {
                // When all 256 rings are live, the request is silently dropped.
                if (pool.Count == 0) {
                    return;
                }

                Shockwave w = ActivateShockwave();

                w.position = position;
                // The normal is normalized here, so callers can pass a non-zero vector of any
                // length.
                w.normal = M.Vector3.Normalize(normal);
                w.startRadOuter = startRadOuter;
                w.endRadOuter = endRadOuter;
                w.startRadInner = startRadInner;
                w.endRadInner = endRadInner;
                w.currentLifetime = 0;
                w.totalLifetime = lifetime;
            }
        }
    }
}
