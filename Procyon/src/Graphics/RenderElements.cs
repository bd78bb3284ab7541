/*
 * Holds the renderer-side drawing objects: a shared unit quad drawn through a named effect, a pool
 * of procedurally built lightning bolts, material parameter binding, and a menu backing strip made
 * of textured quads. Lightning follows a fixed order each frame: LightningSystem.Update gives each
 * active bolt a detail level and its own slice of one shared vertex array, queues the bolt on a
 * thread pool and waits. Each bolt's Run then refreshes its random offsets, subdivides its main
 * line and seven branches, and writes them as a joined triangle strip into its slice. Draw then
 * uploads that filled prefix and draws it in a single call.
 */
using System;
using System.Collections.Generic;
using RenmeFen.Graphics;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using DallaLio;
using DallaLio.UI;
using DallaLio.Link;
using DallaLio.Game;
using DallaLio.Utility;

namespace Procyon.Graphics {
    /// <summary>
    /// Draws a unit square that shader parameters scale and place. BeginDraw must come before each
    /// Draw, because Draw always ends the effect pass, even when it skips drawing.
    /// </summary>
    internal class LayerQuad : DallaLio.Link.ILayerQuad {
        /// <summary>
        /// Both attributes hold the same value because the quad spans 0 to 1, so each corner's
        /// position doubles as its texture coordinate.
        /// </summary>
        struct QuadVertex {
            public Vector2 Position;
            public Vector2 Tex;
            public QuadVertex(float x, float y) {
                this.Position.X = x;
                this.Position.Y = y;
                this.Tex.X = x;
                this.Tex.Y = y;
            }
            /// <summary>
            /// Position sits at byte 0 and the texture coordinate at byte 8, right after two
            /// floats, matching the field order.
            /// </summary>
            public static VertexElement[] Elements {
                get {
                    return new VertexElement[] {
                        new VertexElement(0, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 0),
                        new VertexElement(8, DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 0)
                    };
                }
            }
            public static int Stride {
                get {
                    return (2 + 2) * sizeof(float);
                }
            }
        };

        private Effect effect;
        /// <summary>
        /// Shared by every LayerQuad: the first constructor creates and fills it, and later
        /// instances reuse it.
        /// </summary>
        static VertexBuffer quadVb = null;
        public LayerQuad(string effectName) {
            this.effect = ProcyonGame.Loader.Load<Effect>(effectName);
            if (quadVb == null) {
                quadVb = new VertexBuffer(
                    ProcyonGame.Renderer.device,
                    typeof(QuadVertex),
                    false,
                    4 * QuadVertex.Stride);
                quadVb.SuppressWarning();
                // Corners are ordered so a two-triangle strip covers the square:
                // (0,0),(0,1),(1,0), then (0,1),(1,0),(1,1).
                var data = new QuadVertex[] {
                    new QuadVertex(0, 0),
                    new QuadVertex(0, 1),
                    new QuadVertex(1, 0),
                    new QuadVertex(1, 1)
                };
                quadVb.SetData(data);
            }
        }
        public void SetParameter(string name, Vector4 vec) {
            effect.SetValue(name, vec);
        }
        public void SetParameter(string name, Matrix mat) {
            effect.SetValue(name, mat);
        }
        public void SetParameter(string name, Vector2 vec) {
            effect.SetValue(name, vec);
        }
        /// <summary>
        /// A null argument binds no texture; otherwise the wrapper's underlying device texture is
        /// bound.
        /// </summary>
        public void SetParameter(string name, DallaLio.Link.ITexture texture) {
            Texture tex = texture as Texture;
            if (texture == null) {
                effect.SetValue(name, (RenmeFen.Graphics.Texture)null);
            }
            else {
                effect.SetValue(name, tex.InternalTexture);
            }
        }
        public void BeginDraw() {
            effect.Begin(0);
        }
        public void Draw(
            Vector2 screenPosition, Vector2 position, float layerAdjustedWidth, float layerAdjustedHeight,
            float width, float height, float scale, Matrix transform, Vector4 color, float brightness, bool useLayerLayout) {
            // A near-zero color (squared length at most 0.00001) draws nothing, but the pass
            // opened by BeginDraw is still ended.
            if (color.LengthSquared() <= 0.00001f) {
                effect.End();
                return;
            }
            Vector2 pos = screenPosition;
            Vector4 posScale;
            // With layer layout, position and scaled size become fractions of the layer: screen
            // (100,50) in a 1000x500 layer, with a 20x10 item at scale 2, gives (0.1, 0.1, 0.04,
            // 0.04).
            if (useLayerLayout) {
                posScale = new Vector4(pos.X / layerAdjustedWidth, pos.Y / layerAdjustedHeight, width * scale / layerAdjustedWidth, height * scale / layerAdjustedHeight);
            }
            else {
                // Otherwise the given position is used directly and only the size is scaled.
                posScale = new Vector4(position, width * scale, height * scale);
            }
            SetParameter("PositionScale", posScale);
            SetParameter("Transform", transform);
            // Brightness scales the RGB channels only; alpha passes through unchanged.
            SetParameter("Color",
                new Vector4(
                    color.X * brightness,
                    color.Y * brightness,
                    color.Z * brightness,
                    color.W));
            // Values set inside an active pass must be committed before the draw call uses them.
            effect.CommitChanges();
            ProcyonGame.Renderer.device.SetVertexBuffer(quadVb);
            // Two primitives in a triangle strip use all four vertices of the shared buffer.
            ProcyonGame.Renderer.device.DrawPrimitives(RenmeFen.Graphics.PrimitiveType.TriangleStrip, 0, 2);

            effect.End();
        }
    }

