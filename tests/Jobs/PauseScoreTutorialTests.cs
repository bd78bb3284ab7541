/*
 * Plays the game through GameDriver, using keys, mouse buttons and X11 focus changes, to test
 * several things: pausing, restarting and ending a game, pausing when the window loses focus,
 * saving and listing a high score, and the quick tutorial. Hold turns a bound KeyMouseButton into
 * a driver key or mouse press, and Objective uses it to meet one tutorial step at a time.
 * PauseMenuUp and Playing are the conditions polled through RunUntil, showing that the pause menu
 * is up and that audio has stopped or resumed. The focus test talks to the X server directly
 * through libX11.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DallaLio.Assets;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.UI;
using DallaLio.UI.Menus;
using ProcyonPlatform;
using Procyon.Tests.Procyon;
using Xunit;
using MessageBox = DallaLio.UI.MessageBox;

namespace Procyon.Tests.Jobs
{
    /// <summary>
    /// The pause menu, the high score table and the quick tutorial, driven through the program
    /// with keys.
    /// </summary>
    public class PauseScoreTutorialTests
    {
        /// <summary>
        /// LeftMouse and RightMouse become mouse button events; any other value is cast to Keys
        /// with its number unchanged, so the remaining bindings must use Keys values.
        /// </summary>
        static void Hold(GameDriver d, KeyMouseButton button, bool down)
        {
            if (button == KeyMouseButton.LeftMouse || button == KeyMouseButton.RightMouse)
            {
                var b = button == KeyMouseButton.LeftMouse ? MouseButtons.Left : MouseButtons.Right;
                if (down) d.MouseDown(b); else d.MouseUp(b);
            }
            else if (down)
                d.KeyDown((Keys)button);
            else
                d.KeyUp((Keys)button);
        }

        /// <summary>
        /// Holds the buttons while the top objective reads objective, until the next one shows.
        /// </summary>
        static void Objective(GameDriver d, TutorialObjective top, string objective, params KeyMouseButton[] buttons)
        {
            // The objective text holds its %..% tokens, so the match is made on that template and
            // not on the key names shown to the player.
            Assert.StartsWith(objective, top.Objective);
            foreach (var b in buttons)
                Hold(d, b, true);
            d.RunUntil(() => !top.Objective.StartsWith(objective), 2000);
            // The buttons are released before the check, so they are let go even when the check
            // fails.
            foreach (var b in buttons)
                Hold(d, b, false);
            Assert.False(top.Objective.StartsWith(objective), objective + " not met");
        }

        static bool PauseMenuUp()
        {
            // The Main layer serves both menus, so the backdrop beneath it tells the pause menu
            // apart; the main menu is identified by MainMenuBackdrop instead.
            return GameDriver.Settled<Main>() && LayerManager.Top().Prev is PauseMenuBackdrop;
        }

        /// <summary>
        /// Stand-in voices that are started and still have audio queued.
        /// </summary>
        static int Playing()
        {
            // Counts the live voices that VoicePlaying reports as playing; zero means that
            // everything is silent.
            return XAudio2SourceVoice.Live.Count(GameDriver.VoicePlaying);
        }

        [Fact]
        public void PauseMenuResumesRestartsAndEndsTheGame()
        {
            using (var d = new GameDriver())
            {
                var level = d.StartNewKeyboardGame("Standard Mode");
                Assert.True(d.RunUntil(() => Playing() > 0), "no sound in play");
                d.Press(Keys.Escape);
                Assert.True(d.RunUntil(PauseMenuUp), GameDriver.Stack());
                // Paused: no sound source plays and the level stands still.
                Assert.True(d.RunUntil(() => Playing() == 0), "sound still playing");
                var pos = level.Players[0].Position;
                d.KeyDown(Keys.Up);
                d.Frames(30);
                d.KeyUp(Keys.Up);
                Assert.Equal(pos, level.Players[0].Position);

                // Return to Game.
                d.Press(Keys.Escape);
                Assert.True(d.RunUntil(() => LayerManager.Top() is MainHud), GameDriver.Stack());
                Assert.True(d.RunUntil(() => Playing() > 0), "sound not resumed");
                d.KeyDown(Keys.Up);
                d.Frames(30);
                d.KeyUp(Keys.Up);
                // The same 30-frame hold now moves the ship, which shows that input reaches it
                // again after the game resumes.
                Assert.NotEqual(pos, level.Players[0].Position);

                // Restart, confirmed: the same stage loads again.
                d.Press(Keys.Escape);
                Assert.True(d.RunUntil(PauseMenuUp), GameDriver.Stack());
                d.ChooseMenuItem("Restart");
                d.Settle<MessageBox>();
                d.Press(Keys.Enter);
                // Restart builds a new Level, so the wait is for CurrentLevel to differ from the
                // old one and for LevelStartup to leave the stack, with a limit of 20000 for
                // loading.
                Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(GameLayer)) && GameDriver.CurrentLevel != level
                    && !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
                var again = GameDriver.CurrentLevel;
                Assert.Equal(level.LevelIndex, again.LevelIndex);
                Assert.Equal(level.LivesMode, again.LivesMode);

                // End Game, confirmed: back to the root menu with no game left.
                d.Press(Keys.Escape);
                Assert.True(d.RunUntil(PauseMenuUp), GameDriver.Stack());
                d.ChooseMenuItem("End Game");
                d.Settle<MessageBox>();
                d.Press(Keys.Enter);
                Assert.True(d.RunUntil(() => GameDriver.Settled<Main>() && LayerManager.Contains(typeof(MainMenuBackdrop))), GameDriver.Stack());
                Assert.False(LayerManager.Contains(typeof(GameLayer)), GameDriver.Stack());
            }
        }

        [Fact]
        public void LosingTheWindowFocusOpensThePauseMenu()
        {
            using (var d = new GameDriver())
            {
                var level = d.StartNewKeyboardGame("Standard Mode");
                // XOpenDisplay with a null name connects to the display named by the DISPLAY
                // environment variable; this separate connection lets the test act as a second X
                // client.
                IntPtr display = XOpenDisplay(IntPtr.Zero);
                try
                {
                    // The X focus on the game window, as a click or a window manager gives it.
                    Focus(display, d.Window.form.Handle);
                    d.Frames(30);
                    Assert.True(level.CanPause && LayerManager.Top() is MainHud, GameDriver.Stack());

                    // The focus moves to another X client's window.
                    IntPtr other = XCreateSimpleWindow(display, XDefaultRootWindow(display), 0, 0, 100, 100, 0, UIntPtr.Zero, UIntPtr.Zero);
                    // The window is mapped before it takes focus, because X gives input focus only
                    // to a viewable window; XSync waits for the server to handle both requests.
                    XMapWindow(display, other);
                    XSync(display, false);
                    Focus(display, other);
                    Assert.True(d.RunUntil(PauseMenuUp), GameDriver.Stack());

                    // Back on the game window, Return to Game resumes the level.
                    Focus(display, d.Window.form.Handle);
                    d.Press(Keys.Escape);
                    Assert.True(d.RunUntil(() => LayerManager.Top() is MainHud), GameDriver.Stack());
                    var pos = level.Players[0].Position;
                    d.KeyDown(Keys.Up);
                    d.Frames(30);
                    d.KeyUp(Keys.Up);
                    Assert.NotEqual(pos, level.Players[0].Position);
                }
                finally
                {
                    // Closing the connection also lets the server destroy the window that this
                    // connection created, under the default close-down mode.
                    XCloseDisplay(display);
                }
            }
        }

        static void Focus(IntPtr display, IntPtr window)
        {
            // A revertTo of 1 is RevertToPointerRoot and a zero time is CurrentTime; XSync without
            // discarding waits until the server has applied the focus change before any frames
            // run.
            XSetInputFocus(display, window, 1, IntPtr.Zero);
            XSync(display, false);
        }

        /// <summary>
        /// These Xlib calls go through P/Invoke to libX11.so.6, with window ids and the display
        /// pointer passed as IntPtr.
        /// </summary>
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint borderWidth, UIntPtr border, UIntPtr background);
        [DllImport("libX11.so.6")] static extern int XMapWindow(IntPtr display, IntPtr window);
        [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
        [DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);

        [Fact]
        public void HighScoreRegisteredAndListed()
        {
            using (var d = new GameDriver())
            {
                // No scores to begin with.
                SaveLocation.DeleteFile("HighScores");
                // Load runs after the delete so that the in-memory table is empty too before the
                // game starts.
                HighScores.Load();

                // Survival: one life; fire until the ship is shot down.
                var level = d.StartNewKeyboardGame("Survival Mode");
                var keys = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
                string name = PlayerManager.Player1.Gamertag;
                // The bullet key stays held until GameOverScreen appears, with up to 20000 allowed
                // for the single life to end with a positive score.
                Hold(d, keys.BulletKey, true);
                d.Settle<GameOverScreen>(20000);
                Hold(d, keys.BulletKey, false);
                long score = level.Players[0].Score;
                Assert.True(score > 0);

                // Return to Menu, confirmed: the scores are saved on the way out.
                d.Press(Keys.Escape);
                d.Settle<MessageBox>();
                d.Press(Keys.Enter);
                Assert.True(d.RunUntil(() => GameDriver.Settled<Main>() && LayerManager.Contains(typeof(MainMenuBackdrop))), GameDriver.Stack());

                // Read back from the file, as at the next start, then listed under Survival.
                HighScores.Load();
                d.ChooseMenuItem("High Scores");
                d.Settle<HighScoreMenu>();
                // The rows are fetched once and read again after the mode changes, so the test
                // expects the menu to refill these same items rather than replace them; the first
                // row is empty before switching.
                var rows = GameDriver.MenuItems((MenuBase)LayerManager.Top()).OfType<HighScoreItem>().ToList();
                Assert.Equal("", rows[0].nameText.DisplayText);
                d.MoveToMenuItem("Mode");
                d.Press(Keys.Right);
                // Two Right presses from Mode switch the list to Survival, where the first row
                // holds this player's name and the second is empty, because only one score was
                // saved.
                d.Press(Keys.Right);
                Assert.Equal(name, rows[0].nameText.DisplayText);
                Assert.Equal("", rows[1].nameText.DisplayText);
            }
        }

        [Fact]
        public void QuickTutorialRunsToItsEndAndIsCleared()
        {
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                d.ChooseMenuItem("Help & Options");
                Assert.True(d.RunUntilTop<HelpOptions>(), GameDriver.Stack());
                d.ChooseMenuItem("Play Quick Tutorial");
                d.CreatePlayer(GameDriver.NewPlayerName("hd"));
                // The tutorial is ready once a TutorialObjective is on top and LevelStartup has
                // left the stack, with up to 20000 allowed for this.
                Assert.True(d.RunUntil(() => LayerManager.Top() is TutorialObjective && !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
                var keys = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
                var top = (TutorialObjective)LayerManager.Top();
                // Each objective is met with its bound keys held until the next one shows.
                Objective(d, top, "Use %BU%", keys.BulletKey);
                Objective(d, top, "Use %BE%", keys.BeamKey);
                Objective(d, top, "Hold %PO% to", keys.ShieldKey);
                // Each step holds only the keys its own text names, all at once, so the two-key
                // steps hold ShieldKey and the second key together.
                Objective(d, top, "Hold %PO% then use %BU%", keys.ShieldKey, keys.BulletKey);
                Objective(d, top, "Hold %PO% then use %BE%", keys.ShieldKey, keys.BeamKey);
                Objective(d, top, "Use %LI%", keys.LightningKey);
                // After the last step the objective text is empty, and the level must fade out
                // through LevelFadeOutScreen back to the main menu with no GameLayer left.
                Assert.Equal("", top.Objective);
                Assert.True(d.RunUntilTop<LevelFadeOutScreen>(3000), GameDriver.Stack());
                Assert.True(d.RunUntil(() => GameDriver.Settled<Main>() && LayerManager.Contains(typeof(MainMenuBackdrop))), GameDriver.Stack());
                Assert.False(LayerManager.Contains(typeof(GameLayer)), GameDriver.Stack());

                // The cleared tutorial flag was written to the player's file.
                PlayerSettingsManager.LoadPlayerSettings(PlayerManager.Player1, true);
                Assert.False(PlayerSettingsManager.GetSettings(PlayerManager.Player1).RunTutorial);
            }
        }
    }
}
