using System;
using System.Collections.Generic;
using DallaLio;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI;
using DallaLio.UI.Briefings;
using DallaLio.UI.Menus;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using Xunit;

namespace Procyon.Tests.UI
{
    /// <summary>
    /// Issue 7: briefings, BossHud and the two binding boxes. The Link interfaces are met by the
    /// small test doubles at the end of this file (the real renderer needs a device and content);
    /// they record what the game hands them and draw nothing.
    /// </summary>
    [Collection("ProcyonContext")]
    public class UiTests
    {
        FakeRenderer renderer = new FakeRenderer();
        FakeLoader loader = new FakeLoader();
        FakeFont font = new FakeFont();
        FakeMusic music = new FakeMusic();
        FakeSoundEffects sounds = new FakeSoundEffects();
        FakeControlManager controls = new FakeControlManager();

        public UiTests()
        {
            ProcyonContext.Renderer = renderer;
            ProcyonContext.Loader = loader;
            ProcyonContext.Music = music;
            ProcyonContext.SoundEffects = sounds;
            ProcyonContext.ControlManager = controls;
            ProcyonContext.Portrait = false;
            while (LayerManager.Top() != null)
            {
                LayerManager.Pop();
            }
        }

        class TwoLineBriefing : BriefingBase
        {
            public bool Hidden;

            public TwoLineBriefing(IFont font) : base(null, null, font)
            {
                AddSound("F-T");
                AddSub(0, "Ready");
                AddSub(10, "Go");
            }

            public override void CompleteInternal()
            {
                Hidden = true;
            }
        }

        [Fact]
        public void BriefingShowsSubtitlesAtTheirTicksAndCompletes()
        {
            var briefing = new TwoLineBriefing(font);
            briefing.PreloadMusic();
            Assert.NotNull(music.Prepared);

            briefing.Tick(1);
            Assert.Equal("Ready", font.Last.DisplayText);
            Assert.Equal(new[] { "F-T" }, sounds.Started);
            for (int i = 0; i < 9; i++)
            {
                briefing.Tick(1);
            }
            Assert.Equal("Ready", font.Last.DisplayText);
            briefing.Tick(1);
            Assert.Equal("Go", font.Last.DisplayText);
            Assert.Equal(music.Prepared, music.Playing);
            Assert.False(briefing.Done);

            for (int i = 0; i < 300 && !briefing.Done; i++)
            {
                briefing.Tick(1);
            }
            Assert.True(briefing.Done);
            Assert.Equal("", font.Last.DisplayText);

            briefing.Complete();
            Assert.True(briefing.Hidden);
            Assert.Null(music.Playing);
            Assert.Equal(1, sounds.Stopped);
        }

        [Fact]
        public void BriefingSkipCompletesAtOnce()
        {
            var briefing = new TwoLineBriefing(font);
            briefing.PreloadMusic();
            briefing.Tick(1);
            briefing.Tick(1);

            briefing.Skip();
            Assert.True(briefing.Done);
            Assert.Equal("", font.Last.DisplayText);
            Assert.Null(music.Playing);
            Assert.Equal(1, sounds.Stopped);

            // A level without a briefing gets one that is over before it starts.
            Assert.True(new EmptyBriefing(renderer, loader, font).Done);
        }

        [Fact]
        public void BossHudFollowsTheBossHealth()
        {
            var hud = new BossHud(renderer, loader);
            hud.Health = 1;
            hud.IsVisible = true;
            hud.Tick(1);
            hud.Draw();
            Assert.Equal(1f, loader.Meter.Value1);
            Assert.True(loader.Meter.Alpha > 0);

            hud.Health = 0.25f;
            hud.Tick(1);
            hud.Draw();
            Assert.Equal(0.25f, loader.Meter.Value1);

            hud.IsVisible = false;
            for (int i = 0; i < 30; i++)
            {
                hud.Tick(1);
            }
            hud.Draw();
            Assert.Equal(0f, loader.Meter.Alpha);
        }

        void Frames(FakeController pad, int count)
        {
            for (int i = 0; i < count; i++)
            {
                pad.Locked = false;
                LayerManager.Tick(1);
            }
            pad.Down = pad.Select = false;
            pad.Pressed = null;
        }

