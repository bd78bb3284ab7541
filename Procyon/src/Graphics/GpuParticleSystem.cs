/*
 * Simulates particles on the GPU: each spawn writes a particle's starting state once into a fixed
 * ring of MaxParticles slots, and the shader animates it from the currentTick value passed at draw
 * time. Live particles occupy the ring from firstLiveParticle up to, but not including,
 * firstDeadParticle. SpawnParticle appends at firstDeadParticle, and expiry moves
 * firstLiveParticle forward once a particle's death tick has passed. A frame runs BeginUpdate,
 * then any spawns, then EndUpdate, which uploads only the slots spawned since BeginUpdate. Draw
 * issues one or two indexed draws depending on whether the live range wraps, and lost buffer
 * contents are rebuilt by uploading the whole ring again.
 */
using System;

using DallaLio.Link;
using ProcyonPlatform;
using RenmeFen.Graphics;
using ProcyonPlatform.Math;

namespace Procyon.Graphics
{
    /// <summary>
    /// A struct representing the vertex type used to draw particles.  Each particle is
    /// actually four vertices, with each vertex containing all of the information 
    /// about the particle.  It wouldn't be possible to do this on the CPU, since 
    /// hundreds of particles at 60fps would require ~100MB of data to be
    /// uploaded to the video card per frame.  When we make it part of the vertices,
    /// the only thing we need to upload per-frame is a single float!  That's the
    /// "current time" we use to figure out what to draw.
    /// </summary>
    struct GpuParticleVertex
    {
        /// <summary>
        /// W holds the corner value 0, 0.25, 0.5 or 0.75 written by SpawnParticle.
        /// </summary>
        public Vector4 PositionAndCorner;
        public NormalizedShort4 Velocity;
        public NormalizedShort4 AccelerationAndTexSize;
        public NormalizedShort4 InitialAndFinalSize;
        public Vector2 SpawnTickAndLifetime;
        public NormalizedShort4 TexCoordAndIncrement;
        public Short2 AlphaFadeStartAndTexDurations;
        public Color RotationAndRotationVelocityAndInitialAndFinalAlpha;

        /// <summary>
        /// Offsets follow field order: a 16-byte float4, three 8-byte NormalizedShort4s, an 8-byte
        /// float2, another NormalizedShort4, a 4-byte Short2 and a 4-byte Color. Shader inputs
        /// follow the usage indices, not field order: InitialAndFinalSize is TEXCOORD0, the Color
        /// TEXCOORD1, TexCoordAndIncrement TEXCOORD2, the Short2 TEXCOORD3 and SpawnTickAndLifetime
        /// TEXCOORD4.
        /// </summary>
        public static VertexElement[] Elements {
            get {
                return new VertexElement[] {
                    new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.Position, 0),
                    new VertexElement(16, DeclType.NormalizedShort4, DeclMethod.Default, DeclUsage.Position, 1),
                    new VertexElement(24, DeclType.NormalizedShort4, DeclMethod.Default, DeclUsage.Position, 2),
                    new VertexElement(32, DeclType.NormalizedShort4, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
                    new VertexElement(40, DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 4),
                    new VertexElement(48, DeclType.NormalizedShort4, DeclMethod.Default, DeclUsage.TextureCoordinate, 2),
                    new VertexElement(56, DeclType.Short2, DeclMethod.Default, DeclUsage.TextureCoordinate, 3),
                    new VertexElement(60, DeclType.Color, DeclMethod.Default, DeclUsage.TextureCoordinate, 1) };
            }
        }

        /// <summary>
        /// Must equal the 64 bytes the field layout adds up to; AddRange uses it to turn a slot
        /// index into a byte offset.
        /// </summary>
        public static int Stride {
            get {
                return 64;
            }
        }
    }
    class GpuParticleSystem : Unfinalizeable, IGpuParticleSystem
    {
        /// <summary>
        /// Ring capacity in slots. One slot always stays empty so a full ring can be told from an
        /// empty one, which leaves 9999 usable slots. The highest vertex number, 39999, fits the
        /// 16-bit indices.
        /// </summary>
        private const int MaxParticles = 10000;
        private const int MaxSpawnPerFrame = 9000;
        private const int CornerCount = 4;

        public float BackgroundDepth { get; set; }

