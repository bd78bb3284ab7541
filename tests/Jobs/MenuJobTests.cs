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
        /// Splash, then the intro (skipped with Enter), then the title's StartScreen.
        /// </summary>
        static void ToStartScreen(GameDriver d)
        {
            Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
            d.Frames(10);
            d.Press(Keys.Enter);
            Assert.True(d.RunUntilTop<StartScreen>(600), GameDriver.Stack());
        }

        /// <summary>
        /// From the title, Enter opens the root main menu; waits until it has settled.
        /// </summary>
        static void ToMainMenu(GameDriver d)
        {
            ToStartScreen(d);
            // The prompt slides in over 200 ms of real time and takes no key until then, so Enter
            // is pressed again until it is taken.
            for (int i = 0; i < 20 && LayerManager.Top() is StartScreen; i++)
            {
                d.Press(Keys.Enter);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                d.RunUntil(() => !(LayerManager.Top() is StartScreen) || watch.ElapsedMilliseconds > 500, 100000);
            }
            Settle<Main>(d);
        }

        /// <summary>
        /// The top layer is a T menu whose slide-in is over, so it takes input.
        /// </summary>
        static bool Settled<T>() where T : MenuBase
        {
            var menu = LayerManager.Top() as T;
            return menu != null && !menu.Transitioning;
        }

        static void Settle<T>(GameDriver d) where T : MenuBase
        {
            Assert.True(d.RunUntil(() => Settled<T>()), typeof(T).Name + " not reached: " + GameDriver.Stack());
        }

        /// <summary>
        /// On the player select (whose Down always lands on "Create New Player", with or without
        /// the name pivot), creates a player with the given name.
        /// </summary>
        static void CreatePlayer(GameDriver d, string name)
        {
            Settle<PlayerNameSelect>(d);
            d.Press(Keys.Down);
            d.Press(Keys.Enter);
            Settle<PlayerNameEdit>(d);
            d.Type(name);
            d.Press(Keys.Enter);
        }

        /// <summary>
        /// A name no earlier run has left in the save folder (max 16, no '_').
        /// </summary>
        static string NewName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        static string SettingsFile(string name)
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                @"Saved Games\Procyon", "PlayerSettings_" + name);
        }

        /// <summary>
        /// Main menu -> Start New Game -> join with Enter -> a new player -> Begin 1P -> ModeSelect.
        /// </summary>
        static string ToModeSelect(GameDriver d)
        {
            ToMainMenu(d);
            d.Press(Keys.Enter);
            Settle<PlayerSelection>(d);
            d.Press(Keys.Enter);
            string name = NewName("Mode");
            CreatePlayer(d, name);
            Settle<PlayerSelection>(d);
            d.Press(Keys.Enter);
            Settle<ModeSelect>(d);
            return name;
        }

        static void ToMode(GameDriver d, int selection)
        {
            var menu = (ModeSelect)LayerManager.Top();
            for (int i = 0; i < 4 && menu.Selection != selection; i++)
                d.Press(Keys.Down);
            Assert.Equal(selection, menu.Selection);
            d.Press(Keys.Enter);
        }

        /// <summary>
        /// Runs the loading screen until the level has loaded, skips the briefing with Enter and
        /// returns the level the game layer holds.
        /// </summary>
        static global::DallaLio.Game.Level.Level LoadedLevel(GameDriver d)
        {
            Assert.True(d.RunUntil(() => Settled<BriefingSkipMenu>(), 6000), GameDriver.Stack());
            d.Press(Keys.Enter);
            Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(GameLayer)), 3000), GameDriver.Stack());
            return LayerManager.GetEntry<GameLayer>(0).Level;
        }

        [Fact]
        public void StartReachesTheTitleScreenAndTheIntroSkipsWithAKey()
        {
            using (var d = new GameDriver())
            {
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
                    ToMainMenu(d);
                    // Exit Game is the last item: Up wraps to it from the first.
                    d.Press(Keys.Up);
                    d.Press(Keys.Enter);
                    Settle<MessageBox>(d);
                    d.Press(Keys.Escape);
                    Settle<Main>(d);
                    Assert.False(ProcyonContext.ShouldExit);
                    Assert.False(d.Window.Closed);

                    d.Press(Keys.Enter);
                    Settle<MessageBox>(d);
                    d.Press(Keys.Enter);
                    Assert.True(d.RunUntil(() => d.Window.Closed, 300), GameDriver.Stack());
                    Assert.True(ProcyonContext.ShouldExit);
                }
            }
            finally
            {
                ProcyonContext.ShouldExit = false;
            }
        }

        [Fact]
        public void PlayersAreCreatedChosenAndDeletedWithTheirFiles()
        {
            using (var d = new GameDriver())
            {
                ToMainMenu(d);
                d.Press(Keys.Enter);
                Settle<PlayerSelection>(d);
                d.Press(Keys.Enter);
                string name = NewName("Ann");
                CreatePlayer(d, name);
                Settle<PlayerSelection>(d);
                Assert.True(GameSettings.HasPlayer(name));
                Assert.True(File.Exists(SettingsFile(name)));
                Assert.Equal(name, PlayerManager.Player1.Gamertag);

                // Escape drops the joined player; joining again offers the existing names, with
                // this player preselected.
                d.Press(Keys.Escape);
                Assert.Null(PlayerManager.Player1);
                d.Press(Keys.Enter);
                Settle<PlayerNameSelect>(d);
                d.Press(Keys.Enter);
                Settle<PlayerSelection>(d);
                Assert.Equal(name, PlayerManager.Player1.Gamertag);

                // Tab is "Delete Player"; Enter answers Yes.
                d.Press(Keys.Escape);
                d.Press(Keys.Enter);
                Settle<PlayerNameSelect>(d);
                d.Press(Keys.Tab);
                Settle<MessageBox>(d);
                d.Press(Keys.Enter);
                Assert.True(d.RunUntil(() => !GameSettings.HasPlayer(name), 600), GameDriver.Stack());
                Assert.False(File.Exists(SettingsFile(name)));
                GameSettings.Read();
                Assert.False(GameSettings.HasPlayer(name));
            }
        }

        [Fact]
        public void LevelSelectStartsTheChosenStageAndDifficulty()
        {
            using (var d = new GameDriver())
            {
                string name = ToModeSelect(d);
                // Begin saved who played.
                GameSettings.Read();
                Assert.Equal(name, GameSettings.LastPlayer1);
                PlayerSettingsManager.GetSettings(PlayerManager.Player1).UnlockedLevel = 2;
                ToMode(d, 2);
                Settle<LevelSelect>(d);
                d.Press(Keys.Right);
                d.Press(Keys.Down);
                d.Press(Keys.Right);
                d.Press(Keys.Right);
                d.Press(Keys.Enter);

                Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(Level2Briefing)), 600), GameDriver.Stack());
                var level = LoadedLevel(d);
                Assert.Equal(2, level.LevelIndex);
                Assert.Equal(DifficultyLevel.Hard, level.Difficulty);
                Assert.Equal(LivesMode.Normal, level.LivesMode);
            }
        }

        [Fact]
        public void AttritionGoesThroughDifficultySelectToStageOne()
        {
            using (var d = new GameDriver())
            {
                ToModeSelect(d);
                ToMode(d, 4);
                Settle<DifficultySelect>(d);
                d.Press(Keys.Left);
                d.Press(Keys.Left);
                d.Press(Keys.Enter);

                var level = LoadedLevel(d);
                Assert.Equal(1, level.LevelIndex);
                Assert.Equal(DifficultyLevel.Easy, level.Difficulty);
                Assert.Equal(LivesMode.Attrition, level.LivesMode);
            }
        }

        [Fact]
        public void InstructionsSignInAndCyclePagesAndCreditsGoBack()
        {
            using (var d = new GameDriver())
            {
                ToMainMenu(d);
                d.Press(Keys.Down);
                d.Press(Keys.Down);
                d.Press(Keys.Enter);
                Settle<HelpOptions>(d);

                // Instructions asks who is reading first.
                d.Press(Keys.Enter);
                CreatePlayer(d, NewName("Help"));
                Settle<Instructions>(d);
                var page = typeof(Instructions).GetField("currentPage", BindingFlags.NonPublic | BindingFlags.Instance);
                var instructions = LayerManager.Top();
                // Left from the first page cycles round to the last; Right comes back.
                d.Press(Keys.Left);
                Assert.True(d.RunUntil(() => (int)page.GetValue(instructions) == 10, 300));
                d.Press(Keys.Right);
                Assert.True(d.RunUntil(() => (int)page.GetValue(instructions) == 0, 300));
                d.Press(Keys.Escape);
                Settle<HelpOptions>(d);

                d.Press(Keys.Down);
                d.Press(Keys.Down);
                d.Press(Keys.Down);
                d.Press(Keys.Enter);
                Settle<GenericHelpScreen>(d);
                Assert.True(LayerManager.Contains(typeof(DarkenMenuBackdrop)));
                d.Press(Keys.Back);
                Settle<HelpOptions>(d);
                Assert.False(LayerManager.Contains(typeof(GenericHelpScreen)));
            }
        }
    }
}