        /// <summary>
        /// Opens the bind box on the selected row, waits a released frame, presses the given
        /// button or key, and lets the box and its backdrop close.
        /// </summary>
        void Rebind(FakeController pad, int pressed)
        {
            pad.Select = true;
            Frames(pad, 1);
            Frames(pad, 15);
            pad.Pressed = pressed;
            Frames(pad, 1);
            Frames(pad, 30);
        }

        [Fact]
        public void ButtonSelectBoxStoresTheChosenButtonInThePlayersSettings()
        {
            var pad = new FakeController(controls, true);
            PlayerManager.AssignPlayer(pad, "UiTests-" + Guid.NewGuid().ToString("N"));
            PlayerSettings settings = PlayerSettingsManager.GetSettings(pad);
            settings.XboxBulletButton = XboxButton.A;
            settings.XboxLightningButton = XboxButton.Y;

            LayerManager.Push(new GamepadSettingsMenu(renderer, loader, null, font, pad));
            Frames(pad, 15);
            pad.Down = true;
            Frames(pad, 1);

            // Y is taken from Lightning, which gets Bullet's old A.
            Rebind(pad, (int)XboxButton.Y);
            Assert.Equal(XboxButton.Y, settings.XboxBulletButton);
            Assert.Equal(XboxButton.A, settings.XboxLightningButton);

            // Back cancels and leaves the binding alone.
            Rebind(pad, (int)XboxButton.Back);
            Assert.Equal(XboxButton.Y, settings.XboxBulletButton);
        }

        [Fact]
        public void KeySelectBoxStoresTheChosenKeyInThePlayersSettings()
        {
            var keyboard = new FakeController(controls, false);
            PlayerManager.AssignPlayer(keyboard, "UiTests-" + Guid.NewGuid().ToString("N"));
            PlayerSettings settings = PlayerSettingsManager.GetSettings(keyboard);
            settings.MouseType = MouseType.Cursor;
            settings.BulletKeyMouse = KeyMouseButton.LeftMouse;
            settings.LightningKeyMouse = KeyMouseButton.Tab;

            LayerManager.Push(new KeySettingsMenu(renderer, loader, null, font, keyboard));
            Frames(keyboard, 15);

            // Bullet is the first row; Tab moves over from Lightning, which gets the left button.
            Rebind(keyboard, (int)KeyMouseButton.Tab);
            Assert.Equal(KeyMouseButton.Tab, settings.BulletKeyMouse);
            Assert.Equal(KeyMouseButton.LeftMouse, settings.LightningKeyMouse);
        }
    }

    #region Test doubles of the Link interfaces

    class FakeTexture : ITexture
    {
        public int Width { get { return 16; } }
        public int Height { get { return 16; } }
    }

    class FakeMeter : IMeter
    {
        public float Value1 = -1, Alpha = -1;
        public float Length { get { return 10; } }
        public string Name { get; set; }
        public void Draw(Vector2 pos, float layerWidth, float layerHeight, float scale, bool inverted, bool invertedY,
            float value1, float value2, float glowBrightness, float alpha)
        {
            Value1 = value1;
            Alpha = alpha;
        }
    }

    class FakeLoader : ILoader
    {
        public FakeMeter Meter = new FakeMeter();
        public void SetToCommon() { }
        public void SetToLevel() { }
        public void UnloadLevel() { }
        public void Enqueue<T>(string filename) where T : class { }
        public T Load<T>(string filename) where T : class { return Load<T>(filename, false); }
        public T Load<T>(string filename, bool forceCommon) where T : class
        {
            if (typeof(T) == typeof(IMeter)) return (T)(object)Meter;
            if (typeof(T) == typeof(ITexture)) return (T)(object)new FakeTexture();
            return null;
        }
    }

    class FakeText : IText
    {
        public int TextLength { get { return DisplayText.Length; } }
        public float Width { get { return DisplayText.Length; } }
        public float Height { get { return 1; } }
        public int BufferSize { get; set; }
        public string DisplayText { get; set; } = "";
        public void GetCharOffsets(int whichChar, out float x, out float y) { x = whichChar; y = 0; }
        public int DisplayNumberOffset { get; set; }
        public long DisplayNumber { set { DisplayText = value.ToString(); } }
        public int MaxDigits { get; set; }
        public int MinDigits { get; set; }
        public void Draw(Vector2 screenPos, Vector2 position, float layerAdjustedWidth, float layerAdjustedHeight,
            float sizeScale, float scaleModifier, Vector4 color, Vector2 shadowOffset, Vector4 shadowColor, float alpha,
            Matrix transform, bool outline, float outlineSize, Vector4 outlineColor, bool useLayerLayout) { }
    }