        VertexBuffer vb;
        IndexBuffer ib;
        private Effect effect;

        Texture tex;
        private GpuParticleVertex[] particleArray = new GpuParticleVertex[MaxParticles * CornerCount];
        /// <summary>
        /// Indexed by slot. BeginUpdate and EndUpdate compare it with currentTick to decide which
        /// particles to retire.
        /// </summary>
        private float[] particleDeathTick = new float[MaxParticles];

        /// <summary>
        /// Sum of every dt passed to BeginUpdate and ManualTick since Reset; spawn and death ticks
        /// are measured on this clock.
        /// </summary>
        private float currentTick;

        // particleArray[firstLiveParticle] is the first particle that is alive,
        // and particleArray[firstDeadParticle] is the first particle that is dead.
        // If there are no live particles, firstLiveParticle == firstDeadParticle.
        int firstLiveParticle, firstDeadParticle;

        // this is the particle currently spawning
        int firstSpawnedParticle;
        // the spawning could also extend into this particle, up to spawnCount particles.
        int lastSpawnedParticle;
        /// <summary>
        /// Counts SpawnParticle calls that took a slot since BeginUpdate; when it is zero,
        /// EndUpdate uploads nothing.
        /// </summary>
        int spawnCount;

        /// <summary>
        /// CPU copy of the fixed index list, kept so it can be set again after the buffers lose
        /// their contents.
        /// </summary>
        ushort[] indices;

        public GpuParticleSystem() {
            tex = ProcyonGame.Loader.Load<Texture>("Textures/GpuParticle");
            effect = ProcyonGame.Loader.Load<Effect>("GpuParticles");
            // Runs before the buffers exist, which is possible because it only resets counters and
            // the clock.
            Reset();

            // Create the vert and index buffers and fill in the 
            // indices, which don't change.
            vb = new VertexBuffer(ProcyonGame.Renderer.device, typeof(GpuParticleVertex),
                                            true, MaxParticles * CornerCount * GpuParticleVertex.Stride);

            ib = new IndexBuffer(ProcyonGame.Renderer.device, true, MaxParticles * 6, false);
            indices = new ushort[6 * MaxParticles];
            // Particle i uses vertices 4i to 4i+3 as two triangles; for example, particle 2 gives
            // 8, 9, 10, 8, 10, 11.
            for (int i = 0; i < MaxParticles; i++) {
                indices[i * 6 + 0] = (ushort) (i * 4 + 0);
                indices[i * 6 + 1] = (ushort) (i * 4 + 1);
                indices[i * 6 + 2] = (ushort) (i * 4 + 2);
                indices[i * 6 + 3] = (ushort) (i * 4 + 0);
                indices[i * 6 + 4] = (ushort) (i * 4 + 2);
                indices[i * 6 + 5] = (ushort) (i * 4 + 3);
            }
            ib.SetData(indices);
        }
        protected override void InternalDispose()
        {
            vb.Dispose();
            ib.Dispose();
        }
        /// <summary>
        /// Empties the ring, restarts the clock at zero and restores BackgroundDepth to 0.88.
        /// Vertex data already in the buffer is left in place but is no longer drawn, because the
        /// live range is empty.
        /// </summary>
        public void Reset() {
            BackgroundDepth = 0.88f;
            currentTick = 0;
            firstLiveParticle = 0;
            firstDeadParticle = 0;

            firstSpawnedParticle = 0;
            spawnCount = 0;
        }

        /// <summary>
        /// Advances the particle engine, but don't reset anything.
        /// </summary>
        public void ManualTick(float dt) {
            // Retires nothing and leaves spawn bookkeeping untouched, unlike BeginUpdate.
            currentTick += dt;
        }

        /// <summary>
        /// Retirement stops at the first slot in ring order whose death tick has not passed. A
        /// long-lived particle therefore keeps later, already expired particles in the ring until
        /// it expires too.
        /// </summary>
        public void BeginUpdate(float dt) {
            currentTick += dt;

            // Kill various particles which have died since the last frame.
            while (firstLiveParticle != firstDeadParticle
                        && particleDeathTick[firstLiveParticle] < currentTick) {
                firstLiveParticle = (firstLiveParticle + 1) % MaxParticles;

            }

            // Reset the amount of spawned particles, and figure out where
            // spawning might start.
            firstSpawnedParticle = lastSpawnedParticle = firstDeadParticle;
            // With spawnCount at 0, EndUpdate skips the one-slot range this leaves when nothing
            // spawns.
            spawnCount = 0;
        }