    /// <summary>
    /// One lightning strip vertex: 32 bytes holding position, texture coordinate and color.
    /// </summary>
    struct LightningVertex {
        public Vector2 position;
        public Vector2 texCoord;
        public Vector4 color;

        public LightningVertex(float px, float py, float tx, float ty, float cr, float cg, float cb, float ca) {
            position = new Vector2();
            texCoord = new Vector2();
            color = new Vector4();
            position.X = px;
            position.Y = py;
            texCoord.X = tx;
            texCoord.Y = ty;
            color.X = cr;
            color.Y = cg;
            color.Z = cb;
            color.W = ca;
        }
        /// <summary>
        /// off += 8 yields the running offset, so the three elements land at bytes 0, 8 and 16; the
        /// color travels as a second texture coordinate set.
        /// </summary>
        public static VertexElement[] Elements {
            get {
                int off = 0;
                return new VertexElement[] {
                    new VertexElement(off, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 0),
                    new VertexElement(off += 8, DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
                    new VertexElement(off += 8, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 1)
                };
            }
        }
        public static int Stride {
            get {
                return (2 + 2 + 4) * sizeof(float);
            }
        }
    };

    /// <summary>
    /// Builds one bolt by midpoint displacement: a main line (index 0) plus seven branches (1 to
    /// 7), each with its own offset row and point row. Random offsets are kept at full
    /// maxGeneration resolution, and GenCount picks how many of those levels are subdivided each
    /// frame.
    /// </summary>
    internal class LightningBolt : DallaLio.Game.IWorkThreadItem, DallaLio.Link.ILightningBolt {
        public bool RecalculateNow { get; set; }
        public int MinRecalculationFrequency { get; set; }
        public int MaxRecalculationFrequency { get; set; }

        /// <summary>
        /// Setting one value pins minimum and maximum together, so the reroll interval becomes
        /// fixed; reading returns the minimum.
        /// </summary>
        public int RecalculationFrequency {
            get {
                return MinRecalculationFrequency;
            }
            set {
                MinRecalculationFrequency = value;
                MaxRecalculationFrequency = value;
            }
        }
        /// <summary>
        /// The recalculation endpoints are copied into the live endpoints only when RecalculateNow
        /// is set, at the next GenerateRandomValues call.
        /// </summary>
        public Vector2 RecalculationStart { get; set; }
        public Vector2 RecalculationEnd { get; set; }
        public float FadeOrigin { get; set; }
        public float Brightness { get; set; }
        public float FadeMultiplier { get; set; }
        /// <summary>
        /// Measured on the current endpoints, not on pending recalculation endpoints.
        /// </summary>
        public float LengthSquared {
            get {
                return (endPt - startPt).LengthSquared();
            }
        }
        public float EndJitter { get; set; }

        internal int GenCount { get; set; }

        /// <summary>
        /// The main line's first vertex index in the shared array; the branch blocks are placed
        /// after it in GeneratePoints.
        /// </summary>
        internal int VectorOffset {
            get {
                return vectorStarts[0];
            }
            set {
                vectorStarts[0] = value;
            }
        }

        public float Thickness { get; set; }
        public float OffsetScale { get; set; }
        /// <summary>
        /// Setting Start or End moves the bolt at once and also stores the value as the
        /// recalculation endpoint.
        /// </summary>
        public Vector2 Start {
            get {
                return startPt;
            }
            set {
                startPt = value;
                RecalculationStart = value;
            }
        }
        public Vector2 End {
            get {
                return endPt;
            }
            set {
                endPt = value;
                RecalculationEnd = value;
            }
        }
        public Vector4 Color { get; set; }

        private int[] vectorStarts = new int[8];
        private float[] splitAngles = new float[8];
        private float[] splitScales = new float[8];
        /// <summary>
        /// Generations removed per line index: the main line keeps all, branch 1 loses one,
        /// branches 2 and 3 lose two, branches 4 to 7 lose three.
        /// </summary>
        private static int[] genModifiers = new int[] { 0, 1, 2, 2, 3, 3, 3, 3 };

        /// <summary>
        /// Each new bolt seeds its generator from this value and then replaces it with a draw from
        /// that generator, so successive bolts get different sequences.
        /// </summary>
        private static int randSeed = 101028914;