    class FakeFont : IFont
    {
        /// <summary>
        /// The text handed out last.
        /// </summary>
        public FakeText Last;
        public IText GetText(int numChars, float scale) { return Last = new FakeText(); }
        public float GetWidth(string s) { return s.Length; }
        public float GetWidth(char c) { return 1; }
        public float MaxWidth(int numChars) { return numChars; }
        public float SubScale { get; set; } = 1;
    }

    class FakeMusic : IMusic
    {
        public string Prepared, Playing;
        public void SetVolume(int volume) { }
        public void Prepare(string cueName) { Prepared = cueName; }
        public bool IsPrepared { get { return true; } }
        public void Play(string cueName) { Playing = cueName; }
        public void FadeOut() { Playing = null; }
        public void Stop() { Playing = null; }
        public void Pause() { }
        public void Unpause() { }
        public void Unload() { }
        public void Update() { }
    }

    class FakeCue : ICue
    {
        public bool IsPlaying { get { return true; } }
        public bool IsDisposed { get { return false; } }
        public void SetState(string state) { }
    }

    class FakeSoundEffects : ISoundEffects
    {
        public List<string> Started = new List<string>();
        public int Stopped;
        public void SetVolume(int volume) { }
        public void Play(string cueName) { }
        public void Update() { }
        public ICue PlayAsCue(string cueName) { Started.Add(cueName); return new FakeCue(); }
        public void Pause() { }
        public void Resume() { }
        public void StopCue(ICue c) { Stopped++; }
        public void StopCueImmediate(ICue c) { Stopped++; }
        public void Unload() { }
        public bool AllLoaded() { return true; }
    }

    class FakeControlManager : IControlManager
    {
        public List<FakeController> Controllers = new List<FakeController>();
        public bool ShouldPause { get; set; }
        public IController KeyboardController { get { return null; } }
        public IController GetAggregateController() { return null; }
        public IController FindController() { return null; }
        /// <summary>
        /// A layer that blocks input locks every device for the layers below it, as the real
        /// manager does until the next poll.
        /// </summary>
        public void Lock()
        {
            foreach (var c in Controllers) c.Locked = true;
        }
        public void Poll(float dt) { }
        public bool MousePressed { get { return false; } }
        public void HideMouseUntilMove() { }
        public Vector2 CursorPosition { get { return new Vector2(); } }
    }

    /// <summary>
    /// One device whose menu presses and TryGetPressed result the test sets for a frame.
    /// </summary>
    class FakeController : IController
    {
        public bool Locked, Down, Select;
        public int? Pressed;
        bool gamepad;

        public FakeController(FakeControlManager manager, bool gamepad)
        {
            this.gamepad = gamepad;
            manager.Controllers.Add(this);
        }

        public void SetPlayerData(Camera camera, Matrix viewProj, Vector3 position) { }
        public void LockCursor(Matrix viewProj, Vector3 position) { }
        public void Lock() { Locked = true; }
        public void SetVibration(float leftMotor, float rightMotor) { }
        public int? TryGetPressed() { return Locked ? null : Pressed; }
        public IController GetLastMenuSelectController() { return this; }
        public bool Disconnected { get { return false; } }
        public bool IsGamepad { get { return gamepad; } }
        public bool AllowCursor { get { return false; } }
        public bool ShouldPause { get { return false; } }
        public bool ShouldRumble { get; set; }
        public bool HasInGameCursor { get { return false; } }
        public float InGameCursorAlpha { get { return 0; } }
        public Vector2 Movement { get { return new Vector2(); } }
        public bool Pause { get { return false; } }
        public bool FiringBeam { get { return false; } }
        public bool FiringBullets { get { return false; } }
        public bool Powerup { get { return false; } }
        public bool FiringLightning { get { return false; } }
        public bool Slow { get { return false; } }
        public bool MenuUp { get { return false; } }
        public bool MenuDown { get { return Down && !Locked; } }
        public bool MenuLeft { get { return false; } }
        public bool MenuRight { get { return false; } }
        public bool MenuBack { get { return false; } }
        public bool MenuBackNoBackspace { get { return false; } }
        public bool MenuSelect { get { return Select && !Locked; } }
        public bool MenuSelectNoSpace { get { return Select && !Locked; } }
        public bool MenuEnd { get { return false; } }
        public bool MenuHome { get { return false; } }
        public bool MenuPageDown { get { return false; } }
        public bool MenuPageUp { get { return false; } }
        public bool MenuX { get { return false; } }
    }

