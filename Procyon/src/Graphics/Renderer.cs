/*
 * Drives all rendering on top of a graphics device. It keeps the visible set as nested linked
 * lists: effects per sort bucket, each holding materials, each holding model subsets, whose models
 * hold renderables. It sizes letterboxed render targets and draws each frame in separate passes
 * into several targets before post-processing combines them. Work that needs the device is wrapped
 * in IRenderAction objects. AddAction runs such an action at once on the main thread and queues it
 * otherwise, and Render runs one queued action per frame. SetLoader must run before any drawing,
 * because it loads the effects, creates the effect systems and builds the render targets.
 */
namespace Procyon.Graphics
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;

    using DallaLio;
    using DallaLio.Assets;
    using DallaLio.Utility;
    using DallaLio.Layers;
    using DallaLio.Link;
    using ProcyonPlatform;
    using ProcyonPlatform.Math;
    using RenmeFen.Graphics;

    using Rectangle = System.Drawing.Rectangle;

    internal class Renderer : IRenderer, IDisposable
    {
        #region Effect Variables
        /// <summary>
        /// Selects which sort buckets RenderPass draws. RenderPass begins each effect at pass 1 for
        /// Bloom and at pass 0 for Visible and Post.
        /// </summary>
        enum PassType {Visible = 0, Bloom = 1, Post = 2};
        #endregion // Effect Variables


        /// <summary>
        /// Holds render actions created off the main thread until the main thread runs them.
        /// HandleActions takes them from the front, one per call.
        /// </summary>
        LocklessQueue<IRenderAction> actionQueue = new LocklessQueue<IRenderAction>(5000);
        /// <summary>
        /// Device work must happen on ProcyonGame.MainThread. On that thread the action runs before
        /// this returns; on any other thread it only runs later, from HandleActions.
        /// </summary>
        public void AddAction(IRenderAction action)
        {
            if (Thread.CurrentThread == ProcyonGame.MainThread)
            {
                action.DoRenderAction();
            }
            else
            {
                // The lock serializes producers from several threads. The main thread dequeues
                // without taking this lock.
                lock(actionQueue)
                    actionQueue.Enqueue(action);
            }
        }

        int screenPercent = 100;

        public GraphicsDevice device;
        /// <summary>
        /// One list head per SortBuckets value, indexed by (int)SortBucket. This assumes the enum
        /// values run 0..NumSortBuckets-1. Each head chains effects through Effect.Next.
        /// </summary>
        Effect[] visibleEffectLists;

        public Effect pauseEffect = null;
        public Effect backgroundEffect = null;

        public Effect CurrentEffect;

        /// <summary>
        /// Equals the number of SortBuckets values. It sizes visibleEffectLists and bounds the
        /// bucket loop in RenderPass.
        /// </summary>
        readonly int NumSortBuckets;

        /// <summary>
        /// DrawScene sends its composited output here; null means the back buffer. Only
        /// BeginSavePauseTexture sets it to a non-null value.
        /// </summary>
        RenderTarget mainRenderTarget;
        RenderTarget standardBuffer;
        /// <summary>
        /// pauseBuffer gets a full scene render while paused, and pauseBlur gets a blurred copy of
        /// it. DrawPauseTexture blends the two.
        /// </summary>
        RenderTarget pauseBuffer, pauseBlur;
        RenderTarget particleVisibleTarget, particleBloomTarget;
        RenderTarget backgroundParticleVisibleTarget;

        /// <summary>
        /// Six vertices, two triangles, spanning clip space from -1 to 1. It is shared by the
        /// background, the pause screen and post-processing.
        /// </summary>
        VertexBuffer backgroundVB;

        int BackgroundParticleBufferWidth; // Computed based on normal particleQualitiy
        int BackgroundParticleBufferHeight;

        ParticleSystem particleSystem;
        LightningSystem lightningSystem;
        BeamSystem beamSystem;
        ShockwaveSystem shockwaveSystem;
        GpuParticleSystem gpuParticles;
        GpuParticleSystem backgroundParticleSystem;

        Texture backgroundTexture;

        /// <summary>
        /// The last size passed to SetBackgroundParticleSize. UpdateRenderTargets passes it again
        /// so the background target follows a resolution change.
        /// </summary>
        BackgroundParticleSize backgroundParticleSize;
        /// <summary>
        /// Pixel size of backgroundParticleVisibleTarget. It is set in SetBackgroundParticleSize
        /// and read when BackgroundParticleSizeRenderAction recreates the target.
        /// </summary>
        int backPartWidth;
        int backPartHeight;

        PostProcess postProcess;

        /// <summary>
        /// The effect pass index for the pass now being drawn: 1 for bloom, else 0.
        /// </summary>
        int currentPass;
        Matrix view, proj;

        public const int MaxInstances = 128; // MaxInstanceArraySize hard codes this value.
        /// <summary>
        /// Dynamic buffer sized for MaxInstances InstanceVertex records: 128 × 96 bytes = 12288
        /// bytes.
        /// </summary>
        public VertexBuffer InstancingVertices;


        #region Initialization

        public Renderer(GraphicsDevice device)
        {
            this.device = device;

            // Set up first, so that textures loaded later can rely on the default texture
            // existing.
            Texture.InitializeDefaultTexture(this);

            // Counting the enum values keeps the bucket array in step with SortBuckets when
            // buckets are added.
            NumSortBuckets = Enum.GetValues(typeof(SortBuckets)).Length;

            visibleEffectLists = new Effect[NumSortBuckets];

            InstancingVertices = new VertexBuffer(device, typeof(InstanceVertex), true, InstanceVertex.Stride * MaxInstances);

            // Sized for six vertices: the four quad corners, with two corners repeated so that a
            // plain triangle list can draw the quad.
            backgroundVB = new VertexBuffer(device, typeof(VertexPositionTexture), false, 6 * VertexPositionTexture.Stride);
            VertexPositionTexture[] quadVerts = new VertexPositionTexture[4];
            // Texture v is flipped against clip-space y, so the bottom edge (y = -1) samples v = 1
            // and the image draws upright.
            quadVerts[0] = new VertexPositionTexture(new Vector3(-1, -1, 0), new Vector2(0, 1));
            quadVerts[1] = new VertexPositionTexture(new Vector3(1, -1, 0), new Vector2(1, 1));
            quadVerts[2] = new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1, 0));
            quadVerts[3] = new VertexPositionTexture(new Vector3(-1, 1, 0), new Vector2(0, 0));
            // The triangles are (1,0,2) and (2,0,3), sharing the diagonal from corner 0 to corner
            // 2.
            VertexPositionTexture[] backTriVerts = new VertexPositionTexture[] { quadVerts[1], quadVerts[0], quadVerts[2], quadVerts[2], quadVerts[0], quadVerts[3] };
            backgroundVB.SetData(backTriVerts);
        }

        #region Visibility (The renderer is in charge of the Visible Set, so these need to be here)

        /// <summary>
        /// Links the renderable into its model, then walks up the chain. Each subset not yet listed
        /// is linked into its material, each material not yet listed into its effect, and each
        /// effect not yet listed into its sort bucket. AddToList returns the new head, which is
        /// stored back. The IsInList checks stop an entry from being linked twice when several
        /// renderables share a model, material or effect. The whole walk holds lock(this).
        /// </summary>
        public void AddVisibleItem(Renderable renderable)
        {
            lock (this)
            {
                Model renderableModel = renderable.Model;
                // The renderable always goes on its model's list. Only the levels above are
                // guarded against duplicates.
                renderableModel.RenderableList = renderable.AddToList(renderableModel.RenderableList);

                foreach (ModelSubset subset in renderableModel.Subsets)
                {
                    // A subset already listed means its material and effect were linked when it
                    // was added, so the walk stops for it.
                    if (!subset.IsInList)
                    {
                        Material m = subset.Material;
                        m.SubsetList = subset.AddToList(m.SubsetList);

                        if (!m.IsInList)
                        {
                            Effect e = m.Effect;
                            e.MaterialList = m.AddToList(e.MaterialList);

                            if (!e.IsInList)
                            {
                                visibleEffectLists[(int)e.SortBucket] = e.AddToList(visibleEffectLists[(int)e.SortBucket]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses AddVisibleItem from the bottom up. A level is unlinked only when the list below
        /// it has just become empty: subsets leave their materials only once the model has no
        /// renderables left, materials leave their effects once no subsets remain, and effects
        /// leave their bucket once no materials remain. While other renderables of the same model
        /// are still visible, nothing above the model changes.
        /// </summary>
        public void RemoveVisibleItem(Renderable renderable)
        {
            lock (this)
            {
                Model renderableModel = renderable.Model;
                renderableModel.RenderableList = renderable.RemoveFromList(renderableModel.RenderableList);
                // A null head means this was the last visible renderable of the model.
                if (renderableModel.RenderableList == null)
                {
                    foreach (ModelSubset subset in renderableModel.Subsets)
                    {
                        Material m = subset.Material;
                        m.SubsetList = subset.RemoveFromList(m.SubsetList);

                        if (m.SubsetList == null)
                        {
                            Effect e = m.Effect;
                            e.MaterialList = m.RemoveFromList(e.MaterialList);

                            if (e.MaterialList == null)
                            {
                                visibleEffectLists[(int)e.SortBucket] = e.RemoveFromList(visibleEffectLists[(int)e.SortBucket]);
                            }
                        }
                    }
                }
            }
        }

        #endregion // Visibility

        public int LetterboxedWidth { get; private set; }
        public int LetterboxedHeight { get; private set; }
        
        /// <summary>
        /// Recomputes the letterbox and the viewports, then rebuilds every size-dependent target
        /// and the PostProcess to match the back buffer and the current graphics settings. It must
        /// run after any change to the back buffer size or to the particle, post-process or
        /// antialiasing quality.
        /// </summary>
        public void UpdateRenderTargets()
        {
            // The old pause render has the old size, so DrawPauseTexture must render it again.
            HavePauseTexture = false;

            LetterboxedWidth = device.BackBufferWidth;
            LetterboxedHeight = device.BackBufferHeight;

            float wideRatio = LetterboxedWidth / (float)LetterboxedHeight;
            float letterRatio = ProcyonContext.Portrait ? 9f / 16f : 16f / 9f;

            // The side that is too long is cut down. For example, 2560×1080 has a ratio of 2.37,
            // above 16/9, so the width becomes 1080 × 16/9 = 1920. 1920×1200 has a ratio of 1.6,
            // so the height becomes 1920 / (16/9) = 1080. Portrait mode uses 9/16 the same way.
            if (wideRatio > letterRatio)
            {
                LetterboxedWidth = (int)(LetterboxedHeight * letterRatio);
            }
            else
            {
                LetterboxedHeight = (int)(LetterboxedWidth / letterRatio);
            }

            // FullViewport covers the whole back buffer. Render uses it only to clear the bars
            // outside the letterbox.
            FullViewport = new Viewport { Width = device.BackBufferWidth, Height = device.BackBufferHeight, MaxDepth = 1f };
            // Centers the letterbox. The 1920×1200 case gives X = 0 and Y = (1200 − 1080) / 2 =
            // 60.
            LetterboxViewport = new Viewport
            {
                X = (device.BackBufferWidth - LetterboxedWidth) / 2,
                Y = (device.BackBufferHeight - LetterboxedHeight) / 2,
                Width = LetterboxedWidth,
                Height = LetterboxedHeight,
                MaxDepth = 1f
            };

            // The defaults are the full letterbox size, so any quality value the switch does not
            // list keeps full-size particle targets.
            int particleTargetWidth = LetterboxedWidth, particleTargetHeight = LetterboxedHeight;
            BackgroundParticleBufferWidth = particleTargetWidth;
            BackgroundParticleBufferHeight = particleTargetHeight;
            // Particle targets shrink with quality. On a 1920×1080 letterbox, Nebula gives
            // 1920×1080 for both targets. High, Medium and Low give 960×540 particles and a
            // 480×270 background buffer. Potato gives 480×270 for both.
            switch (ProcyonContext.GraphicsSettings.ParticleQuality)
            {
                case ParticleQuality.Nebula:
                    particleTargetWidth = LetterboxedWidth;
                    particleTargetHeight = LetterboxedHeight;
                    BackgroundParticleBufferWidth = particleTargetWidth;
                    BackgroundParticleBufferHeight = particleTargetHeight;
                    break;

                case ParticleQuality.High:
                case ParticleQuality.Medium:
                case ParticleQuality.Low:
                    particleTargetWidth = LetterboxedWidth / 2;
                    particleTargetHeight = LetterboxedHeight / 2;
                    BackgroundParticleBufferWidth = particleTargetWidth / 2;
                    BackgroundParticleBufferHeight = particleTargetHeight / 2;
                    break;

                case ParticleQuality.Potato:
                    particleTargetWidth = LetterboxedWidth / 4;
                    particleTargetHeight = LetterboxedHeight / 4;
                    BackgroundParticleBufferWidth = particleTargetWidth;
                    BackgroundParticleBufferHeight = particleTargetHeight;
                    break;
            }

            // The bloom target is capped at 640×360 and never exceeds the particle target. For
            // example, High on 1920×1080 gives min(640, 960) × min(360, 540) = 640×360, and Potato
            // gives 480×270.
            int bloomWidth = Math.Min(640, particleTargetWidth);
            int bloomHeight = Math.Min(360, particleTargetHeight);
            
            
            // On the first call nothing exists yet. All five targets are created together below,
            // so checking one of them is enough to know the others exist.
            if (standardBuffer != null)
            {
                standardBuffer.Dispose();
                pauseBuffer.Dispose();
                pauseBlur.Dispose();
                particleVisibleTarget.Dispose();
                particleBloomTarget.Dispose();
            }
            // The 16-bit-per-channel bloom format is used only when the device supports HDR and
            // post-processing is set to High.
            bool HDR = device.SupportsHdr && ProcyonContext.GraphicsSettings.PostprocessQuality == PostprocessQuality.High;
            int aa = ProcyonContext.GraphicsSettings.Antialiasing;
            // The scene and pause targets take the antialiasing level. The blur and particle
            // targets are created with 0.
            standardBuffer = new RenderTarget(device, LetterboxedWidth, LetterboxedHeight, aa, TextureFormat.A8R8G8B8, true);
            pauseBuffer = new RenderTarget(device, LetterboxedWidth, LetterboxedHeight, aa, TextureFormat.A8R8G8B8, true);
            pauseBlur = new RenderTarget(device, LetterboxedWidth, LetterboxedHeight, 0, TextureFormat.A8R8G8B8, false);
            particleVisibleTarget = new RenderTarget(device, particleTargetWidth, particleTargetHeight, 0, TextureFormat.A8R8G8B8, false);
            particleBloomTarget = new RenderTarget(device, bloomWidth, bloomHeight
                , 0, HDR ? TextureFormat.A16B16G16R16 : TextureFormat.A8R8G8B8, true);

            if (postProcess != null)
            {
                postProcess.Dispose();
            }
            // PostProcess holds on to these targets, so it is rebuilt each time they are replaced.
            postProcess = new PostProcess(standardBuffer,
                        particleVisibleTarget,
                        particleBloomTarget,
                        LetterboxedWidth,
                        LetterboxedHeight,
                        HDR);

            // Recomputes the background particle size for the new letterbox and recreates its
            // target through a render action.
            SetBackgroundParticleSize(backgroundParticleSize);
        }

        /// <summary>
        /// Must be called before any drawing or reset. It loads the pause and background effects,
        /// then runs every queued action. It then creates the particle, beam, shockwave, lightning
        /// and background systems and the two solar-system setups, and finally builds the render
        /// targets.
        /// </summary>
        public void SetLoader(Procyon.Assets.Loader loader)
        {
            pauseEffect = loader.Load<Effect>("Pause");
            backgroundEffect = loader.Load<Effect>("Background");

            // HandleActions runs one action per call, so this loop drains the whole queue. That
            // includes meshes and target changes that were requested before the loader existed.
            while(QueueSize > 0)
            {
                HandleActions();
            }

            // The systems are created before UpdateRenderTargets, which leads into a background
            // render action that reads backgroundParticleSystem only in later frames.
            beamSystem = new BeamSystem();
            particleSystem = new ParticleSystem();
            gpuParticles = new GpuParticleSystem();
            shockwaveSystem = new ShockwaveSystem();
            backgroundParticleSystem = new GpuParticleSystem();
            lightningSystem = new LightningSystem();
            SolarSystem.Setup();
            EvilSolarSystem.Setup();

            UpdateRenderTargets();
        }

        /// <summary>
        /// Releases the instancing buffer, the systems, the render targets and PostProcess, the
        /// background buffer and the background particle target. The device goes last, because
        /// everything before it was created on it.
        /// </summary>
        public void Dispose()
        {
            InstancingVertices.Dispose();

            beamSystem.Dispose();
            gpuParticles.Dispose();
            shockwaveSystem.Dispose();
            backgroundParticleSystem.Dispose();
            particleSystem.Dispose();

            standardBuffer.Dispose();
            pauseBuffer.Dispose();
            pauseBlur.Dispose();
            particleVisibleTarget.Dispose();
            particleBloomTarget.Dispose();
            postProcess.Dispose();

            backgroundVB.Dispose();

            lightningSystem.Dispose();
            backgroundParticleVisibleTarget.Dispose();

            device.Dispose();
        }

        #endregion // Initialization

        #region Properties

        public Camera Camera { get; set; }

        public Vector2 MinBackgroundTex { get; set; }
        public Vector2 MaxBackgroundTex { get; set; }

        public IParticleSystem ParticleSystem { get { return particleSystem; } }
        public ILightningSystem LightningSystem { get { return lightningSystem; } }
        public IBeamSystem BeamSystem { get { return beamSystem; } }
        public IShockwaveSystem ShockwaveSystem { get { return shockwaveSystem; } }
        public IGpuParticleSystem GpuParticles { get { return gpuParticles; } }
        public IGpuParticleSystem BackgroundParticleSystem { get { return backgroundParticleSystem; } }

        public Viewport LetterboxViewport { get; private set; }
        public Viewport FullViewport { get; private set; }
        /// <summary>
        /// The setter stores the value and rebuilds both viewports from the current back buffer and
        /// the stored letterbox size. It does not recompute the letterbox.
        /// </summary>
        public int ScreenPercent {
            get { return screenPercent; }
            set 
            {
                FullViewport = new Viewport { Width = device.BackBufferWidth, Height = device.BackBufferHeight, MaxDepth = 1f };
                screenPercent = value;

                int letterboxWidth = LetterboxedWidth;
                int letterboxHeight = LetterboxedHeight;
                int letterboxX = (device.BackBufferWidth - letterboxWidth) / 2;
                int letterboxY = (device.BackBufferHeight - letterboxHeight) / 2;

                LetterboxViewport = new Viewport
                {
                    X = letterboxX,
                    Y = letterboxY,
                    Width = letterboxWidth,
                    Height = letterboxHeight,
                    MaxDepth = 1f
                };
            }
        }

        /// <summary>
        /// The setter casts to the concrete Texture, so an ITexture of any other class throws
        /// InvalidCastException. Null passes and disables DrawBackground.
        /// </summary>
        public ITexture BackgroundTexture
        {
            get { return backgroundTexture; }
            set { backgroundTexture = (Texture)value; }
        }

        /// <summary>
        /// DrawPauseTexture renders the scene again when this is false. UpdateRenderTargets and any
        /// DrawScene to the back buffer set it to false.
        /// </summary>
        public bool HavePauseTexture { get; set; }

        /// <summary>
        /// The flare properties forward to postProcess, so they work only after UpdateRenderTargets
        /// has created it.
        /// </summary>
        public Vector2 FlareCenter
        {
            get { return postProcess.FlareCenter; }
            set { postProcess.FlareCenter = value; }
        }

        public Vector3 FlareColor
        {
            get { return postProcess.FlareColor; }
            set { postProcess.FlareColor = value; }
        }

        public Vector3 OuterColor
        {
            get { return postProcess.OuterColor; }
            set { postProcess.OuterColor = value; }
        }

        public Vector2 FlareSize
        {
            get { return postProcess.FlareSize; }
            set { postProcess.FlareSize = value; }
        }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Calls Reset on each of the six effect systems, which exist only after SetLoader.
        /// </summary>
        public void ResetSystems()
        {
            particleSystem.Reset();
            gpuParticles.Reset();
            backgroundParticleSystem.Reset();
            lightningSystem.Reset();
            beamSystem.Reset();
			shockwaveSystem.Reset();
        }

        /// <summary>
        /// Resets the systems and discards queued actions without running them. It then clears the
        /// background texture and unlinks every level of the visible set.
        /// </summary>
        public void UnloadAll()
        {
            ResetSystems();
            // Queued actions are thrown away here. Meshes whose creation actions were pending
            // never receive buffers.
            while (!actionQueue.Empty)
            {
                actionQueue.Dequeue();
            }
            BackgroundTexture = null;
            // Empties each bucket from the bottom up. For the head effect's head material's head
            // subset, it removes the model's renderables until none are left, then removes that
            // subset, and repeats. Then it removes that material, and finally the effect. Each
            // RemoveFromList result is stored back as the new head, so every loop runs until its
            // list is null.
            for (int i = 0; i < visibleEffectLists.Length; i++)
            {
                while (visibleEffectLists[i] != null)
                {
                    while (visibleEffectLists[i].MaterialList != null)
                    {
                        while (visibleEffectLists[i].MaterialList.SubsetList != null)
                        {
                            while (visibleEffectLists[i].MaterialList.SubsetList.Model.RenderableList != null)
                            {
                                visibleEffectLists[i].MaterialList.SubsetList.Model.RenderableList =
                                    visibleEffectLists[i].MaterialList.SubsetList.Model.RenderableList.RemoveFromList(
                                        visibleEffectLists[i].MaterialList.SubsetList.Model.RenderableList);
                            }
                            visibleEffectLists[i].MaterialList.SubsetList =
                                visibleEffectLists[i].MaterialList.SubsetList.RemoveFromList(
                                    visibleEffectLists[i].MaterialList.SubsetList);
                        }

                        visibleEffectLists[i].MaterialList = visibleEffectLists[i].MaterialList.RemoveFromList(visibleEffectLists[i].MaterialList);
                    }

                    visibleEffectLists[i] = visibleEffectLists[i].RemoveFromList(visibleEffectLists[i]);
                }
            }
        }

        /// <summary>
        /// Chooses the background particle target size, then asks for the target to be recreated.
        /// Level3Stars uses the full letterbox. TitleStars uses a fixed 400×600, or 200×600 below
        /// High quality. Any other value uses the quality-based buffer size from
        /// UpdateRenderTargets.
        /// </summary>
        public void SetBackgroundParticleSize(BackgroundParticleSize size)
        {
            backgroundParticleSize = size;
            switch (size)
            {
                case BackgroundParticleSize.Level3Stars:
                    backPartWidth = LetterboxedWidth;
                    backPartHeight = LetterboxedHeight;
                    break;
                case BackgroundParticleSize.TitleStars:
                    // This compares enum positions, so any quality ordered at or above High gets
                    // the wider 400-pixel target.
                    if (ProcyonContext.GraphicsSettings.ParticleQuality >= ParticleQuality.High)
                    {
                        backPartWidth = 400;
                        backPartHeight = 600;
                    }
                    else
                    {
                        backPartWidth = 200;
                        backPartHeight = 600;
                    }
                    break;
                default:
                    backPartWidth = BackgroundParticleBufferWidth;
                    backPartHeight = BackgroundParticleBufferHeight;
                    break;
            }

            // The target must be created on the device thread. From the main thread it is rebuilt
            // at once; from any other thread it is rebuilt when Render reaches this action.
            AddAction(new BackgroundParticleSizeRenderAction(this));
        }


        #region Rendering

        /// <summary>
        /// Replaces backgroundParticleVisibleTarget with a new target sized from backPartWidth and
        /// backPartHeight. It reads them when it runs, not when it is created, so a queued action
        /// uses whatever values are current at that point.
        /// </summary>
        class BackgroundParticleSizeRenderAction : IRenderAction
        {
            Renderer renderer;
            public BackgroundParticleSizeRenderAction(Renderer renderer)
            {
                this.renderer = renderer;
            }

            /// <summary>
            /// The old target is disposed first, because each resize allocates a new one.
            /// </summary>
            public void DoRenderAction()
            {
                if (renderer.backgroundParticleVisibleTarget != null)
                {
                    renderer.backgroundParticleVisibleTarget.Dispose();
                }
                renderer.backgroundParticleVisibleTarget = new RenderTarget(renderer.device, renderer.backPartWidth, renderer.backPartHeight
                    , 0, TextureFormat.A8R8G8B8, false);
            }
        }
        
        /// <summary>
        /// Returns drawing to the back buffer inside the letterbox. Targets can carry their own
        /// viewport size, so the letterbox viewport is restored after the switch.
        /// </summary>
        public void ResetRenderTarget()
        {
            device.SetRenderTarget(null);
            SetViewport(LetterboxViewport);
        }

        /// <summary>
        /// Sends the next DrawScene output into pauseBuffer instead of the back buffer.
        /// </summary>
        void BeginSavePauseTexture()
        {
            mainRenderTarget = pauseBuffer;
        }

        /// <summary>
        /// Makes the blurred copy in pauseBlur from pauseBuffer, then marks the pause texture as
        /// ready. Clearing mainRenderTarget sends later scene draws back to the back buffer.
        /// </summary>
        void EndSavePauseTexture()
        {
            ResetRenderTarget();

            postProcess.Draw(3, pauseBuffer, pauseBlur);

            ResetRenderTarget();
            HavePauseTexture = true;

            mainRenderTarget = null;
        }

        /// <summary>
        /// Draws the frozen scene as a full-screen quad, mixing the sharp and blurred copies.
        /// blurAmount and brightness go to the shader as one Vector2. The scene is rendered again
        /// only when there is no current pause render or the device lost the buffer's contents.
        /// </summary>
        public void DrawPauseTexture(float blurAmount, float brightness)
        {
            // IsContentLost covers a device reset that wiped the render target, even though
            // HavePauseTexture is still true.
            if (!HavePauseTexture || pauseBuffer.IsContentLost)
            {
                BeginSavePauseTexture();
                DrawScene();
                EndSavePauseTexture();
            }

            const float SCALE = 1;

            device.SetVertexBuffer(backgroundVB);
            pauseEffect.Begin(0);
            pauseEffect.SetValue("textureScale", SCALE);
            pauseEffect.SetValue("mainSamp", pauseBuffer);
            pauseEffect.SetValue("blurSamp", pauseBlur);
            // Half a pixel in texture units. For example, a 1920-wide letterbox gives 0.5 / 1920 ≈
            // 0.00026. It lines texels up with pixels when sampling.
            pauseEffect.SetValue("HalfTexel", new Vector2(.5f / LetterboxedWidth, .5f / LetterboxedHeight));
            pauseEffect.SetValue("blurBrightness", new Vector2(blurAmount, brightness));
            pauseEffect.CommitChanges();
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            pauseEffect.End();
        }

        /// <summary>
        /// Runs at most one queued action per call, and only then dequeues it. The action stays in
        /// the queue while it runs.
        /// </summary>
        void HandleActions()
        {
            if (!actionQueue.Empty)
            {
                IRenderAction action = actionQueue.Top;
                action.DoRenderAction();
                actionQueue.Dequeue();
            }
        }


        /// <summary>
        /// Draws the visible set bucket by bucket, in SortBuckets order. Each listed effect is
        /// begun with the camera values, then each material is applied and every renderable of each
        /// subset is drawn. The pass picks the buckets. Visible draws everything except the two
        /// alpha buckets. Bloom skips Visible1, Planet and VisibleAlphaPrePass, but it does draw
        /// VisibleAlpha. Post draws only the two alpha buckets.
        /// </summary>
        void RenderPass(PassType pass)
        {
            currentPass = pass == PassType.Bloom ? 1 : 0;
            for (int i = 0; i < NumSortBuckets; i++)
            {
                if (pass == PassType.Bloom)
                {
                    switch ((SortBuckets)i)
                    {
                        case SortBuckets.Visible1:
                        case SortBuckets.Planet:
                        case SortBuckets.VisibleAlphaPrePass:
                            continue;
                    }
                }
                else if (pass == PassType.Visible)
                {
                    if (i == (int)SortBuckets.VisibleAlpha ||
                        i == (int)SortBuckets.VisibleAlphaPrePass)
                    {
                        continue;
                    }
                }
                else if (pass == PassType.Post)
                {
                    if (i != (int)SortBuckets.VisibleAlpha &&
                        i != (int)SortBuckets.VisibleAlphaPrePass)
                    {
                        continue;
                    }
                }

                // ViewProj must already be set. DrawScene computes it before it calls any pass.
                for (Effect effect = visibleEffectLists[i]; effect != null; effect = effect.Next)
                {
                    
                    CurrentEffect = effect;
                    effect.Begin(currentPass);
                    effect.SetValue("ViewProjection", ViewProj);
                    effect.SetValue("CameraPosition", Camera.Position);
                    effect.SetValue("CameraDirection", Camera.Dir);
                    effect.SetValue("CameraUp", Camera.CalculatedUp());
                    effect.SetValue("HalfTexel", new Vector2(.5f / LetterboxedWidth, .5f / LetterboxedHeight));

                    for (Material material = effect.MaterialList; material != null; material = material.Next)
                    {
                        material.Apply();

                        for (ModelSubset modelSubset = material.SubsetList; modelSubset != null; modelSubset = modelSubset.Next)
                        {
                            Model model = modelSubset.Model;
                            Mesh mesh = model.Mesh;
                            // Meshes from the Create methods have no Vertices until their
                            // CreateMeshAction runs, so they draw nothing until then.
                            if (mesh.Vertices != null)
                            {
                                for (Renderable renderable = model.RenderableList; renderable != null;
                                    renderable = renderable.Next)
                                {
                                    mesh.Subsets[modelSubset.Index].Render(renderable);
                                }

                                // FinishSubset runs once per subset, after all of its renderables
                                // are drawn.
                                mesh.Subsets[modelSubset.Index].FinishSubset();
                            }
                        }
                    }
                    effect.End();
                }

                // The background texture and the background particle layer are drawn right after
                // the Planet bucket, so the buckets after it draw over them.
                if (pass == PassType.Visible && i == (int)SortBuckets.Planet)
                {
                    // The background is rotated when the letterbox is taller than it is wide,
                    // which is portrait.
                    DrawBackground(backgroundTexture, LetterboxedHeight > LetterboxedWidth);

                    if (backgroundParticleSystem != null && backgroundParticleSystem.HasParticles)
                    {
                        // Background particles come from their own target. They use pass 1, depth
                        // BackgroundDepth and the full 0–1 texture range.
                        DrawBackgroundQuad(backgroundParticleVisibleTarget, backgroundParticleSystem.BackgroundDepth, 1, new Vector2(0, 0), new Vector2(1, 1), false);
                    }
                }
            }
            return;
        }

        void DrawBackground(Texture backgroundTexture, bool rotate)
        {
            if (backgroundTexture == null)
                return;
            
            DrawBackgroundQuad(backgroundTexture.InternalTexture, MinBackgroundTex, MaxBackgroundTex, rotate);
        }

        /// <summary>
        /// Draws backgroundVB as one full-screen quad with backgroundEffect. zLevel picks the depth
        /// layer, texRange crops the texture as (minU, minV, maxU, maxV), and rotate is passed to
        /// the shader as 1 or 0.
        /// </summary>
        void DrawBackgroundQuad(RenmeFen.Graphics.Texture texture, float zLevel, int basePass, Vector2 minTex, Vector2 maxTex, bool rotate)
        {
            device.SetVertexBuffer(backgroundVB);
            backgroundEffect.Begin(basePass);
            backgroundEffect.SetValue("samp", texture);
            backgroundEffect.SetValue("zLayer", zLevel);
            backgroundEffect.SetValue("texRange", new Vector4(minTex.X, minTex.Y, maxTex.X, maxTex.Y));
            backgroundEffect.SetValue("rotate", rotate ? 1f : 0f);
            backgroundEffect.SetValue("HalfTexel", new Vector2(.5f / LetterboxedWidth, .5f / LetterboxedHeight));
            backgroundEffect.CommitChanges();
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            backgroundEffect.End();
        }

        /// <summary>
        /// Public overload that always uses depth 1 and effect pass 0.
        /// </summary>
        public void DrawBackgroundQuad(RenmeFen.Graphics.Texture texture, Vector2 minTex, Vector2 maxTex, bool rotate)
        {
            const int BASE_PASS = 0;
            DrawBackgroundQuad(texture, 1, BASE_PASS, minTex, maxTex, rotate);
        }

        public void SetViewport(Viewport viewport)
        {
            device.SetViewport(viewport.X, viewport.Y,
                       viewport.Width, viewport.Height,
                       viewport.MinDepth, viewport.MaxDepth);
        }

        /// <summary>
        /// Draws and presents one frame. It clears the target, then clears the full screen again
        /// with the viewport widened so the letterbox bars are cleared too. It runs one queued
        /// action, resets device state and lets LayerManager draw the layers. Any 3D scene reaches
        /// the screen through DrawScene, called from those layers.
        /// </summary>
        public void Render()
        {
            device.Clear(new Color(0f, 0f, .3f), 1, ClearFlags.Color | ClearFlags.ZBuffer);

            // Clear the whole screen to just black.
            SetViewport(FullViewport);
            device.Clear(Color.Transparent, 1, ClearFlags.Color);

            // Set the viewport back to the letterboxed size
            SetViewport(LetterboxViewport);

            // Unbinding buffers and the first 8 texture stages stops state left over from the
            // previous frame from leaking into the layers.
            device.SetVertexBuffer(null);
            device.SetIndices(null);

            // Exactly one queued action runs per frame. For example, 30 queued mesh creations take
            // 30 frames to finish.
            HandleActions();

            for (int i = 0; i < 8; i++)
            {
                device.SetTexture(i, null);
            }

            device.SetAlphaMode(AlphaMode.Opaque);
            device.SetZEnable(true);
            device.SetZWrite(true);
            device.SetColorWrite(true);

            LayerManager.Draw(this, false);

            device.SetVertexBuffer(null);
            device.SetIndices(null);

            device.Present();
        }

        public void Clear(Color color)
        {
            device.Clear(color, 1, ClearFlags.Color);
        }

        /// <summary>
        /// Renders the 3D scene into several targets, then combines them. Background particles go
        /// to their own target. Opaque geometry and lightning go to standardBuffer. Shockwaves,
        /// beams and GPU particles go to particleVisibleTarget. The bloom versions of geometry and
        /// effects go to particleBloomTarget. PostProcess then writes the result into
        /// mainRenderTarget, and the alpha buckets and CPU particles are drawn on top without
        /// post-processing.
        /// </summary>
        public void DrawScene()
        {
            // A draw to the back buffer means the scene has moved on, so any saved pause render is
            // marked as stale.
            if (mainRenderTarget == null)
            {
                HavePauseTexture = false;
            }

            // The projection uses the letterbox size, so the aspect ratio matches the viewport and
            // not the whole window.
            proj = Camera.CreateProj(LetterboxedWidth, LetterboxedHeight);
            view = Camera.CreateView();
            ViewProj = view * proj;

            if (backgroundParticleSystem != null && backgroundParticleSystem.HasParticles)
            {
                device.SetRenderTarget(backgroundParticleVisibleTarget);
                device.Clear(Color.Transparent, 1, ClearFlags.Color);
                backgroundParticleSystem.Draw(true);
            }

            // Depth is cleared only here and for the bloom target. The particle target is cleared
            // on color only.
            device.SetRenderTarget(standardBuffer);
            device.Clear(Color.Transparent, 1, ClearFlags.Color | ClearFlags.ZBuffer);

            RenderPass(PassType.Visible);
            lightningSystem.Draw(true);

            device.SetRenderTarget(particleVisibleTarget);
            device.Clear(Color.Transparent, 1, ClearFlags.Color);

            shockwaveSystem.Draw(true);
            beamSystem.Draw(true);
            gpuParticles.Draw(true);

            device.SetRenderTarget(particleBloomTarget);
            device.Clear(Color.Transparent, 1, ClearFlags.Color | ClearFlags.ZBuffer);
            RenderPass(PassType.Bloom);
            shockwaveSystem.Draw(false);
            beamSystem.Draw(false);
            lightningSystem.Draw(false);
            gpuParticles.Draw(false);

            // A null mainRenderTarget selects the back buffer. During a pause save it is
            // pauseBuffer.
            device.SetRenderTarget(mainRenderTarget);
            device.SetVertexBuffer(backgroundVB);
            // The post-process mode is 2 minus the numeric PostprocessQuality value, so higher
            // quality values select lower mode numbers.
            postProcess.Draw(2 - (int)ProcyonContext.GraphicsSettings.PostprocessQuality, null, mainRenderTarget);

            // The alpha buckets draw after compositing, into whichever target is now set, so bloom
            // and post-processing do not touch them.
            RenderPass(PassType.Post);

            particleSystem.Draw();
            device.SetVertexBuffer(backgroundVB);
        }

        #endregion // Rendering

        #region Device Settings

        public string[] GetAdapters()
        {
            return device.GetAdapterNames();
        }

        /// <summary>
        /// Clears the caller's list and fills it with the multisample amounts the adapter reports,
        /// in the order the device returns them.
        /// </summary>
        public void GetAllowedMultisample(int adapter, List<int> allowedMultisample)
        {
            allowedMultisample.Clear();
            int[] amounts = device.GetMultisampleAmounts(adapter);
            foreach (int i in amounts)
            {
                allowedMultisample.Add(i);
            }
        }

        /// <summary>
        /// Fills outModes with the adapter's resolutions and picks the mode nearest a current size.
        /// In fullscreen the current size is the last listed resolution, or the back buffer size if
        /// already fullscreen. In a window it is the back buffer size, and that size is inserted as
        /// an extra mode if no listed resolution matches it. The index points into outModes after
        /// any insertion.
        /// </summary>
        public void GetDisplayModes(bool wantsFullscreen, int adapter,
            List<DisplayMode> outModes, out int curW, out int curH, out int curDisplayModeIndex)
        {
            outModes.Clear();

            MonitorResolution[] resolutions = device.GetResolutions(adapter);
            bool alreadyFullscreen = ProcyonContext.GraphicsSettings.Fullscreen;
            bool shouldNotAdvance = false;
            if (wantsFullscreen)
            {
                curW = resolutions[resolutions.Length - 1].Width;
                curH = resolutions[resolutions.Length - 1].Height;
                if (alreadyFullscreen)
                {
                    curW = device.BackBufferWidth;
                    curH = device.BackBufferHeight;
                }
            }
            else
            {
                // While this is true, the windowed size has not yet been matched or inserted.
                shouldNotAdvance = true;
                curW = device.BackBufferWidth;
                curH = device.BackBufferHeight;
            }

            int closestValue = int.MaxValue;
            curDisplayModeIndex = 0;

            foreach (MonitorResolution res in resolutions)
            {
                if(shouldNotAdvance)
                {
                    if (res.Width == curW && res.Height == curH)
                    {
                        shouldNotAdvance = false;
                    }

                    // The windowed size is inserted before the first resolution that is wider, or
                    // equally wide and taller. For example, with resolutions 1280×720 and
                    // 1920×1080 and a 1600×900 window, 1600×900 goes in at index 1 with distance
                    // 0. The result is [1280×720, 1600×900, 1920×1080] with index 1. A window
                    // larger than every resolution is never inserted, and the nearest mode is
                    // chosen instead.
                    if (res.Width > curW || (res.Width == curW && res.Height > curH))
                    {
                        closestValue = 0;
                        curDisplayModeIndex = outModes.Count;
                        outModes.Add(new DisplayMode(curW, curH));
                        shouldNotAdvance = false;
                    }
                }

                // Squared distance in pixels. For example, 1280×720 against 1600×900 gives 320² +
                // 180² = 134800. Only a strictly smaller distance replaces the choice, so on a tie
                // the earlier mode wins.
                int dW = res.Width - curW;
                int dH = res.Height - curH;
                int dist = dW * dW + dH * dH;
                if (dist < closestValue)
                {
                    closestValue = dist;
                    curDisplayModeIndex = outModes.Count;
                }
                outModes.Add(new DisplayMode(res.Width, res.Height));
            }
        }

        #endregion // Device Settings

        #region Objects

        public ILayerQuad CreateLayerQuad(string effect)
        {
            return new LayerQuad(effect);
        }

        public IMenuItemDisplay CreateMenuItemDisplay()
        {
            return new MenuItemBackDisplay();
        }

        /// <summary>
        /// Builds a unit quad from -1 to 1 with the named material. The returned Renderable exists
        /// at once, but its GPU buffers appear only when the action runs.
        /// </summary>
        public IRenderable CreateQuad(string material)
        {
            Vertex[] verts = new Vertex[4];
            verts[0] = new Vertex(new Vector3(-1, -1, 0));
            verts[1] = new Vertex(new Vector3(1, -1, 0));
            verts[2] = new Vertex(new Vector3(1, 1, 0));
            verts[3] = new Vertex(new Vector3(-1, 1, 0));

            // Two triangles, (0,1,2) and (0,2,3), sharing the diagonal from corner 0 to corner 2.
            ushort[] tris = new ushort[6] { 0, 1, 2, 0, 2, 3 };

            // The material is loaded here, on the caller's thread. Only the vertex and index
            // buffers wait for the device thread.
            CreateMeshAction createAction = new CreateMeshAction(material, verts, tris);
            Renderable ret = createAction.Target;

            AddAction(createAction);

            return ret;
        }

        /// <summary>
        /// Takes normalized vertices. Normalized means they fit between [-1, 1] in all dimensions. 
        /// Normalized vertices are easier to deal with because they fit onto the NDC space in the
        /// canonical view volume. They also make the shader easier to write.
        /// </summary>
        /// <param name="vertices"></param>
        /// <param name="indices"></param>
        /// <returns></returns>
        public IRenderable CreateWireframeShip(Vector3[] vertices, ushort[] indices)
        {
            // All the per-ship color and size stuff is going to be handled by shader constants.
            Vertex[] verts = new Vertex[vertices.Length];
            for (int i = 0; i < vertices.Length; i++ )
            {
                verts[i] = new Vertex(vertices[i]);
            }
            // Indices are used as given, so each one must be below vertices.Length, and their
            // count should be a multiple of 3. PrimitiveCount is the count divided by 3, rounded
            // down.
            CreateMeshAction createAction = new CreateMeshAction("Materials/WireframeShip", verts, indices);            
            Renderable ret = createAction.Target;

            AddAction(createAction);

            return ret;
        }

        /// <summary>
        /// Builds a strip from x = 0 to 1 and y = 0 to 1, split into 64 columns, with the
        /// ShieldMeter material. It returns a ShieldMeterRenderable whose buffers are filled later
        /// by the render action.
        /// </summary>
        public IShieldMeterRenderable CreateShieldMeter()
        {
            const int HEIGHT_DIVISIONS = 64;
            // Two vertices, bottom and top, at each of the 65 column edges: 130 vertices.
            Vertex[] verts = new Vertex[(HEIGHT_DIVISIONS+1)*2];

            for (int i = 0; i <= HEIGHT_DIVISIONS; i++)
            {
                verts[i * 2    ].Position = new Vector3((float)i / HEIGHT_DIVISIONS, 0, 0);
                verts[i * 2 + 1].Position = new Vector3((float)i / HEIGHT_DIVISIONS, 1, 0);
            }

            // Two triangles per column: 64 × 6 = 384 indices, or 128 triangles.
            ushort[] tris = new ushort[HEIGHT_DIVISIONS * 6];
            int current = 0;
            // Column i uses bottom 2i, top 2i+1, and the next pair 2i+2 and 2i+3. For example,
            // column 0 uses (0,2,3) and (0,3,1).
            for (int i = 0; i < HEIGHT_DIVISIONS; i++)
            {
                tris[current++] = (ushort)((i * 2));
                tris[current++] = (ushort)((i * 2) + 2);
                tris[current++] = (ushort)((i * 2) + 3);

                tris[current++] = (ushort)((i * 2));
                tris[current++] = (ushort)((i * 2) + 3);
                tris[current++] = (ushort)((i * 2) + 1);
            }

            CreateMeshAction createAction = new CreateMeshAction(new ShieldMeterRenderable(), "Materials/ShieldMeter", verts, tris);
            ShieldMeterRenderable ret = (ShieldMeterRenderable)createAction.Target;

            AddAction(createAction);

            return ret;
        }

        /// <summary>
        /// Builds a cap quad and a strip of numDivisions columns for the BeamAttack material.
        /// Vertex count is (numDivisions + 1) × 2 + 4, so 10 divisions give 26 vertices and 66
        /// indices.
        /// </summary>
        public IBeamRenderable CreateBeamAttack(int numDivisions)
        {
            Vertex[] verts = new Vertex[(numDivisions + 1) * 2 + 4];

            // Each normal is set to zero. The Tangent field then carries texture coordinates.
            for (int i = 0; i < verts.Length; ++i)
            {
                verts[i].Normal = new Vector3();
            }            
            // Vertices 0–3 are the cap, from x = -1 to 0 at z = 0. Its tangent x runs from 0 to
            // 0.5 and its tangent y from 0 to 1.
            verts[0].Position = new Vector3(-1, -1, 0);
            verts[1].Position = new Vector3(0, -1, 0);
            verts[2].Position = new Vector3(0, 1, 0);
            verts[3].Position = new Vector3(-1, 1, 0);
            verts[0].Tangent = new Vector3(0, 0, 0);
            verts[1].Tangent = new Vector3(0.5f, 0, 0);
            verts[2].Tangent = new Vector3(0.5f, 1, 0);
            verts[3].Tangent = new Vector3(0, 1, 0);

            // Strip vertices start at index 4 and sit at z = 1, which may let the shader tell them
            // apart from the cap. x runs from 0 to 1 and y from -1 to 1.
            for (int i = 0; i <= numDivisions; i++)
            {
                verts[i * 2 + 4].Position = new Vector3((float)i / numDivisions, -1, 1);
                verts[i * 2 + 1 + 4].Position = new Vector3((float)i / numDivisions, 1, 1);
                for (int j = 0; j < 2; j++)
                {
                    // Maps position into 0–1 as (x × 0.5 + 0.5, y × 0.5 + 0.5). For example, (0.5,
                    // -1) gives (0.75, 0).
                    verts[i * 2 + j + 4].Tangent = new Vector3(verts[i * 2 + j + 4].Position.X * 0.5f + 0.5f, verts[i * 2 + j + 4].Position.Y * 0.5f + 0.5f, 0);
                }
            }

            // Two cap triangles plus two per column.
            ushort[] tris = new ushort[(2 + 2*numDivisions) * 3];
            int current = 0;
            tris[current++] = 0;
            tris[current++] = 1;
            tris[current++] = 2;
            tris[current++] = 0;
            tris[current++] = 2;
            tris[current++] = 3;
            // The same column pattern as the shield meter, shifted past the four cap vertices.
            for (int i = 0; i < numDivisions; i++)
            {
                tris[current++] = (ushort)(4+(i * 2));
                tris[current++] = (ushort)(4+(i * 2) + 2);
                tris[current++] = (ushort)(4+(i * 2) + 3);

                tris[current++] = (ushort)(4+(i * 2));
                tris[current++] = (ushort)(4+(i * 2) + 3);
                tris[current++] = (ushort)(4+(i * 2) + 1);
            }

            CreateMeshAction createAction = new CreateMeshAction(new BeamRenderable(), "Materials/BeamAttack", verts, tris);
            BeamRenderable ret = (BeamRenderable)createAction.Target;

            AddAction(createAction);

            return ret;
        }

        /// <summary>
        /// Used for the warp tunnel and such, does not have the extra logic for beams and such
        /// 
        /// This differs from all the other shapes in that the 1x1 square extends outwards from the 
        /// positive axis.
        /// </summary>
        /// <param name="numDivisions"></param>
        /// <returns></returns>
        public Renderable CreateGenericStrip(int numDivisions, String materialName)
        {
            // The strip runs from x = 0 to 1 and y = 0 to 1, with a vertex pair at each of
            // numDivisions + 1 edges. For example, 8 divisions give 18 vertices and 48 indices.
            Vertex[] verts = new Vertex[(numDivisions + 1) * 2];

            for (int i = 0; i <= numDivisions; i++)
            {
                verts[i * 2    ].Position = new Vector3((float)i / numDivisions, 0, 0);
                verts[i * 2 + 1].Position = new Vector3((float)i / numDivisions, 1, 0);
            }

            ushort[] tris = new ushort[6*numDivisions];
            int current = 0;
            for (int i = 0; i < numDivisions; i++)
            {
                tris[current++] = (ushort)(i * 2);
                tris[current++] = (ushort)(i * 2 + 2);
                tris[current++] = (ushort)(i * 2 + 3);

                tris[current++] = (ushort)(i * 2);
                tris[current++] = (ushort)(i * 2 + 3);
                tris[current++] = (ushort)(i * 2 + 1);
            }

            CreateMeshAction createAction = new CreateMeshAction(materialName, verts, tris);

            Renderable ret = createAction.Target;
            AddAction(createAction);

            return ret;
        }

        /// <summary>
        /// Builds one mesh holding asteroidCount billboards with the AsteroidBelt material. Each
        /// asteroid gets 4 vertices that share one packed center. The w component holds the corner
        /// number 0–3, which the shader can use to spread the corners. There are 3 triangles per
        /// asteroid, fanned around corner 0. Indices are ushort, so the vertex count 4 ×
        /// asteroidCount must stay below 65536, which allows at most 16384 asteroids.
        /// </summary>
        public Renderable CreateAsteroidBelt(int asteroidCount, float unitScale)
        {
            // The generator is seeded with a constant rather than by time.
            SmallRandom random = new SmallRandom(19294);
            Vector3 lowColor = new Vector3(198f / 255, 139f / 255, 87f / 255);
            Vector3 highColor = new Vector3(210f / 255, 100f / 255, 27f / 255);
            const float MaxColorDistortion = 0.7f;
            Vertex[] verts = new Vertex[asteroidCount * 4];
            int current = 0;
            for (int i = 0; i < asteroidCount; i++)
            {
                // A random point in the unit disk becomes x and y, with z = 0.
                Vector3 pos = new Vector3(random.NextPointInCircle(new Vector2(), 1), 0);
                // Raising |x| to the power 1.5 while keeping its sign pulls points toward the
                // center line. For example, 0.5 becomes about 0.354.
                pos.X = (float)Math.Pow(Math.Abs(pos.X), 1.5) * Math.Sign(pos.X);
                pos *= unitScale;
                // Scale depends on the index band. Indices 0–100 are scaled by 1.15, 101–200 by
                // 0.95, and all later ones by 0.8.
                if (i > 200)
                    pos *= 0.8f;
                else if (i > 100)
                    pos *= 0.95f;
                else
                    pos *= 1.15f;
                // Shifts the cluster out to 2.85 units and halves y. For example, the disk point
                // (0.5, 0.4) with unitScale 1 ends at about (3.26, 0.23, 0).
                pos.X += 2.85f * unitScale;
                pos.Y = pos.Y / 2f;

                // Rotating about Y by up to about 2π radians sweeps each point around the axis,
                // giving a ring in the XZ plane.
                Vector3 finalPos = Vector3.Transform(pos, Matrix.CreateRotationY(random.NextFloat(0, 6.28319f)));
                float textureCampionOffset = random.NextFloat(.8f, 1f);
                float textureOffset = random.NextFloat(0, 1f);
                float textureScaley = random.NextFloat(.25f, 1f) / 1;
                textureScaley *= random.NextBool() ? 1 : -1;
                // A color is picked between the two base colors, then scaled by a random factor
                // between 1 and MaxColorDistortion and by 0.4. The color is stored in the Normal
                // field.
                Vector3 firstVertColor = Vector3.Lerp(lowColor, highColor, random.NextFloat()) * random.NextFloat(1, MaxColorDistortion) * 0.4f;
                for (int j = 0; j < 4; j++)
                {
                    // Center and corner number are packed as four half floats into one value.
                    verts[current].PackedPosition = new HalfVector4(new Vector4(finalPos, j)).PackedValue;
                    verts[current].Normal = firstVertColor;
                    verts[current].Tangent4 = new Vector4(textureOffset, textureScaley, 0, textureCampionOffset);
                    current++;
                }
            }

            // 9 indices per asteroid: the fans (i, i+1, i+2), (i, i+2, i+3) and (i, i+3, i+1).
            ushort[] inds = new ushort[9 * asteroidCount];
            current = 0;
            for (int i = 0; i < (4 * asteroidCount); i += 4)
            {
                inds[current++] = (ushort)(i);
                inds[current++] = (ushort)(i + 1);
                inds[current++] = (ushort)(i + 2);

                inds[current++] = (ushort)(i);
                inds[current++] = (ushort)(i + 2);
                inds[current++] = (ushort)(i + 3);

                inds[current++] = (ushort)(i);
                inds[current++] = (ushort)(i + 3);
                inds[current++] = (ushort)(i + 1);
            }

            CreateMeshAction createAction = new CreateMeshAction("Materials/AsteroidBelt", verts, inds);

            Renderable ret = createAction.Target;
            AddAction(createAction);

            return ret;
        }

        public ISolarSystem CreateEvilSolarSystem()
        {
             return new EvilSolarSystem();
        }

        public ISolarSystem CreateSolarSystem()
        {
            return new SolarSystem();
        }


        /// <summary>
        /// Carries a Renderable with a one-subset Model and Mesh that are complete except for their
        /// GPU buffers. The material is loaded in the constructor on the caller's thread. The
        /// vertex and index arrays are kept until DoRenderAction turns them into buffers on the
        /// device thread.
        /// </summary>
        private class CreateMeshAction : IRenderAction
        {
            public Renderable Target { get; private set; }
            Vertex[] verts;
            ushort[] inds;

            /// <summary>
            /// Shorthand that creates a plain Renderable as the target.
            /// </summary>
            public CreateMeshAction(String material, Vertex[] verts, ushort[] inds) : this(new Renderable(), material, verts, inds)
            {
            }

            /// <summary>
            /// The counts are taken from the arrays now, so the arrays must not change size before
            /// the action runs.
            /// </summary>
            public CreateMeshAction(Renderable target, String material, Vertex[] verts, ushort[] inds)
            {
                Target = target;
                this.verts = verts;
                this.inds = inds;

                Target.Model = new Model();
                Target.Model.Subsets = new ModelSubset[1];
                Target.Model.Subsets[0] = new ModelSubset();
                Target.Model.Subsets[0].Model = Target.Model;
                Target.Model.Subsets[0].Material = ProcyonGame.Loader.Load<Material>(material);
                Target.Model.Subsets[0].Index = 0;
                Target.Model.Mesh = new Mesh();
                Target.Model.Mesh.Subsets = new MeshSubset[1];
                Target.Model.Mesh.Subsets[0] = new MeshSubset();
                Target.Model.Mesh.Subsets[0].Mesh = Target.Model.Mesh;
                Target.Model.Mesh.Subsets[0].NumVertices = verts.Length;
                // Integer division, so extra indices past a multiple of 3 are ignored.
                Target.Model.Mesh.Subsets[0].PrimitiveCount = inds.Length / 3;
                Target.Model.Mesh.NumIndices = inds.Length;
                Target.Model.Mesh.NumVertices = verts.Length;
            }

            /// <summary>
            /// Uses the device of ProcyonGame.Renderer, not a renderer passed in. Once Vertices is
            /// non-null, RenderPass starts drawing this mesh.
            /// </summary>
            public void DoRenderAction()
            {
                Target.Model.Mesh.Vertices = new VertexBuffer(
                    ProcyonGame.Renderer.device, typeof(Vertex), false, Vertex.Stride * verts.Length);
                Target.Model.Mesh.Vertices.SuppressWarning();
                Target.Model.Mesh.Vertices.SetData(verts);
                Target.Model.Mesh.Indices = new IndexBuffer(ProcyonGame.Renderer.device, false, inds.Length, false);
                Target.Model.Mesh.Indices.SuppressWarning();
                Target.Model.Mesh.Indices.SetData(inds);
            }
        }
        #endregion // Objects

        #region Z Renderer

        public IZoomFrameRenderable CreateZoomFrameRenderable()
        {
            return new ZoomFrameRenderable();
        }

        #endregion // Z Renderer

        #endregion // Methods
        #region ViewProj

        /// <summary>
        /// View times projection, recomputed at the start of each DrawScene and passed to every
        /// effect in RenderPass.
        /// </summary>
        public Matrix ViewProj { get; private set; }

        #endregion // ViewProj
        #region QueueSize

        /// <summary>
        /// Number of actions still waiting. SetLoader loops on it to drain the queue.
        /// </summary>
        public int QueueSize
        {
            get { return actionQueue.Count; }
        }

        #endregion // QueueSize

        #region Structs

        /// <summary>
        /// Position and texture coordinate for the background quad: 5 floats, 20 bytes.
        /// </summary>
        struct VertexPositionTexture
        {
            public Vector3 Position;
            public Vector2 Tex;

            public VertexPositionTexture(Vector3 pos, Vector2 tex)
            {
                Position = pos;
                Tex = tex;
            }

            /// <summary>
            /// The texture coordinate sits at byte 12, right after the three position floats.
            /// </summary>
            public static VertexElement[] Elements
            {
                get
                {
                    return new VertexElement[]
                    {
                        new VertexElement(0, DeclType.Float3, DeclMethod.Default, DeclUsage.Position, 0),
                        new VertexElement(3*sizeof(float), DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
                    };
                }
            }


            public static int Stride
            {
                get
                {
                    return sizeof(float) * 5;
                }
            }
        }

        /// <summary>
        /// Six float4 values per instance, 96 bytes, bound as texture coordinates 2 through 7.
        /// Three values hold transform rows and three hold extra vectors, laid out in order so that
        /// Stride and the element offsets match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 0)]
        struct InstanceVertex
        {
            Vector4 Trans0;
            Vector4 Trans1;
            Vector4 Trans2;
            Vector4 Vec0;
            Vector4 Vec1;
            Vector4 Vec2;

            public static VertexElement[] Elements
            {
                get
                {
                    return new VertexElement[]
                    {
                        new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 2),
                        new VertexElement(1 * 16, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 3),
                        new VertexElement(2 * 16, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 4),
                        new VertexElement(3 * 16, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 5),
                        new VertexElement(4 * 16, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 6),
                        new VertexElement(5 * 16, DeclType.Float4, DeclMethod.Default, DeclUsage.TextureCoordinate, 7),
                    };
                }
            }

            /// <summary>
            /// 24 floats × 4 = 96 bytes, matching the six 16-byte elements.
            /// </summary>
            public static int Stride
            {
                get
                {
                    return sizeof(float) * 24;
                }
            }

        }

        #endregion // Structs
    }
}