        internal LightningBolt(int maxGeneration) {
            this.rand = new DallaLio.Utility.SmallRandom(randSeed);
            LightningBolt.randSeed = rand.NextInt();
            this.maxGenerations = maxGeneration;
            this.OffsetScale = 0.15f;
            Thickness = 0.3f;
            // One row per line (main plus seven branches), each long enough for 2^maxGeneration +
            // 1 points, e.g. 257 for 8.
            this.offsets = new float[1 + 7, (1 << maxGeneration) + 1];
            this.pts = new Vector2[1 + 7, (1 << maxGeneration) + 1];
        }
        /// <summary>
        /// Nudges existing offsets instead of replacing them, by at most 0.01 halved per
        /// generation, so the line wobbles without changing its overall shape.
        /// </summary>
        private void AnimateRandomValues(int which) {
            float amount = 0.01f;
            int localGenerations = maxGenerations - genModifiers[which];
            int steps = 1 << localGenerations;

            for (int gen = 0; gen < localGenerations; ++gen) {
                for (int pos = 0; pos < (1 << localGenerations); pos += steps) {
                    float value = rand.NextFloat() * 2.0f - 1.0f;
                    offsets[which, pos + steps / 2] += value * amount / (1 << gen);
                }
                steps /= 2;
            }
        }
        /// <summary>
        /// Ticks once whenever accumulated dt reaches 1.0; only one tick runs per call, and the
        /// remainder is carried. Each tick nudges the main line; every recalculationFrequency-th
        /// tick rerolls branch angles, scales and offsets and picks a new interval between the min
        /// and max, otherwise the branches are only nudged.
        /// </summary>
        public void AnimateRandomValues(float dt) {
            // Zero marks the interval as not yet chosen.
            if (recalculationFrequency == 0) {
                recalculationFrequency = MinRecalculationFrequency;
            }
            animateRandomGate += dt;
            if (animateRandomGate >= 1.0f) {
                AnimateRandomValues(0);
                animateRandomGate -= 1.0f;
                animateRandomCounter++;
                if (animateRandomCounter % recalculationFrequency == 0) {
                    recalculationFrequency = rand.NextInt(MinRecalculationFrequency, MaxRecalculationFrequency);
                    for (int a = 1; a < 1 + 7; ++a) {
                        float scale = rand.NextFloat();
                        splitScales[a] = scale * 0.2f + 0.7f;
                        float angle = rand.NextFloat();
                        splitAngles[a] = -0.1f + angle * 0.2f;
                    }
                    for (int a = 1; a < 1 + 7; ++a) {
                        GenerateRandomValues(a);
                    }
                }
                else {
                    for (int a = 1; a < 1 + 7; a++) {
                        AnimateRandomValues(a);
                    }
                }
            }
        }
        private float animateRandomGate = 0.0f;
        private int animateRandomCounter = 0;

