/*
 * Changes audio, graphics, window size and key bindings through the real menus. Each change is
 * checked twice: once for its immediate effect, using the native mix volumes or the renderer's
 * device, and once more after a second GameDriver starts over the same save folder and reads the
 * files back. MixVolume and ClickAccept reach private fields through reflection, because the tests
 * read state the menus do not expose. Tests that write GraphicsSettings delete it in a finally
 * block, so a failing test still leaves the defaults for the next one.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Keys = System.Windows.Forms.Keys;
using MouseButtons = System.Windows.Forms.MouseButtons;
using DallaLio;
using DallaLio.Assets;
using DallaLio.Game;
using DallaLio.Game.Entities;
using DallaLio.UI;
using DallaLio.UI.Menus;
using Procyon.Tests.Procyon;
using ProcyonPlatform;
using RenmeFen.Graphics;
using Xunit;

namespace Procyon.Tests.Jobs
{
    /// <summary>
    /// The settings jobs, driven through the real program with the keyboard; a restart is a new
    /// GameDriver over the same save folder.
    /// </summary>
    public class SettingsJobTests
    {
        /// <summary>
        /// Main menu, Help &amp; Options, Settings.
        /// </summary>
        static void ToSettings(GameDriver d)
        {
            // Each menu choice is followed by a Settle on the menu it opens, so the next choice is
            // made in that menu.
            d.ToMainMenu();
            d.ChooseMenuItem("Help & Options");
            d.Settle<HelpOptions>();
            d.ChooseMenuItem("Settings");
            d.Settle<SettingsWindows>();
        }

        /// <summary>
        /// The volume of the stand-in submix voice ("soundMix" or "musicMix") the audio system
        /// routes its sounds or songs through. The pointer field is read by IL, as Mono's
        /// reflection boxes such pointers empty.
        /// </summary>
        static float MixVolume(string mix)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Reads the private "subsystem" field of the audio system held in SoundEffects.system;
            // this object is the argument the IL below receives.
            object subsystem = typeof(global::Procyon.Audio.System).GetField("subsystem", flags)
                .GetValue(global::Procyon.Audio.SoundEffects.system);
            var type = typeof(global::RenmeFen.Audio.AudioSubsystem);
            // Declared in AudioSubsystem's module with skipVisibility set to true, so the IL may
            // read that type's private fields; it takes the subsystem as object and returns a
            // native int.
            var read = new DynamicMethod("", typeof(IntPtr), new[] { typeof(object) }, type.Module, true);
            var il = read.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // The cast checks that the argument really is an AudioSubsystem before the field load.
            il.Emit(OpCodes.Castclass, type);
            il.Emit(OpCodes.Ldfld, type.GetField(mix, flags));
            // The field holds an address, and Ldind_I dereferences it once, so the value returned
            // is the native-int voice handle stored there.
            il.Emit(OpCodes.Ldind_I);
            il.Emit(OpCodes.Ret);
            // The method is static, so Invoke gets a null target.
            IntPtr handle = (IntPtr)read.Invoke(null, new[] { subsystem });
            // NativeObject.From maps the handle back to its managed voice object, whose Volume is
            // the mix level the audio settings set.
            return ((XAudio2Voice)NativeObject.From(handle)).Volume;
        }

        /// <summary>
        /// Hovers the mouse over the menu's Accept hint (bottom right) until the menu lights it,
        /// then clicks.
        /// </summary>
        static void ClickAccept(GameDriver d, MenuBase menu)
        {
            var accept = ((MenuButton[])typeof(MenuBase).GetField("hardButtons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu))[1];
            // Scans from the bottom-right corner inward, 16 pixels left per step and 8 pixels up
            // per row. Each position gets a frame so the menu can update its hover state, and both
            // loops stop as soon as Accept lights.
            for (int y = d.Window.ClientHeight - 4; y > 0 && !accept.Hilight; y -= 8)
                for (int x = d.Window.ClientWidth - 4; x > 0 && !accept.Hilight; x -= 16)
                {
                    d.MouseMove(x, y);
                    d.Frame();
                }
            Assert.True(accept.Hilight, "Accept not found under the mouse");
            d.MouseDown(MouseButtons.Left);
            // The button is held for three frames and then given three more, so the menu sees a
            // whole click before the caller's next Settle.
            d.Frames(3);
            d.MouseUp(MouseButtons.Left);
            d.Frames(3);
        }

        /// <summary>
        /// Without the file the next start takes the defaults, as on a fresh machine; the graphics
        /// tests leave it so for the tests after them.
        /// </summary>
        static void ForgetGraphicsSettings()
        {
            // Checking first lets the helper run both before a test and in its finally block,
            // whether or not the file exists.
            if (SaveLocation.FileExists("GraphicsSettings"))
                SaveLocation.DeleteFile("GraphicsSettings");
        }

        /// <summary>
        /// Settings volumes are percentages and the mixes are fractions: a sound setting of 40 must
        /// read as 0.4 within 0.001.
        /// </summary>
        static bool MixesAt(float sound, float music)
        {
            return System.Math.Abs(MixVolume("soundMix") - sound) < 0.001f && System.Math.Abs(MixVolume("musicMix") - music) < 0.001f;
        }

        [Fact]
        public void AudioSettingsAcceptSavesAndAppliesTheVolumesAndCancelRevertsThem()
        {
            // Read, set and Write together pin both volumes at 50 in the saved file, so the first
            // driver starts from a known level whatever earlier runs left.
            GameSettings.Read();
            GameSettings.SoundVolume = 50;
            GameSettings.MusicVolume = 50;
            GameSettings.Write();

            using (var d = new GameDriver())
            {
                ToSettings(d);
                d.ChooseMenuItem("Audio Settings");
                d.Settle<Settings>();
                // Left lowers sound from 50 to 40, Down moves to music, and Right raises it from
                // 50 to 60.
                d.Press(Keys.Left);
                d.Press(Keys.Down);
                d.Press(Keys.Right);
                // Heard at once, before Accept.
                Assert.True(d.RunUntilClock(() => MixesAt(0.4f, 0.6f)));
                d.Press(Keys.Enter);
                d.Settle<SettingsWindows>();
            }

            using (var d = new GameDriver())
            {
                // The second driver is a restart, so these values come from the file written by
                // Accept.
                Assert.Equal(40, GameSettings.SoundVolume);
                Assert.Equal(60, GameSettings.MusicVolume);
                Assert.True(d.RunUntilClock(() => MixesAt(0.4f, 0.6f)));

                ToSettings(d);
                d.ChooseMenuItem("Audio Settings");
                d.Settle<Settings>();
                d.Press(Keys.Left);
                // One more Left takes sound to 30, which must be heard as 0.3 before any answer.
                Assert.True(d.RunUntilClock(() => MixesAt(0.3f, 0.6f)));
                // Escape cancels: the setting stays at 40 and the mix goes back to 0.4.
                d.Press(Keys.Escape);
                d.Settle<SettingsWindows>();
                Assert.Equal(40, GameSettings.SoundVolume);
                Assert.True(d.RunUntilClock(() => MixesAt(0.4f, 0.6f)));
            }
        }

        [Fact]
        public void GraphicsSettingsAcceptResetsTheDeviceAndIsReadBackOnTheNextStart()
        {
            // The defaults, fullscreen among them.
            ForgetGraphicsSettings();
            // The finally deletes the file even when an assert fails, so the next test starts from
            // the defaults.
            try
            {
                using (var d = new GameDriver())
                {
                    ToSettings(d);
                    d.ChooseMenuItem("Graphics Settings");
                    d.Settle<GraphicsSettingsMenu>();
                    // Fullscreen -> No; Adapter and Display Size are then skipped.
                    d.Press(Keys.Down);
                    d.Press(Keys.Left);
                    // VSync -> Yes
                    d.Press(Keys.Down);
                    d.Press(Keys.Right);
                    // Particle Quality High -> Medium
                    d.Press(Keys.Down);
                    // Two Down presses reach Particle Quality from VSync.
                    d.Press(Keys.Down);
                    d.Press(Keys.Left);
                    d.Press(Keys.Enter);

                    // The device is checked right after Accept: windowed, with its back buffer
                    // sized to the window's client area.
                    var device = ProcyonGame.Renderer.device;
                    Assert.False(device.IsFullscreen);
                    Assert.Equal(d.Window.ClientWidth, device.BackBufferWidth);
                    Assert.Equal(d.Window.ClientHeight, device.BackBufferHeight);
                    d.Press(Keys.Escape);
                    d.Settle<SettingsWindows>();
                }

                using (var d = new GameDriver())
                {
                    // The restart reads every changed value back and opens the device windowed.
                    Assert.False(ProcyonContext.GraphicsSettings.Fullscreen);
                    Assert.True(ProcyonContext.GraphicsSettings.VSync);
                    Assert.Equal(ParticleQuality.Medium, ProcyonContext.GraphicsSettings.ParticleQuality);
                    Assert.False(ProcyonGame.Renderer.device.IsFullscreen);
                }
            }
            finally
            {
                ForgetGraphicsSettings();
            }
        }

        [Fact]
        public void ResizingTheWindowSavesItsSizeResetsTheDeviceAndTurnsPortrait()
        {
            // Saved before the driver starts, so the game opens windowed at a landscape 1280×720,
            // with Automatic orientation, instead of using the defaults.
            var windowed = new GraphicsSettings(new MonitorResolution[0]);
            windowed.Fullscreen = false;
            windowed.Orientation = Orientation.Automatic;
            windowed.WindowWidth = 1280;
            windowed.WindowHeight = 720;
            windowed.Save();
            try
            {
                using (var d = new GameDriver())
                {
                    d.Frames(5);
                    Assert.False(ProcyonContext.Portrait);
                    // SetSize takes the outer size, so the frame's extra width and height are
                    // added to reach a client area of exactly 600×900; with a 16-pixel wider
                    // frame, for example, the outer width is 616.
                    d.Window.SetSize(600 + d.Window.Width - d.Window.ClientWidth, 900 + d.Window.Height - d.Window.ClientHeight);
                    // A few frames let the game handle the resize before the saved size and back
                    // buffer are checked.
                    d.Frames(5);
                    Assert.Equal(600, ProcyonContext.GraphicsSettings.WindowWidth);
                    Assert.Equal(900, ProcyonContext.GraphicsSettings.WindowHeight);
                    Assert.Equal(600, ProcyonGame.Renderer.device.BackBufferWidth);
                    Assert.Equal(900, ProcyonGame.Renderer.device.BackBufferHeight);
                    // Under Automatic, a client area 600 wide and 900 tall counts as portrait.
                    Assert.True(ProcyonContext.Portrait);
                }

                using (var d = new GameDriver())
                {
                    // The restart opens at the saved 600×900 client size and is portrait again.
                    Assert.Equal(600, d.Window.ClientWidth);
                    Assert.Equal(900, d.Window.ClientHeight);
                    Assert.True(ProcyonContext.Portrait);
                }
            }
            finally
            {
                ForgetGraphicsSettings();
            }
        }

        [Fact]
        public void AReboundBulletKeyIsSavedAndFiresInALevelWhereTheOldOneNoLongerDoes()
        {
            string name = GameDriver.NewPlayerName("Keys");
            using (var d = new GameDriver())
            {
                ToSettings(d);
                // Input Settings signs the keyboard in first.
                d.ChooseMenuItem("Input Settings");
                d.CreatePlayer(name);
                d.Settle<InputSettingsMenu>();
                d.ChooseMenuItem("Key Assignments");
                var keys = d.Settle<KeySettingsMenu>();
                // With the mouse in use, Bullet heads the list (bound to the left button).
                Assert.Equal(KeyMouseButton.LeftMouse, PlayerSettingsManager.GetSettings(PlayerManager.Player1).BulletKey);
                d.Press(Keys.Enter);
                d.Settle<KeySelectBox>();
                // It listens from its first tick with no key held.
                d.Frames(2);
                // D becomes the new bullet key for the first row.
                d.Press(Keys.D);
                d.Settle<KeySettingsMenu>();
                // Accepts through the KeySettingsMenu captured when it opened, which writes the
                // player's bindings.
                ClickAccept(d, keys);
                d.Settle<InputSettingsMenu>();
            }

            // A restart reads the player's file when the player is chosen for a game.
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                d.ChooseMenuItem("Start New Game");
                d.Settle<PlayerSelection>();
                d.Press(Keys.Enter);
                d.Settle<PlayerNameSelect>();
                var names = new System.Collections.Generic.List<string>(GameSettings.PlayerNames);
                // The number of selector steps from the last player to the new name; when
                // LastPlayer1 is not in the list, IndexOf gives -1 and Max turns it into 0, so
                // counting starts at the first name. For example, with names [A, B, Keys] and last
                // player A, step is 2 and gives two Right presses.
                int step = names.IndexOf(name) - System.Math.Max(0, names.IndexOf(GameSettings.LastPlayer1));
                for (int i = 0; i < System.Math.Abs(step); i++)
                    d.Press(step > 0 ? Keys.Right : Keys.Left);
                d.Press(Keys.Enter);
                d.Settle<PlayerSelection>();
                // Confirms the selector landed on the test's player before the mode is chosen.
                Assert.Equal(name, PlayerManager.Player1.Gamertag);
                d.BeginMode("Standard Mode");
                d.Press(Keys.Enter);
                Player ship = d.SkipToPlay().Players[0];

                d.KeyDown(Keys.D);
                Assert.True(d.RunUntil(() => ship.Statistics.BulletsFired > 0, 30));
                d.KeyUp(Keys.D);
                // The count is taken 20 frames after D is released, so shots from D do not land
                // inside the mouse check.
                d.Frames(20);
                int fired = ship.Statistics.BulletsFired;
                d.MouseDown(MouseButtons.Left);
                d.Frames(30);
                d.MouseUp(MouseButtons.Left);
                // Left mouse, the old binding, is held for 30 frames without adding a bullet.
                Assert.Equal(fired, ship.Statistics.BulletsFired);
            }
        }
    }
}