        /// <summary>
        /// Repeats the expiry pass against the same currentTick, then uploads this frame's spawns.
        /// </summary>
        public void EndUpdate() {
            while (firstLiveParticle != firstDeadParticle
                        && particleDeathTick[firstLiveParticle] < currentTick) {
                firstLiveParticle = (firstLiveParticle + 1) % MaxParticles;
            }

            // The full upload already covers this frame's spawns, so the range upload below is
            // skipped.
            if (vb.IsContentLost) {
                AddRange(0, MaxParticles - 1);
                ib.SetData(indices);
                return;
            }

            if (spawnCount != 0) {
                // if spawning has wraped from the end of the array around 
                // to the beginning, we need to do a split upload.
                if (firstSpawnedParticle <= lastSpawnedParticle) {
                    AddRange(firstSpawnedParticle, lastSpawnedParticle);
                } else {
                    AddRange(firstSpawnedParticle, MaxParticles - 1);
                    AddRange(0, lastSpawnedParticle);
                }
            }
        }

        public void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration,
                                   Vector2 initialSize, Vector2 finalSize,
                                   float initialRotation, float rotationVelocity,
                                   float initialAlpha, float finalAlpha,
                                   int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration) {
            SpawnParticle(position, velocity, acceleration, initialSize, finalSize,
                          initialRotation, rotationVelocity, initialAlpha, finalAlpha,
                          textureIndex, lifetime, alphaFadeStartTick, textureFrameDuration, 0, false);
        }