        /// <summary>
        /// Fills the row from coarse to fine: with 8 generations, generation 0 writes index 128,
        /// generation 1 writes 64 and 192, and so on, halving the amplitude at each level so the
        /// large bends come from the first levels.
        /// </summary>
        private void GenerateRandomValues(int which) {
            int localGenerations = maxGenerations - genModifiers[which];
            int steps = 1 << localGenerations;

            for (int gen = 0; gen < localGenerations; ++gen) {
                for (int pos = 0; pos < (1 << localGenerations); pos += steps) {
                    float value = rand.NextFloat() * 2.0f - 1.0f;
                    offsets[which, pos + steps / 2] = value / (1 << gen);
                }
                steps /= 2;
            }
        }
        /// <summary>
        /// Either starts a fresh bolt or advances the current one. A fresh bolt copies the pending
        /// endpoints, picks an end jitter, restores brightness and rerolls every table; otherwise
        /// brightness decays and the offsets animate.
        /// </summary>
        public void GenerateRandomValues(float dt) {
            if (this.RecalculateNow) {
                this.RecalculateNow = false;
                startPt = RecalculationStart;
                endPt = RecalculationEnd;
                this.calcLength = (endPt - startPt).Length();

                // figure out the angle offset for the end of the point
                float jitterLen = this.rand.NextFloat() * this.EndJitter * calcLength;
                // The end jitter is a vector up to EndJitter times the bolt length long at a
                // random angle; GeneratePoints adds it to every line's end.
                float jitterAngle = this.rand.NextFloat() * 2 * MathHelper.Pi;
                float jitterAngleSin = (float)Math.Sin(jitterAngle);
                float jitterAngleCos = (float)Math.Cos(jitterAngle);
                this.endDir = new Vector2(jitterAngleCos * jitterLen, jitterAngleSin * jitterLen);

                this.Brightness = this.FadeOrigin;
                // For NextFloat results between 0 and 1, branch angles fall in -0.1 to 0.1 radians
                // and branch lengths in 0.7 to 0.9 of the parent distance.
                for (int i = 1; i < 1 + 7; i++) {
                    // determine the split branch end positions
                    float scale = this.rand.NextFloat();
                    this.splitScales[i] = scale * 0.2f + 0.7f;
                    float angle = this.rand.NextFloat();
                    this.splitAngles[i] = -0.1f + angle * 0.2f;
                }
            }
            else {
                // Decay per call: with FadeMultiplier 0.5 and dt 0.1, Lerp gives 0.95, so
                // brightness drops 5 percent; a FadeMultiplier of 1 keeps it constant.
                this.Brightness *= MathHelper.Lerp(1.0f, FadeMultiplier, dt);
                this.AnimateRandomValues(dt);
                // Returns early so the offset tables are animated rather than regenerated.
                return;
            }

            // Index 0 is included so the main line is regenerated as well.
            for (int i = 0; i < 1 + 7; i++) {
                this.GenerateRandomValues(i);
            }
        }
        /// <summary>
        /// Subdivides one line from start to endR plus the end jitter. Each midpoint is its
        /// interval's average pushed along the line's perpendicular by offset times OffsetScale
        /// times splitLength, where a branch's length is halved for each removed generation.
        /// </summary>
        private void GeneratePoints(int which, ref Vector2 start, ref Vector2 endR) {
            Vector2 end;
            Vector2.Add(ref endR, ref endDir, out end);

            int localGenerations = maxGenerations - genModifiers[which];
            // LightningSystem clamps GenCount to at least 4 and the largest modifier is 3, so each
            // line subdivides at least once.
            int generations =  GenCount - genModifiers[which];
            int steps = 1 << generations;
            pts[which, 0] = start;
            pts[which, 1 << generations] = end;

            float splitLength = calcLength / (1 << genModifiers[which]);

            var obliqueDir = end - start;
            obliqueDir.Normalize();
            Vector2 rotatedOblique = new Vector2();
            rotatedOblique.X = -obliqueDir.Y;
            rotatedOblique.Y = obliqueDir.X;

            Vector2 temp = new Vector2();
            for (int gen = 0; gen < generations; ++gen) {
                for (int pos = 0; pos < (1 << generations); pos += steps) {
                    temp = (pts[which, pos + steps] + pts[which, pos]) / 2;
                    // Offsets are stored at full resolution, so the index is scaled up: with
                    // maxGenerations 8 and 5 active generations, midpoint 16 reads offset 128, the
                    // same coarse value used at every detail level, which keeps the shape steady
                    // when GenCount changes.
                    temp += rotatedOblique * offsets[which, (pos + steps / 2) * (1 << (localGenerations - generations))] * OffsetScale * splitLength;
                    pts[which, pos + steps / 2] = temp;
                }
                steps /= 2;
            }
        }
        /// <summary>
        /// Rotates the vector from start to mid by the branch angle and scales it by the branch
        /// scale; the branch then runs from mid to mid plus that vector, roughly continuing its
        /// parent's direction.
        /// </summary>
        public void GenerateSplitPoints(int which, ref Vector2 start, ref Vector2 mid) {
            float angle = this.splitAngles[which];
            float angleSin = (float)Math.Sin(angle);
            float angleCos = (float)Math.Cos(angle);


            var src = new Vector2(mid.X - start.X, mid.Y - start.Y);

            var srcRot = new Vector2(src.X * angleCos - src.Y * angleSin, src.X * angleSin + src.Y * angleCos);

            float angleScale = this.splitScales[which];

            var mid2 = srcRot * angleScale + mid;

            this.GeneratePoints(which, ref mid, ref mid2);
        }
        /// <summary>
        /// Gives each line a contiguous block of the shared array, then builds the points. A line
        /// with 2^g segments needs 2*2^g + 8 vertices, so for GenCount G the eight blocks total
        /// 5*2^G + 64, the amount LightningSystem.Update reserves per bolt.
        /// </summary>
        public void GeneratePoints() {
            // 1 << this.GenCount + 1 shifts by GenCount + 1, because addition binds tighter than
            // the shift.
            this.vectorStarts[1] = this.vectorStarts[0] + (1 << this.GenCount + 1) + 8;
            this.vectorStarts[2] = this.vectorStarts[1] + (1 << this.GenCount) + 8;
            this.vectorStarts[3] = this.vectorStarts[2] + (1 << this.GenCount - 1) + 8;
            this.vectorStarts[4] = this.vectorStarts[3] + (1 << this.GenCount - 1) + 8;
            this.vectorStarts[5] = this.vectorStarts[4] + (1 << this.GenCount - 2) + 8;
            this.vectorStarts[6] = this.vectorStarts[5] + (1 << this.GenCount - 2) + 8;
            this.vectorStarts[7] = this.vectorStarts[6] + (1 << this.GenCount - 2) + 8;
            // X----------------
            this.GeneratePoints(0, ref this.startPt, ref this.endPt);

            // X-------O---


            // side
            int step = 1 << this.GenCount;
            // Branches start on main-line points, so the main line must be generated first. Branch
            // 1 grows from the midpoint, 2 and 3 from the quarter points, and 4 to 7 from the odd
            // eighths.
            this.GenerateSplitPoints(1, ref this.startPt, ref this.pts[0, step / 2]);

            // X---O---
            // |     \
            // |      --
            // |       \
            //   side

            this.GenerateSplitPoints(2, ref this.startPt, ref this.pts[0, step / 4]);

            // X---O---O----
            // |// / \
            // |/  ---/
            // /   // \
            //  side  side2

            this.GenerateSplitPoints(3, ref this.pts[0, step / 2], ref this.pts[0, step * 3 / 4]);

            // Eighth points exist because GenCount is at least 4, so the main line has been
            // subdivided at least three times.
            this.GenerateSplitPoints(4, ref this.startPt, ref this.pts[0, step / 8]);
            this.GenerateSplitPoints(5, ref this.pts[0, step * 2 / 8], ref this.pts[0, step * 3 / 8]);

            this.GenerateSplitPoints(6, ref this.pts[0, step * 4 / 8], ref this.pts[0, step * 5 / 8]);
            this.GenerateSplitPoints(7, ref this.pts[0, step * 6 / 8], ref this.pts[0, step * 7 / 8]);
        }

