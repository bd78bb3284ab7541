/*
 * Builds the game's services around a window and drives them once per frame. The constructor loads
 * saved settings, sizes the window and creates the graphics device, falling back to default
 * settings if needed. It then places the renderer, loader, audio, controls and rumble into the
 * shared context, and the static properties read these back as their concrete types. Update
 * adjusts the frame time and advances the game and audio. Render re-applies settings when the
 * device asks for it and then draws.
 */
using Procyon.Audio;
using Procyon.Assets;
using Procyon.Graphics;
using Procyon.Input;
using RenmeFen;
using RenmeFen.Graphics;
using RenmeFen.Input;
using System;
using System.Threading;
using DallaLio;
using DallaLio.Link;
using DallaLio.Game;

namespace Procyon
{
    class ProcyonGame : ProcyonContext, IDisposable
    {
        /// <summary>
        /// Number of over-long frames in a row that are tolerated under VSync before Update stops
        /// snapping dt to the refresh interval.
        /// </summary>
        const int MaxConsecutiveSlowFrames = 2;

        /// <summary>
        /// Set to the thread that constructs the game.
        /// </summary>
        public static Thread MainThread { get; private set; }

        private Run runner;
        private Window window;
        bool updatingSettings = false;
        private KeyMouse keyMouse;
        public static bool ShouldHaveShockwaves = true;

        int consecutiveSlowFrames;

        public ProcyonGame(Window window)
            : base()
        {
            AreAnyIntelGpu = GraphicsDevice.AreAnyIntelGpu;
            DoAllSupportHdr = GraphicsDevice.DoAllSupportHdr;
            MonitorResolution[] monitorResolutions = GraphicsDevice.GetDefaultAdapterResolutions();

            this.window = window;

            MainThread = Thread.CurrentThread;

            GameSettings.Read();

            GraphicsSettings = new GraphicsSettings(monitorResolutions);

            // These deltas are the border and title sizes, added so the client area, not the outer
            // window, matches the saved size. An outer 1296×759 around a 1280×720 client gives 16
            // and 39, so a saved 1600×900 becomes 1616×939.
            int deltaW = window.Width - window.ClientWidth;
            int deltaH = window.Height - window.ClientHeight;
            window.SetSize(GraphicsSettings.WindowWidth + deltaW, GraphicsSettings.WindowHeight + deltaH);

            GraphicsDevice device;

            try
            {
                device = new GraphicsDevice(window, GraphicsSettings.Fullscreen, GraphicsSettings.Adapter, GraphicsSettings.FullscreenWidth,
                    GraphicsSettings.FullscreenHeight, 0, GraphicsSettings.VSync);
            }
            catch (Exception ex)
            {
                // Only these two exception types are treated as bad settings. In that case the
                // device is retried with defaults, and the defaults are saved so the next start
                // does not fail the same way. Any other error, or a failure of the retry,
                // propagates to the caller.
                if (ex is InvalidOperationException || ex is GraphicsCapsException)
                {
                    GraphicsSettings.SetDefaults();
                    device = new GraphicsDevice(window, GraphicsSettings.Fullscreen, GraphicsSettings.Adapter, GraphicsSettings.FullscreenWidth,
                        GraphicsSettings.FullscreenHeight, 0, GraphicsSettings.VSync);

                    GraphicsSettings.Save(); // persist settings immediately
                }
                else
                {
                    throw;
                }
            }

            this.keyMouse = new KeyMouse(window);

            ProcyonContext.Renderer = new Renderer(device);
            ProcyonContext.Loader = new Loader(Renderer);
            ProcyonContext.SoundEffects = new SoundEffects();
            ProcyonContext.Music = new Music();
            ProcyonContext.ControlManager = new ControlManager(this.keyMouse);
            Rumble = new Rumble();

            // Done only after the loader exists, because the loader is itself built from the
            // renderer.
            Renderer.SetLoader(Loader);

            runner = new Run(Renderer, Loader);
        }


        /// <summary>
        /// Resizes in fullscreen are ignored. Windowed sizes are stored before the device is
        /// updated, so the new size is the one the settings update reads.
        /// </summary>
        public void OnWindowResize(int newW, int newH)
        {
            if (GraphicsSettings.Fullscreen)
            {
                return;
            }

            GraphicsSettings.WindowWidth = newW;
            GraphicsSettings.WindowHeight = newH;
            GraphicsSettings.Save();

            UpdateGraphicsSettingsInternal(true);
            RaiseGraphicsDeviceChanged();
        }

        protected override void UpdateGraphicsSettingsInternal()
        {
            UpdateGraphicsSettingsInternal(false);
        }