        public void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration,
                                   Vector2 initialSize, Vector2 finalSize,
                                   float initialRotation, float rotationVelocity,
                                   float initialAlpha, float finalAlpha,
                                   int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration, 
                                   float tickOffset) {
            SpawnParticle(position, velocity, acceleration, initialSize, finalSize,
                          initialRotation, rotationVelocity, initialAlpha, finalAlpha,
                          textureIndex, lifetime, alphaFadeStartTick, textureFrameDuration, tickOffset, false);
        }

        public void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration,
                                   Vector2 initialSize, Vector2 finalSize,
                                   float initialRotation, float rotationVelocity,
                                   float initialAlpha, float finalAlpha,
                                   int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration, 
                                   bool orient3D) {
            SpawnParticle(position, velocity, acceleration, initialSize, finalSize,
                          initialRotation, rotationVelocity, initialAlpha, finalAlpha,
                          textureIndex, lifetime, alphaFadeStartTick, textureFrameDuration, 0, orient3D);
        }
        public void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, 
                                  Vector2 initialSize, Vector2 finalSize,
                                  float initialRotation, float rotationVelocity, 
                                  float initialAlpha, float finalAlpha,
                                  int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration, 
                                  float tickOffset, bool orient3D) {

            // If spawning this particle would collide with live particles, skip it.
            if (firstLiveParticle == (firstDeadParticle + 1) % MaxParticles) {
                return;
            }

            // Claims the slot at firstDeadParticle and moves the end of the ring forward, wrapping
            // 9999 to 0.
            int nextSpawnedParticle = firstDeadParticle;
            lastSpawnedParticle = nextSpawnedParticle;
            ++firstDeadParticle;
            if (firstDeadParticle >= MaxParticles) {
                firstDeadParticle = 0;
            }
            ++spawnCount;

            // Convert our float params into shorts and bytes, which is all that we get
            // to send to the video card.

            initialRotation = MathHelper.Clamp(MathHelper.WrapAngle(initialRotation) / 3.14159f * 0.5f + 0.5f, 0f, 1f);
            // Both angles are mapped from [-π, π] to [0, 1] by x / π * 0.5 + 0.5; for example, π/2
            // becomes 0.75. Rotation velocity is clamped to ±π first, while the initial rotation
            // is wrapped.
            rotationVelocity = MathHelper.Clamp(MathHelper.Clamp(rotationVelocity, -3.14159f, 3.14159f) / 3.14159f * 0.5f + 0.5f, 0f, 1f);

            // Velocity is stored as a fraction of 200 and acceleration as a fraction of 30 per
            // axis. The results are clamped to [-1, 1] to fit a normalized short, so components
            // beyond ±200 or ±30 are cut off.
            velocity /= 200.0f;
            velocity = Vector3.Clamp(velocity, new Vector3(-1, -1, -1), new Vector3(1, 1, 1));
            acceleration /= 30.0f;
            acceleration = Vector3.Clamp(acceleration, new Vector3(-1, -1, -1), new Vector3(1, 1, 1));

            // Sizes are stored as fractions of 100; sizes above 100 clamp to 1 and negative sizes
            // to 0.
            initialSize = Vector2.Clamp(initialSize / 100.0f, new Vector2(0, 0), new Vector2(1, 1));
            finalSize = Vector2.Clamp(finalSize / 100.0f, new Vector2(0, 0), new Vector2(1, 1));

            initialAlpha = MathHelper.Clamp(initialAlpha, 0, 1);
            finalAlpha = MathHelper.Clamp(finalAlpha, 0, 1);

            // The four corner vertices get identical data except PositionAndCorner.W. textureIndex
            // selects one of the 80 entries in textureIndices, so it must be from 0 to 79.
            for (int i = 0; i < CornerCount; i++) {
                particleArray[nextSpawnedParticle * CornerCount + i].PositionAndCorner = new Vector4(position.X, position.Y, position.Z, i * 0.25f);
                // W carries orient3D as 1 or 0.
                particleArray[nextSpawnedParticle * CornerCount + i].Velocity = new NormalizedShort4(velocity.X, velocity.Y, velocity.Z, orient3D ? 1f :0f);
                // W carries the tile width from textureIndices minus 0.01.
                particleArray[nextSpawnedParticle * CornerCount + i].AccelerationAndTexSize = new NormalizedShort4(acceleration.X,
                                                                          acceleration.Y,
                                                                          acceleration.Z,
                                                                          textureIndices[textureIndex].Z - 0.01f);
                particleArray[nextSpawnedParticle * CornerCount + i].InitialAndFinalSize = new NormalizedShort4(initialSize.X,
                                                                            initialSize.Y,
                                                                            finalSize.X,
                                                                            finalSize.Y);
                particleArray[nextSpawnedParticle * CornerCount + i].RotationAndRotationVelocityAndInitialAndFinalAlpha
                    = new Color(initialRotation, rotationVelocity, initialAlpha, finalAlpha);
                particleArray[nextSpawnedParticle * CornerCount + i].TexCoordAndIncrement = 
                    new NormalizedShort4(textureIndices[textureIndex].X,
                                         textureIndices[textureIndex].Y,
                                         textureIndices[textureIndex].Z,
                                         textureIndices[textureIndex].W);
                // tickOffset shifts the spawn tick the shader sees, and the death tick below is
                // shifted by the same amount.
                particleArray[nextSpawnedParticle * CornerCount + i].SpawnTickAndLifetime =
                   new Vector2(currentTick + tickOffset, lifetime);
                particleArray[nextSpawnedParticle * CornerCount + i].AlphaFadeStartAndTexDurations =
                    new Short2(alphaFadeStartTick, textureFrameDuration);
            }
            // Uses the same spawn tick and lifetime as the vertices, so the CPU retires a particle
            // on the same clock the shader animates it by.
            particleDeathTick[nextSpawnedParticle] = currentTick + tickOffset + lifetime;
        }
        /// <summary>
        /// Uploads slots start through end inclusive. For example, AddRange(10, 12) writes 12
        /// vertices from particleArray[40] at byte offset 2560 in the buffer.
        /// </summary>
        void AddRange(int start, int end) {
            int count = (end - start) + 1;

             vb.SetData(CornerCount * GpuParticleVertex.Stride * start, particleArray, start * CornerCount,
                                            count * CornerCount, SetDataOptions.NoOverwrite);
        }

        public bool HasParticles {
            get { return firstLiveParticle != firstDeadParticle; }
        }

        public void Draw(bool colorWrite) {
            // Returns early on an empty ring, which also keeps the wrapped branch below from
            // drawing all MaxParticles slots when both ends are equal.
            if (!HasParticles || effect == null) return;

            if (vb.IsContentLost) {
                AddRange(0, MaxParticles - 1);
                ib.SetData(indices);
            }

            ProcyonGame.Renderer.device.SetVertexBuffer(vb);
            ProcyonGame.Renderer.device.SetIndices(ib);

            // If we don't want to write to the color buffer, also make sure we don't write to z

            effect.Begin(colorWrite ? 0 : 1);
            // The effect pass is 0 when colorWrite is set and 1 otherwise.
            effect.SetValue("texSamp", tex.InternalTexture);
            effect.SetValue("ViewProjection", ProcyonGame.Renderer.ViewProj);
            effect.SetValue("cameraPos", ProcyonGame.Renderer.Camera.Position);
            // The only per-frame value the particles need; it must come from the same clock as
            // SpawnTickAndLifetime.
            effect.SetValue("currentTick", currentTick);
            effect.CommitChanges();

            // Contiguous live range: for example, slots 100 to 149 draw 200 vertices from vertex
            // 400, starting at index 600, as 100 triangles.
            if (firstLiveParticle < firstDeadParticle) {
                ProcyonGame.Renderer.device.DrawIndexedPrimitives(RenmeFen.Graphics.PrimitiveType.TriangleList, 0, firstLiveParticle * 4, 4 * (firstDeadParticle - firstLiveParticle), firstLiveParticle * 6, (firstDeadParticle - firstLiveParticle) * 2);
            } else {
                // Wrapped range: for example, with firstLiveParticle 9990 and firstDeadParticle 5,
                // this draws 10 particles from index 59940, and the call below draws 5 particles
                // from index 0.
                ProcyonGame.Renderer.device.DrawIndexedPrimitives(RenmeFen.Graphics.PrimitiveType.TriangleList, 0, firstLiveParticle * 4, 4 * (MaxParticles - firstLiveParticle), firstLiveParticle * 6, (MaxParticles - firstLiveParticle) * 2);
                if (firstDeadParticle > 0) {
                    ProcyonGame.Renderer.device.DrawIndexedPrimitives(RenmeFen.Graphics.PrimitiveType.TriangleList, 0, 0, 4 * firstDeadParticle, 0, firstDeadParticle * 2);
                }
            }

            // Pairs with the Begin call above and must run after both draw calls.
            effect.End();
        }

        // this is a mapping from particle type to texture offset and size within the particle texture.
        // most entries sit on a 16x16 grid; the last few are smaller tiles.
        private static Vector4[] textureIndices =  {
            new Vector4(0, 0, 1f / 16f, 1f / 16f),
            new Vector4(1f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(2f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(3f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(4f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(5f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(6f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(7f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(8f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(9f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(10f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(11f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(12f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(13f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(14f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(15f / 16f, 0, 1f / 16f, 1f / 16f),
            new Vector4(0, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(1f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(2f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(3f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(4f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(5f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(6f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(7f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(8f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(9f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(10f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(11f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(12f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(13f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(14f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(15f / 16f, 1f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(0, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(1f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(2f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(3f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(4f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(5f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(6f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(7f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(8f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(9f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(10f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(11f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(12f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(13f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(14f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(15f / 16f, 2f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(0, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(1f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(2f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(3f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(4f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(5f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(6f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(7f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(8f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(9f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(10f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(11f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(12f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(13f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(14f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(15f / 16f, 3f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(0, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(1f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(2f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(3f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(4f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(5f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(6f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(7f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(8f / 16f, 4f / 16f, 1f / 16f, 1f / 16f),
            new Vector4(36f / 64f, 4f / 16f, 1f / 64f, 1f / 64f),
            new Vector4(37f / 64f, 4f / 16f, 1f / 64f, 1f / 64f),
            new Vector4(38f / 64f, 4f / 16f, 1f / 64f, 1f / 64f),
            new Vector4(39f / 64f, 4f / 16f, 1f / 64f, 1f / 64f),
            new Vector4(40f / 64f, 4f / 16f, 1f / 64f, 1f / 64f),
            new Vector4(41f / 64f, 4f / 16f, 1f / 64f, 1f / 64f),
            new Vector4(42f / 64f, 4f / 16f, 1f / 64f, 1f / 64f)
        };
    }
}