        /// <summary>
        /// Writes one line as a strip of 2*numP + 8 vertices: a pair across each point, an extra
        /// pair before the first and after the last point pushed out along the line as end caps,
        /// and a repeated first and last vertex. The repeats form zero-area triangles, so all
        /// blocks draw as one strip.
        /// </summary>
        private void GenerateVertices(int which) {
            int generations =  GenCount - genModifiers[which];
            int numP = 1 << generations;

            Vector4 color = Color;
            float thick = Thickness;
            // Branches are drawn at 40 percent width and 75 percent alpha.
            if (which != 0) {
                thick *= 0.4f;
                color.W = color.W * 0.75f;
            }
            color.W = color.W * Brightness;

            Vector2 along;
            // along is the unit bolt direction scaled by thickness, and across is its perpendicular.
            // The strip width is taken from the overall start-to-end line, not from each segment.
            Vector2.Subtract(ref pts[which, numP], ref pts[which, 0], out along);
            along.Normalize();
            along.X *= thick;
            along.Y *= thick;

            Vector2 across;
            across = new Vector2();
            across.X = -along.Y;
            across.Y = along.X;

            for (int p = 0; p <= numP; ++p) {
                // generate two points per point
                int i = 2 * p + 3 + vectorStarts[which];

                Vector2.Subtract(ref pts[which, p], ref across, out vertices[i].position);
                // The body uses texture u 0.5 while the caps below use 0 and 1; v runs from 0 to 1
                // across the strip.
                vertices[i].texCoord.X = 0.5f;
                vertices[i].texCoord.Y = 0.0f;
                vertices[i].color = color;

                Vector2.Add(ref pts[which, p], ref across, out vertices[i + 1].position);
                vertices[i + 1].texCoord.X = 0.5f;
                vertices[i + 1].texCoord.Y = 1.0f;
                vertices[i + 1].color = color;
            }
            // Start cap: copies the first pair, sets u to 0 and moves it back by along.
            vertices[1 + vectorStarts[which]] = vertices[3 + vectorStarts[which]];
            vertices[1 + vectorStarts[which]].texCoord = new Vector2(0.0f, 0.0f);
            Vector2.Subtract(ref vertices[1 + vectorStarts[which]].position, ref along, out vertices[1 + vectorStarts[which]].position);
            vertices[2 + vectorStarts[which]] = vertices[4 + vectorStarts[which]];
            vertices[2 + vectorStarts[which]].texCoord = new Vector2(0.0f, 1.0f);
            Vector2.Subtract(ref vertices[2 + vectorStarts[which]].position, ref along, out vertices[2 + vectorStarts[which]].position);

            // End cap: copies the last pair at 2*numP + 3 and + 4 into + 5 and + 6, sets u to 1
            // and moves it forward by along.
            vertices[2 * numP + 5 + vectorStarts[which]] = vertices[2 * numP + 3 + vectorStarts[which]];
            vertices[2 * numP + 5 + vectorStarts[which]].texCoord = new Vector2(1.0f, 0.0f);
            Vector2.Add(ref vertices[2 * numP + 5 + vectorStarts[which]].position, ref along, out vertices[2 * numP + 5 + vectorStarts[which]].position);
            vertices[2 * numP + 6 + vectorStarts[which]] = vertices[2 * numP + 4 + vectorStarts[which]];
            vertices[2 * numP + 6 + vectorStarts[which]].texCoord = new Vector2(1.0f, 1.0f);
            Vector2.Add(ref vertices[2 * numP + 6 + vectorStarts[which]].position, ref along, out vertices[2 * numP + 6 + vectorStarts[which]].position);

            // Duplicates at both ends of the block; e.g. for numP 4 the block spans offsets 0 to
            // 15, 16 vertices in all.
            vertices[vectorStarts[which]] = vertices[1 + vectorStarts[which]];
            vertices[2 * numP + 7 + vectorStarts[which]] = vertices[2 * numP + 6 + vectorStarts[which]];
        }
        public void GenerateVertices() {
            for(int a = 0; a < 8; ++a) {
                GenerateVertices(a);
            }
        }

        private float calcLength;
        private float[,] offsets;
        private Vector2[,] pts;
        private Vector2 startPt;
        private Vector2 endPt;

        // Temporary link in to the streamout mechanism
        internal LightningVertex[] vertices;

        private SmallRandom rand;