        private void UpdateGraphicsSettingsInternal(bool force)
        {
            // Guards against re-entry while the device is being changed.
            if (updatingSettings)
            {
                return;
            }

            updatingSettings = true;

            int w = GraphicsSettings.Fullscreen ? GraphicsSettings.FullscreenWidth : GraphicsSettings.WindowWidth;
            int h = GraphicsSettings.Fullscreen ? GraphicsSettings.FullscreenHeight : GraphicsSettings.WindowHeight;

            // Automatic picks portrait when the active resolution is taller than it is wide, for
            // example 720×1280.
            Portrait = GraphicsSettings.Orientation == Orientation.PortraitAlways ||
                       (GraphicsSettings.Orientation == Orientation.Automatic && h > w);

            // Each effect turns on at or above its own particle quality level.
            ShouldHaveExplosionSparks = GraphicsSettings.ParticleQuality >= ParticleQuality.VRAMIntensive;
            ShouldHaveShockwaves = GraphicsSettings.ParticleQuality >= ParticleQuality.Intensive;

            bool success = Renderer.device.Set(GraphicsSettings.Fullscreen, GraphicsSettings.Adapter, GraphicsSettings.FullscreenWidth,
                GraphicsSettings.FullscreenHeight, 0, GraphicsSettings.VSync);

            // A rejected setting is replaced by defaults and tried once more. If that also fails,
            // the method throws.
            if (!success)
            {
                GraphicsSettings.SetDefaults();

                success = Renderer.device.Set(GraphicsSettings.Fullscreen, GraphicsSettings.Adapter, GraphicsSettings.FullscreenWidth,
                    GraphicsSettings.FullscreenHeight, 0, GraphicsSettings.VSync);

                if (!success)
                {
                    throw new Exception("Could not create device (even with default settings)");
                }
            }

            // Render targets are rebuilt after every device change; then the guard flag is cleared
            // and the applied settings are saved.
            Renderer.UpdateRenderTargets();

            updatingSettings = false;
            GraphicsSettings.Save();
        }

        protected override ITextInputHandler CreateTextInputHandlerInternal()
        {
            return new TextInputHandler(this.keyMouse);
        }

        /// <summary>
        /// Forwards characters from the window's key input to KeyPress subscribers until it is
        /// disposed; disposing it detaches it from the key input.
        /// </summary>
        class TextInputHandler : ITextInputHandler
        {
            private KeyMouse input;

            public TextInputHandler(KeyMouse input)
            {
                this.input = input;

                input.OnKeyPress += new KeyPressCallback(OnKeyPress);
            }

            public void OnKeyPress(char c)
            {
                if (KeyPress != null)
                {
                    KeyPress(c);
                }
            }

            #region ITextInputHandler Members

            public event Action<char> KeyPress;

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                // A new delegate for the same method on the same instance compares equal, so this
                // removes the one added in the constructor.
                input.OnKeyPress -= new KeyPressCallback(OnKeyPress);
            }

            #endregion
        }

        /// <summary>
        /// These properties re-expose the context's service slots as the concrete types created in
        /// the constructor.
        /// </summary>
        public static Procyon.Graphics.Renderer Renderer
        {
            get
            {
                return (Procyon.Graphics.Renderer)ProcyonContext.Renderer;
            }
        }

        public static Procyon.Assets.Loader Loader
        {
            get
            {
                return (Procyon.Assets.Loader)ProcyonContext.Loader;
            }
        }

        public static Procyon.Audio.SoundEffects SoundEffects
        {
            get
            {
                return (Procyon.Audio.SoundEffects)ProcyonContext.SoundEffects;
            }
        }

        public static Procyon.Audio.Music Music
        {
            get
            {
                return (Procyon.Audio.Music)ProcyonContext.Music;
            }
        }

        public static Procyon.Input.ControlManager ControlManager
        {
            get
            {
                return (Procyon.Input.ControlManager)ProcyonContext.ControlManager;
            }
        }

        public void Update(float dtOrig)
        {
            float dt = dtOrig;

            // Under VSync, a frame shorter than 1.5 refresh intervals is treated as exactly one
            // interval, so small timer variations do not reach the game. At 60 Hz the limit is
            // 0.025 s, so a measured 0.019 s becomes 1/60. A single slow frame is still snapped;
            // from the second slow frame in a row, the measured time is used.
            if (GraphicsSettings.VSync)
            {
                float vsyncDelta = 1.5f / Renderer.device.RefreshRate;

                if (dt > vsyncDelta)
                {
                    ++consecutiveSlowFrames;
                }
                else
                {
                    consecutiveSlowFrames = 0;
                }

                if (consecutiveSlowFrames < MaxConsecutiveSlowFrames)
                {
                    dt = 1.0f / Renderer.device.RefreshRate;
                }
            }
            else
            {
                consecutiveSlowFrames = 0;
            }

            HasFocus = window.HasFocus;
            // The game tick takes time in 60ths of a second, so a 1/60 s frame passes 1.0.
            runner.RunTick(dt * 60.0);

            // Exit is carried out by closing the window, which ends the message loop in Program.
            if (ShouldExit)
            {
                window.Close();
            }

            SoundEffects.Update();
            Music.Update();
        }

        public void Render()
        {
            // A device that needs a reset has its settings re-applied before drawing. If it still
            // cannot render, this frame is skipped.
            if (Renderer.device.NeedReset)
            {
                UpdateGraphicsSettings();
            }

            if (!Renderer.device.CanRender)
            {
                return;
            }

            Renderer.Render();
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the shared thread pool first, then the services and the runner, and the key
        /// input last.
        /// </summary>
        public void Dispose()
        {
            ThreadPool.Dispose();
            Renderer.Dispose();
            Loader.Dispose();
            Music.Dispose();
            SoundEffects.Dispose();
            ControlManager.Dispose();
            runner.Dispose();
            this.keyMouse.Dispose();
        }

        #endregion
    }
}