    class FakeLayerQuad : ILayerQuad
    {
        public void BeginDraw() { }
        public void SetParameter(string name, Vector4 vec) { }
        public void SetParameter(string name, Matrix mat) { }
        public void SetParameter(string name, Vector2 vec) { }
        public void SetParameter(string name, ITexture texture) { }
        public void Draw(Vector2 screenPosition, Vector2 position, float layerAdjustedWidth, float layerAdjustedHeight,
            float width, float height, float scale, Matrix transform, Vector4 color, float brightness, bool useLayerLayout) { }
    }

    class FakeMenuItemDisplay : IMenuItemDisplay
    {
        public float MinX { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public void ClearQuads() { MinX = Width = Height = 0; }
        public void AddQuad(float x0, float x1, float u0, float u1)
        {
            MinX = System.Math.Min(MinX, x0);
            Width = System.Math.Max(Width, x1);
            Height = 1;
        }
        public void Draw(Vector2 screenPos, Vector2 position, float layerAdjustedWidth, float layerAdjustedHeight, float scale,
            Matrix transform, Vector4 color0, Vector4 color1, float brightness, bool useLayerLayout) { }
    }

    /// <summary>
    /// Only the factories and the viewport the menus use; the rest is never reached here.
    /// </summary>
    class FakeRenderer : IRenderer
    {
        public Camera Camera { get; set; }
        public Vector2 MinBackgroundTex { get; set; }
        public Vector2 MaxBackgroundTex { get; set; }
        public IParticleSystem ParticleSystem { get { return null; } }
        public ILightningSystem LightningSystem { get { return null; } }
        public IBeamSystem BeamSystem { get { return null; } }
        public IShockwaveSystem ShockwaveSystem { get { return null; } }
        public IGpuParticleSystem GpuParticles { get { return null; } }
        public IGpuParticleSystem BackgroundParticleSystem { get { return null; } }
        public Viewport LetterboxViewport { get { return new Viewport { Width = 1280, Height = 720, MaxDepth = 1 }; } }
        public int ScreenPercent { get; set; }
        public ITexture BackgroundTexture { get; set; }
        public bool HavePauseTexture { get; set; }
        public void ResetSystems() { }
        public void UnloadAll() { }
        public void SetBackgroundParticleSize(BackgroundParticleSize size) { }
        public void ResetRenderTarget() { }
        public Vector2 FlareCenter { get; set; }
        public Vector3 FlareColor { get; set; }
        public Vector3 OuterColor { get; set; }
        public Vector2 FlareSize { get; set; }
        public Matrix ViewProj { get { return Matrix.Identity; } }
        public int QueueSize { get { return 0; } }
        public void DrawPauseTexture(float blurAmount, float brightness) { }
        public void Render() { }
        public void Clear(Color color) { }
        public void DrawScene() { }
        public string[] GetAdapters() { return new string[0]; }
        public void GetAllowedMultisample(int adapter, List<int> allowedMultisample) { }
        public void GetDisplayModes(bool wantsFullscreen, int adapter, List<DisplayMode> outModes, out int curW, out int curH, out int curDisplayModeIndex)
        {
            curW = curH = curDisplayModeIndex = 0;
        }
        public ILayerQuad CreateLayerQuad(string effect) { return new FakeLayerQuad(); }
        public IMenuItemDisplay CreateMenuItemDisplay() { return new FakeMenuItemDisplay(); }
        public IRenderable CreateQuad(string material) { throw new NotSupportedException(); }
        public IRenderable CreateWireframeShip(Vector3[] verts, ushort[] indices) { throw new NotSupportedException(); }
        public IShieldMeterRenderable CreateShieldMeter() { throw new NotSupportedException(); }
        public IBeamRenderable CreateBeamAttack(int numDivisions) { throw new NotSupportedException(); }
        public ISolarSystem CreateEvilSolarSystem() { throw new NotSupportedException(); }
        public ISolarSystem CreateSolarSystem() { throw new NotSupportedException(); }
        public IZoomFrameRenderable CreateZoomFrameRenderable() { throw new NotSupportedException(); }
    }

    #endregion
}