        #region IWorkThreadItem Members
        /// <summary>
        /// Set by LightningSystem.Update before the bolt is queued; read by Run.
        /// </summary>
        public float Dt;
        int recalculationFrequency = 0;
        private Vector2 endDir;

        private int maxGenerations = 0;

        /// <summary>
        /// Work-thread entry. The stages must run in this order, since points depend on the
        /// refreshed offsets and vertices depend on the points; each bolt writes only its own block
        /// of the shared array.
        /// </summary>
        public void Run() {
            GenerateRandomValues(Dt);
            GeneratePoints();
            GenerateVertices();
        }
        #endregion
    }

    /// <summary>
    /// Owns a fixed pool of 24 bolts and the shared vertex array they write into; GetBolt and
    /// ReturnBolt move bolts between the free and active lists.
    /// </summary>
    internal class LightningSystem : ProcyonPlatform.Unfinalizeable, DallaLio.Link.ILightningSystem {
        private LightningBolt[] bolts = new LightningBolt[BoltCount];

        private OrderlessList<LightningBolt> unassignedBolts = new OrderlessList<LightningBolt>(BoltCount);
        private OrderlessList<LightningBolt> assignedBolts = new OrderlessList<LightningBolt>(BoltCount);

        const int MaxGeneration = 8;
        const int MinGeneration = 4;
        const float MaxScreenError = 3.0f;
        const int BoltCount = 24;
        const int SplitCount = 3;
        const int RecalcFrequency = 12;

        Random rand = new Random();

        public LightningSystem() {
            this.effect = ProcyonGame.Loader.Load<Effect>("Lightning");

            // Sized for every bolt at maximum detail: 2^10 + 2^8 + 64 = 1344 vertices per bolt,
            // equal to 5*2^8 + 64, times 24 gives 32256, which still fits 16-bit indices.
            this.vertices = new LightningVertex[BoltCount * ((1 << MaxGeneration + 2) + (1 << MaxGeneration) + 64)];
            this.Reset();
            // The indices are the identity sequence, so the indexed strip walks the vertex array
            // in order.
            this.indices = new ushort[this.vertices.Length];
            for (int i = 0; i < this.indices.Length; ++i) {
                this.indices[i] = (ushort)i;
            }
            this.ib = new IndexBuffer(ProcyonGame.Renderer.device, false, this.indices.Length, false);
            this.ib.SetData(this.indices);
            this.vb = new VertexBuffer(ProcyonGame.Renderer.device, typeof(LightningVertex), true, vertices.Length * LightningVertex.Stride);
        }

        /// <summary>
        /// Clears both lists and replaces every bolt with a new one, so bolts handed out earlier
        /// are no longer tracked.
        /// </summary>
        public void Reset() {
            this.assignedBolts.Clear();
            this.unassignedBolts.Clear();

            for (int i = 0; i < vertices.Length; ++i) {
                vertices[i] = new LightningVertex(
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0);
            }
            for (int i = 0; i < bolts.Length; ++i) {
                bolts[i] = new LightningBolt(MaxGeneration);
                this.unassignedBolts.Add(bolts[i]);
            }
        }

        private int assignedVertices = 0;
        /// <summary>
        /// Lays the active bolts out one after another in the shared array and runs them in
        /// parallel, returning only after all have written their vertices, so Draw sees complete
        /// data.
        /// </summary>
        public void Update(DallaLio.Game.ThreadPool pool, float dt) {
            assignedVertices = 0;
            for (int i = 0; i < this.assignedBolts.Length; ++i) {
                this.assignedBolts[i].vertices = this.vertices;
                this.assignedBolts[i].Dt = dt;
                float offsetScale = this.assignedBolts[i].OffsetScale + 1.0f;
                float calcLengthSq = this.assignedBolts[i].LengthSquared;

                // calculate generations from error and length
                float estimatedLength = (float)Math.Sqrt(calcLengthSq * offsetScale);
                // Detail level is log2 of estimatedLength / 3 * 40. For a 2-unit bolt with
                // OffsetScale 0.15 the estimate is about 2.14, giving log2(28.6), about 4.84.
                float tempGen = (float)(Math.Log((estimatedLength / MaxScreenError * 720f / 18f)) / Math.Log(2.0));
                // Values between 4 and 8 get 0.6 added before truncation, so 4.84 becomes 5;
                // shorter bolts get 4 and longer ones 8.
                int generations = (int)(tempGen > MinGeneration ? tempGen < MaxGeneration ? tempGen + 0.6f : MaxGeneration : MinGeneration);
                this.assignedBolts[i].GenCount = generations;

                this.assignedBolts[i].VectorOffset = this.assignedVertices;
                // Reserves 5*2^G + 64 vertices, matching the blocks GeneratePoints lays out; e.g.
                // G 5 takes 128 + 32 + 64 = 224.
                this.assignedVertices += (1 << this.assignedBolts[i].GenCount + 2) + (1 << this.assignedBolts[i].GenCount) + 64;

                pool.EnqueueWork(this.assignedBolts[i]);
            }
            pool.WaitForWorkComplete();
        }

