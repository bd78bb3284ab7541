/*
 * Drives the real game through GameDriver, using only keyboard presses, to test the start
 * sequence, the exit prompt, creating and deleting players, LevelSelect and the help screens. Each
 * test owns one GameDriver inside a using block. The helpers Settle, RunUntil and RunUntilTop wait
 * on the layer stack, and GameDriver.Stack() is passed as the failure message, so a timeout
 * reports which layers were present. The player tests check both the in-memory GameSettings and
 * the files that SettingsFile points to.
 */
using System;
using System.IO;
using System.Reflection;
using DallaLio;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.UI;
using DallaLio.UI.Briefings;
using DallaLio.UI.Menus;
using Procyon.Tests.Procyon;
using Xunit;
using Keys = System.Windows.Forms.Keys;

namespace Procyon.Tests.Jobs
{
    /// <summary>
    /// The menu jobs, driven through the real program with the keyboard alone.
    /// </summary>
    public class MenuJobTests
    {
        /// <summary>
        /// Builds the path where the tests expect a player's settings file: the Personal folder,
        /// then Saved Games\Procyon, then PlayerSettings_ followed by the player name.
        /// </summary>
        static string SettingsFile(string name)
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                @"Saved Games\Procyon", "PlayerSettings_" + name);
        }

        [Fact]
        public void StartReachesTheTitleScreenAndTheIntroSkipsWithAKey()
        {
            using (var d = new GameDriver())
            {
                // After a single frame, SplashScreen must already be the top layer; the test then
                // waits for the intro and gives it ten frames before pressing Enter.
                d.Frame();
                Assert.IsType<SplashScreen>(LayerManager.Top());
                Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
                d.Frames(10);
                d.Press(Keys.Enter);
                // The full intro runs for far longer than this.
                Assert.True(d.RunUntilTop<StartScreen>(300), GameDriver.Stack());
                Assert.True(LayerManager.Contains(typeof(TitleLayer)));
                Assert.True(LayerManager.Contains(typeof(Starfield)));
            }
        }

        [Fact]
        public void ExitGameAsksFirstNoStaysAndYesClosesTheWindow()
        {
            try
            {
                using (var d = new GameDriver())
                {
                    d.ToMainMenu();
                    d.ChooseMenuItem("Exit Game");
                    d.Settle<MessageBox>();
                    // Escape answers No, so the prompt closes back to Main without setting
                    // ShouldExit or closing the window.
                    d.Press(Keys.Escape);
                    d.Settle<Main>();
                    Assert.False(ProcyonContext.ShouldExit);
                    Assert.False(d.Window.Closed);

                    // Enter at Main picks Exit Game again, since the prompt reappears; the second
                    // Enter answers Yes.
                    d.Press(Keys.Enter);
                    d.Settle<MessageBox>();
                    d.Press(Keys.Enter);
                    Assert.True(d.RunUntil(() => d.Window.Closed, 300), GameDriver.Stack());
                    Assert.True(ProcyonContext.ShouldExit);
                }
            }
            finally
            {
                // ShouldExit is static, so it is reset even when the test fails, to keep it from
                // carrying into later tests in the same process.
                ProcyonContext.ShouldExit = false;
            }
        }

        [Fact]
        public void PlayersAreCreatedChosenAndDeletedWithTheirFiles()
        {
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                string name = d.JoinAsNewPlayer("Ann");
                Assert.True(GameSettings.HasPlayer(name));
                Assert.True(File.Exists(SettingsFile(name)));
                Assert.Equal(name, PlayerManager.Player1.Gamertag);

                // Escape drops the joined player; joining again offers the existing names, with
                // this player preselected.
                d.Press(Keys.Escape);
                Assert.Null(PlayerManager.Player1);
                d.Press(Keys.Enter);
                d.Settle<PlayerNameSelect>();
                d.Press(Keys.Enter);
                d.Settle<PlayerSelection>();
                Assert.Equal(name, PlayerManager.Player1.Gamertag);

                // Tab is "Delete Player"; Enter answers Yes.
                d.Press(Keys.Escape);
                d.Press(Keys.Enter);
                d.Settle<PlayerNameSelect>();
                d.Press(Keys.Tab);
                d.Settle<MessageBox>();
                d.Press(Keys.Enter);
                Assert.True(d.RunUntil(() => !GameSettings.HasPlayer(name), 600), GameDriver.Stack());
                Assert.False(File.Exists(SettingsFile(name)));
                // Rereading GameSettings from disk shows that the player is gone from the saved
                // settings, not only from memory.
                GameSettings.Read();
                Assert.False(GameSettings.HasPlayer(name));
            }
        }

        [Fact]
        public void LevelSelectStartsTheChosenStageAndDifficulty()
        {
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                string name = d.JoinAsNewPlayer("Mode");
                // Raised before BeginMode so that LevelSelect offers stage 2 to choose.
                PlayerSettingsManager.GetSettings(PlayerManager.Player1).UnlockedLevel = 2;
                d.BeginMode("Standard Mode");
                // Begin saved who played.
                GameSettings.Read();
                Assert.Equal(name, GameSettings.LastPlayer1);
                d.Settle<LevelSelect>();
                // These presses select stage 2, Hard difficulty and Normal lives, as the asserts
                // below check; a change to the LevelSelect layout changes which keys are needed.
                d.Press(Keys.Right);
                d.Press(Keys.Down);
                d.Press(Keys.Right);
                d.Press(Keys.Right);
                d.Press(Keys.Enter);

                Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(Level2Briefing)), 600), GameDriver.Stack());
                var level = d.SkipToPlay();
                Assert.Equal(2, level.LevelIndex);
                Assert.Equal(DifficultyLevel.Hard, level.Difficulty);
                Assert.Equal(LivesMode.Normal, level.LivesMode);
            }
        }

        [Fact]
        public void InstructionsSignInAndCyclePagesAndCreditsGoBack()
        {
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                d.ChooseMenuItem("Help & Options");
                d.Settle<HelpOptions>();

                // Instructions asks who is reading first.
                d.ChooseMenuItem("Instructions");
                d.CreatePlayer(GameDriver.NewPlayerName("Help"));
                d.Settle<Instructions>();
                // currentPage is private, so it is read by reflection; the polls below wait up to
                // 300 for each page change rather than assume it happens within one frame.
                var page = typeof(Instructions).GetField("currentPage", BindingFlags.NonPublic | BindingFlags.Instance);
                var instructions = LayerManager.Top();
                // Left from the first page cycles round to the last; Right comes back.
                d.Press(Keys.Left);
                Assert.True(d.RunUntil(() => (int)page.GetValue(instructions) == 10, 300));
                d.Press(Keys.Right);
                Assert.True(d.RunUntil(() => (int)page.GetValue(instructions) == 0, 300));
                d.Press(Keys.Escape);
                d.Settle<HelpOptions>();

                d.ChooseMenuItem("Credits");
                d.Settle<GenericHelpScreen>();
                Assert.True(LayerManager.Contains(typeof(DarkenMenuBackdrop)));
                // Keys.Back is Backspace, which must close Credits back to HelpOptions and take
                // the help screen off the stack.
                d.Press(Keys.Back);
                d.Settle<HelpOptions>();
                Assert.False(LayerManager.Contains(typeof(GenericHelpScreen)));
            }
        }
    }
}
