/*
 * Tests for briefings, the boss health HUD and the gamepad and keyboard binding boxes. The
 * constructor puts FakeMusic and FakeSoundEffects into ProcyonContext, so every briefing in these
 * tests plays into fields the assertions read. Subtitles are read from FakeFont.Last, the text
 * object handed out most recently. The binding tests build a player, show one settings menu, and
 * drive it with simulated presses through GameDriver until the expected box or menu settles.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using DallaLio;
using DallaLio.Game;
using DallaLio.Link;
using DallaLio.UI;
using DallaLio.UI.Briefings;
using DallaLio.UI.Menus;
using Procyon.Tests.Procyon;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using Xunit;

namespace Procyon.Tests.UI
{
    /// <summary>
    /// Briefings, BossHud and the two binding boxes. The briefings tick against the
    /// small test doubles at the end of this file, which record the text, song and voice cues the
    /// briefing hands them; the HUD and the boxes run in the real program (GameDriver), shown on
    /// their own.
    /// </summary>
    public class UiTests
    {
        FakeFont font = new FakeFont();
        FakeMusic music = new FakeMusic();
        FakeSoundEffects sounds = new FakeSoundEffects();

        public UiTests()
        {
            ProcyonContext.Music = music;
            ProcyonContext.SoundEffects = sounds;
        }

        class TwoLineBriefing : BriefingBase
        {
            /// <summary>
            /// Set by CompleteInternal, which the test shows Complete calls.
            /// </summary>
            public bool Hidden;

            public TwoLineBriefing(IFont font) : base(null, null, font)
            {
                AddSound("F-T");
                // Subtitles are keyed by tick. "Ready", at 0, shows on the first Tick; "Go", at
                // 10, shows on the eleventh.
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
            // Prepares a music cue, which FakeMusic records in Prepared. The cue is played by the
            // time "Go" shows.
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

            // Gives the briefing up to 300 ticks to finish on its own. Once done, its subtitle
            // text is empty.
            for (int i = 0; i < 300 && !briefing.Done; i++)
            {
                briefing.Tick(1);
            }
            Assert.True(briefing.Done);
            Assert.Equal("", font.Last.DisplayText);

            // Complete stops the music and stops the voice cue started at the first tick once.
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

            // Skip finishes at once with the same end state as a full run: no text, no music and
            // one stopped cue.
            briefing.Skip();
            Assert.True(briefing.Done);
            Assert.Equal("", font.Last.DisplayText);
            Assert.Null(music.Playing);
            Assert.Equal(1, sounds.Stopped);

            // A level without a briefing gets one that is over before it starts.
            Assert.True(new EmptyBriefing(null, null, font).Done);
        }

        [Fact]
        public void BossHudFollowsTheBossHealth()
        {
            using (new GameDriver())
            {
                var hud = new BossHud(ProcyonContext.Renderer, ProcyonContext.Loader);
                // Reads the private meter field by reflection, so renaming that field breaks this
                // test.
                var meter = (Meter)typeof(BossHud).GetField("meter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hud);
                hud.Health = 1;
                hud.IsVisible = true;
                hud.Tick(1);
                // The meter's WeaponCharge carries the boss health, 1 for full and 0.25 after the
                // hit below.
                Assert.Equal(1f, meter.WeaponCharge);
                Assert.True(meter.Alpha > 0);

                hud.Health = 0.25f;
                hud.Tick(1);
                Assert.Equal(0.25f, meter.WeaponCharge);

                hud.IsVisible = false;
                // Within 30 ticks of hiding, the meter fades to alpha 0.
                for (int i = 0; i < 30; i++)
                {
                    hud.Tick(1);
                }
                Assert.Equal(0f, meter.Alpha);
            }
        }

        static IFont MainFont
        {
            get { return ProcyonContext.Loader.Load<IFont>("MainFont"); }
        }

        [Fact]
        public void ButtonSelectBoxStoresTheChosenButtonInThePlayersSettings()
        {
            // Button masks passed to PadPress.
            const ushort Y = 0x8000, Back = 0x0020;
            using (var d = new GameDriver())
            {
                IController pad = GameDriver.PadController(0);
                PlayerManager.AssignPlayer(pad, GameDriver.NewPlayerName("Ui"));
                PlayerSettings settings = PlayerSettingsManager.GetSettings(pad);
                settings.XboxBulletButton = XboxButton.A;
                settings.XboxLightningButton = XboxButton.Y;
                GameDriver.ShowOnly(new GamepadSettingsMenu(ProcyonContext.Renderer, ProcyonContext.Loader, null, MainFont, pad));

                // Y is taken from Lightning, which gets Bullet's old A; then Back cancels and
                // leaves the binding alone.
                foreach (ushort pressed in new[] { Y, Back })
                {
                    // Both passes open Bullet's box and expect the same bindings afterwards. Y
                    // binds Bullet and swaps A to Lightning; Back then changes nothing.
                    d.PadChooseMenuItem(0, "Bullet");
                    d.Settle<ButtonSelectBox>();
                    d.Frames(5);
                    d.PadPress(0, pressed);
                    d.Settle<GamepadSettingsMenu>();
                    Assert.Equal(XboxButton.Y, settings.XboxBulletButton);
                    Assert.Equal(XboxButton.A, settings.XboxLightningButton);
                }
            }
        }

        [Fact]
        public void KeySelectBoxStoresTheChosenKeyInThePlayersSettings()
        {
            using (var d = new GameDriver())
            {
                IController keyboard = ProcyonContext.ControlManager.KeyboardController;
                PlayerManager.AssignPlayer(keyboard, GameDriver.NewPlayerName("Ui"));
                PlayerSettings settings = PlayerSettingsManager.GetSettings(keyboard);
                settings.MouseType = MouseType.Cursor;
                settings.BulletKeyMouse = KeyMouseButton.LeftMouse;
                settings.LightningKeyMouse = KeyMouseButton.Tab;
                GameDriver.ShowOnly(new KeySettingsMenu(ProcyonContext.Renderer, ProcyonContext.Loader, null, MainFont, keyboard));

                // Bullet is the first row; Tab moves over from Lightning, which gets the left button.
                d.Settle<KeySettingsMenu>();
                // Enter opens the KeySelectBox for the first row, Bullet.
                d.Press(Keys.Enter);
                d.Settle<KeySelectBox>();
                d.Frames(2);
                // Tab was Lightning's key, so Lightning receives Bullet's old LeftMouse.
                d.Press(Keys.Tab);
                d.Settle<KeySettingsMenu>();
                Assert.Equal(KeyMouseButton.Tab, settings.BulletKeyMouse);
                Assert.Equal(KeyMouseButton.LeftMouse, settings.LightningKeyMouse);
            }
        }
    }

    #region Test doubles of the Link interfaces

    /// <summary>
    /// Width is the character count, and setting DisplayNumber writes the number as decimal text
    /// into DisplayText.
    /// </summary>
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

    /// <summary>
    /// Every GetText call makes a new FakeText. Only the latest is kept in Last, which is where the
    /// tests read subtitles.
    /// </summary>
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

    /// <summary>
    /// Keeps the last prepared and playing cue names. FadeOut and Stop both clear Playing, and
    /// IsPrepared is always true.
    /// </summary>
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

    /// <summary>
    /// Always reports playing and never disposed.
    /// </summary>
    class FakeCue : ICue
    {
        public bool IsPlaying { get { return true; } }
        public bool IsDisposed { get { return false; } }
        public void SetState(string state) { }
    }

    /// <summary>
    /// Only PlayAsCue records a name, while Play records nothing. StopCue and StopCueImmediate both
    /// add to Stopped.
    /// </summary>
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

    #endregion
}