        /// <summary>
        /// Uploads only the vertices reserved in the last Update and draws them as one strip; pass
        /// 0 is used when colorWrite is true, pass 1 otherwise.
        /// </summary>
        public void Draw(bool colorWrite) {
            var len = this.assignedVertices;
            // With no active bolts there is nothing to upload, and len - 2 would be negative.
            if (len == 0) {
                return;
            }

            vb.SetData(0, vertices, 0, len, SetDataOptions.Discard);
            ProcyonGame.Renderer.device.SetVertexBuffer(this.vb);
            ProcyonGame.Renderer.device.SetIndices(this.ib);
            this.effect.Begin(colorWrite ? 0 : 1);
            this.effect.SetValue("ViewProjection", ProcyonGame.Renderer.ViewProj);
            this.effect.CommitChanges();
            // A strip of len vertices yields len - 2 triangles, the degenerate joins included.
            ProcyonGame.Renderer.device.DrawIndexedPrimitives(RenmeFen.Graphics.PrimitiveType.TriangleStrip, 0, 0, len, 0, len - 2);
            this.effect.End();
            StatHud.DrawPrim();
        }

        /// <summary>
        /// Takes a free bolt, resets its look to the defaults and marks it for a fresh build on the
        /// next Update; the caller still sets Start and End.
        /// </summary>
        public ILightningBolt GetBolt() {
            var bolt = this.unassignedBolts[0];
            this.unassignedBolts.Remove(0);
            bolt.Thickness = 0.4f;
            bolt.OffsetScale = 0.15f;
            bolt.RecalculationFrequency = LightningSystem.RecalcFrequency;
            bolt.Brightness = 1;
            bolt.FadeMultiplier = 1;
            bolt.FadeOrigin = 1;
            bolt.EndJitter = 0;
            bolt.RecalculateNow = true;
            this.assignedBolts.Add(bolt);
            return bolt;
        }

        /// <summary>
        /// Finds the bolt by reference in the active list, removes the first match and puts the
        /// bolt back in the free list.
        /// </summary>
        public void ReturnBolt(ILightningBolt ibolt) {
            var bolt = (LightningBolt)ibolt;
            for (int i = 0; i < this.assignedBolts.Length; ++i) {
                if (this.assignedBolts[i] == bolt) {
                    this.assignedBolts.Remove(i);
                    break;
                }
            }
            this.unassignedBolts.Add(bolt);
        }

        private Effect effect;
        private ushort[] indices;
        private IndexBuffer ib;
        private VertexBuffer vb;
        private LightningVertex[] vertices;

        /// <summary>
        /// Releases the index and vertex buffers.
        /// </summary>
        protected override void InternalDispose() {
            ib.Dispose();
            vb.Dispose();
        }
    }

    /// <summary>
    /// Binds a set of vector constants and up to three textures onto its effect.
    /// </summary>
    internal class Material : DallaLio.Utility.ListItem<Material> {
        public static string[] TextureParams = new string[] { "texture0", "texture1", "texture2" };

        public class ConstAssignment {
            public string Name;
            public Vector4 Value;
        }
        public class TextureAssignment {
            public int Index;
            public Texture Texture;
        }
        /// <summary>
        /// Texture Index selects the parameter name from TextureParams, so it must be 0, 1 or 2.
        /// Only values are set here; beginning, committing and ending the effect are left to the
        /// caller.
        /// </summary>
        public void Apply() {
            foreach (var p in Constants) {
                Effect.SetValue(p.Name, p.Value);
            }
            foreach (var p in Textures) {
                Effect.SetValue(TextureParams[p.Index], p.Texture.InternalTexture);
            }
        }

        public Effect Effect;
        public ConstAssignment[] Constants;
        public TextureAssignment[] Textures;
        public ModelSubset SubsetList = null;
    }

    
	/// <summary>
	/// Collects textured quads spanning height 0 to 1 and uploads them to device buffers lazily,
	/// rebuilding them whenever the quad list changes.
	/// </summary>
	internal class MenuItemBackDisplay : DallaLio.Link.IMenuItemDisplay {
        struct ItemVertex {
            public Vector2 Position;
            public Vector2 Tex;

            public ItemVertex(Vector2 pos, Vector2 tex) {
                this.Position = pos;
                this.Tex = tex;
            }

            public static VertexElement[] Elements {
                get {
                    return new VertexElement[] {
                        new VertexElement(0, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 0),
                        new VertexElement(8, DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 0)
                    };
                }
            }

            public static int Stride {
                get {
                    return (2 + 2) * sizeof(float);
                }
            }
        }

		private Texture Texture;
        private Effect effect;
        VertexBuffer vb = null;
        IndexBuffer ib = null;
        List<ItemVertex> vertices = new List<ItemVertex>();
        List<ushort> indices = new List<ushort>();
        bool vertexDataUpdated = false;
        float width = 0;
        float height = 0;

        /// <summary>
        /// Starts at float.MaxValue so the first quad's x0 replaces it; it stays there while no
        /// quad exists.
        /// </summary>
        float minX = float.MaxValue;

		public MenuItemBackDisplay() {
            Texture = ProcyonGame.Loader.Load<Texture>("Textures/MenuBack");
            this.effect = ProcyonGame.Loader.Load<Effect>("LerpTexture");
		}

        public void ClearQuads() {
            this.vertices.Clear();
            this.indices.Clear();
            this.vertexDataUpdated = true;
            this.width = this.height = 0;
            this.minX = float.MaxValue;
        }
        public float MinX {
            get {
                return minX;
            }
        }
        /// <summary>
        /// Each quad covers x0 to x1 and the full 0 to 1 height, sampling u0 to u1 across and a
        /// fixed vertical band of the texture. Width tracks the largest x1 and MinX the smallest
        /// x0.
        /// </summary>
        public void AddQuad(float x0, float x1, float u0, float u1) {
            height = 1;
            this.width = Math.Max(width, x1);
            this.minX = Math.Min(minX, x0);
            var tl = new ItemVertex(new Vector2(x0, 0), new Vector2(u0, 0.1484375f));
            var tr = new ItemVertex(new Vector2(x1, 0), new Vector2(u1, 0.1484375f));
            var br = new ItemVertex(new Vector2(x1, 1), new Vector2(u1, 0.8515625f));
            var bl = new ItemVertex(new Vector2(x0, 1), new Vector2(u0, 0.8515625f));
            // Indices are 16-bit, so vertex positions must stay below 65536, i.e. at most 16384
            // quads.
            var vert = vertices.Count;
            vertices.Add(tl);
            vertices.Add(tr);
            vertices.Add(br);
            vertices.Add(bl);
            // Two triangles per quad: (tl, tr, br) and (tl, br, bl).
            indices.Add((ushort)(vert + 0));
            indices.Add((ushort)(vert + 1));
            indices.Add((ushort)(vert + 2));
            indices.Add((ushort)(vert + 0));
            indices.Add((ushort)(vert + 2));
            indices.Add((ushort)(vert + 3));
            vertexDataUpdated = true;
        }
        /// <summary>
        /// Rebuilds both buffers whenever the quads changed or a buffer is missing, disposing the
        /// old ones first. With no quads both stay null and Draw skips drawing.
        /// </summary>
        private void Validate() {
            if (vertexDataUpdated || vb == null || ib == null) {
                if (vb != null) {
                    vb.Dispose();
                    vb = null;
                }
                if (ib != null) {
                    ib.Dispose();
                    ib = null;
                }
                vertexDataUpdated = false;
                if (vertices.Count > 0 && indices.Count > 0) {
                    var dev = ProcyonGame.Renderer.device;
                    this.vb = new VertexBuffer(dev, typeof(ItemVertex), false, ItemVertex.Stride * vertices.Count);
                    vb.SuppressWarning();
                    vb.SetData(vertices.ToArray());
                    this.ib = new IndexBuffer(dev, false, this.indices.Count, false);
                    ib.SuppressWarning();
                    ib.SetData(this.indices.ToArray());
                }
            }
        }

        public float Width {
            get { return this.width; }
        }

        public float Height {
            get { return this.height; }
        }

        /// <summary>
        /// Vertex positions are already in item units, so only scale enters PositionScale; the
        /// effect pass is opened and closed inside this method.
        /// </summary>
        public void Draw(
            Vector2 screenPos, Vector2 position, float layerAdjustedWidth, float layerAdjustedHeight,
            float scale, Matrix transform, Vector4 color0, Vector4 color1, float brightness, bool useLayerLayout) {
            Validate();
            if (vb == null) {
                return;
            }
            Vector2 pos = screenPos;
            Vector4 posScale;
            if (useLayerLayout) {
                // Example: screen (200, 100) in an 800x400 layer at scale 50 gives (0.25, 0.25,
                // 0.0625, 0.125).
                posScale = new Vector4(pos.X / layerAdjustedWidth, pos.Y / layerAdjustedHeight, scale / layerAdjustedWidth, scale / layerAdjustedHeight);
            }
            else {
                posScale = new Vector4(position, scale, scale);
            }
            effect.Begin(0);
            effect.SetValue("PositionScale", posScale);
            effect.SetValue("Transform", transform);
            // Both colors get brightness on RGB only; alpha passes through.
            effect.SetValue("Color0",
                new Vector4(
                    brightness * color0.X,
                    brightness * color0.Y,
                    brightness * color0.Z,
                    color0.W));
            effect.SetValue("Color1",
                new Vector4(
                    brightness * color1.X,
                    brightness * color1.Y,
                    brightness * color1.Z,
                    color1.W));
            effect.SetValue("samp", this.Texture.InternalTexture);
            effect.CommitChanges();
            ProcyonGame.Renderer.device.SetVertexBuffer(vb);
            ProcyonGame.Renderer.device.SetIndices(ib);

            // Six indices per quad, so indices.Count / 3 yields two triangles per quad.
            ProcyonGame.Renderer.device.DrawIndexedPrimitives(RenmeFen.Graphics.PrimitiveType.TriangleList, 0, 0, vertices.Count, 0, indices.Count / 3);
            effect.End();
        }
	}
}
