using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DallaLio.Assets;
using DallaLio.Game;
using DallaLio.Game.Level;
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
        /// Presses the key until the condition holds (screens that take a press only once their
        /// real-time slide-in is over).
        /// </summary>
        static bool PressUntil(GameDriver d, Keys key, Func<bool> condition, int tries = 100)
        {
            for (int i = 0; i < tries && !condition(); i++)
            {
                d.Press(key);
                d.RunUntil(condition, 30);
                System.Threading.Thread.Sleep(10);
            }
            return condition();
        }

        static System.Collections.IList Items(MenuBase menu)
        {
            return (System.Collections.IList)typeof(MenuBase).GetField("menuItems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
        }

        static string Label(object item)
        {
            if (item is MenuButton)
                return ((MenuButton)item).text.DisplayText;
            if (item is MenuPivot)
                return (string)typeof(MenuPivot).GetField("title", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item);
            return null;
        }

        /// <summary>
        /// Moves the top menu's cursor down to the button or pivot with this label.
        /// </summary>
        static void MoveTo(GameDriver d, string label)
        {
            var menu = (MenuBase)LayerManager.Top();
            Assert.True(d.RunUntil(() => !menu.Transitioning), GameDriver.Stack());
            var items = Items(menu);
            int index = items.Cast<object>().ToList().FindIndex(it => Label(it) == label);
            Assert.True(index >= 0, label + " not in " + menu.GetType().Name);
            for (int i = 0; i < items.Count && menu.Selection != index; i++)
                d.Press(Keys.Down);
            Assert.Equal(index, menu.Selection);
        }

        static void Choose(GameDriver d, string button)
        {
            MoveTo(d, button);
            d.Press(Keys.Enter);
        }

        static void ToMainMenu(GameDriver d)
        {
            Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
            Assert.True(PressUntil(d, Keys.Enter, () => LayerManager.Top() is Main), GameDriver.Stack());
        }

        /// <summary>
        /// From a sign-in prompt: Create New Player, type a fresh name, Create.
        /// </summary>
        static void CreatePlayer(GameDriver d)
        {
            Assert.True(d.RunUntilTop<PlayerNameSelect>(), GameDriver.Stack());
            Choose(d, "Create New Player");
            Assert.True(d.RunUntil(() => LayerManager.Top() is PlayerNameEdit && !((MenuBase)LayerManager.Top()).Transitioning), GameDriver.Stack());
            d.Type("hd" + Guid.NewGuid().ToString("N").Substring(0, 8));
            d.Press(Keys.Enter);
        }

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
            Assert.StartsWith(objective, top.Objective);
            foreach (var b in buttons)
                Hold(d, b, true);
            d.RunUntil(() => !top.Objective.StartsWith(objective), 2000);
            foreach (var b in buttons)
                Hold(d, b, false);
            Assert.False(top.Objective.StartsWith(objective), objective + " not met");
        }

        static bool Settled<T>() where T : MenuBase
        {
            var menu = LayerManager.Top() as T;
            return menu != null && !menu.Transitioning;
        }

        /// <summary>
        /// Root menu -> Start New Game -> a new player (no tutorial) -> mode -> start, briefing
        /// skipped, until the stage card has gone; returns the running level.
        /// </summary>
        static Level StartGame(GameDriver d, string mode)
        {
            ToMainMenu(d);
            Choose(d, "Start New Game");
            Assert.True(d.RunUntil(() => Settled<PlayerSelection>()), GameDriver.Stack());
            d.Press(Keys.Enter);
            CreatePlayer(d);
            Assert.True(d.RunUntil(() => Settled<PlayerSelection>()), GameDriver.Stack());
            PlayerSettingsManager.GetSettings(PlayerManager.Player1).RunTutorial = false;
            d.Press(Keys.Enter);
            Assert.True(d.RunUntil(() => Settled<ModeSelect>()), GameDriver.Stack());
            Choose(d, mode);
            Assert.True(d.RunUntil(() => Settled<LevelSelect>() || Settled<DifficultySelect>()), GameDriver.Stack());
            d.Press(Keys.Enter);
            Assert.True(d.RunUntil(() => Settled<BriefingSkipMenu>(), 20000), GameDriver.Stack());
            d.Press(Keys.Enter);
            Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(GameLayer)) && !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
            return LayerManager.GetEntry<GameLayer>(0).Level;
        }

        /// <summary>
        /// Sound sources that are started and still have audio queued.
        /// </summary>
        static unsafe int Playing()
        {
            return XAudio2SourceVoice.Live.Count(v =>
            {
                XAUDIO2_VOICE_STATE state;
                v.GetState(&state);
                return v.IsStarted && state.BuffersQueued > 0;
            });
        }

        static bool PauseMenuUp()
        {
            return Settled<Main>() && LayerManager.Top().Prev is PauseMenuBackdrop;
        }

        [Fact]
        public void PauseMenuResumesRestartsAndEndsTheGame()
        {
            using (var d = new GameDriver())
            {
                var level = StartGame(d, "Standard Mode");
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
                Assert.NotEqual(pos, level.Players[0].Position);

                // Restart, confirmed: the same stage loads again.
                d.Press(Keys.Escape);
                Assert.True(d.RunUntil(PauseMenuUp), GameDriver.Stack());
                Choose(d, "Restart");
                Assert.True(d.RunUntil(() => Settled<MessageBox>()), GameDriver.Stack());
                d.Press(Keys.Enter);
                Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(GameLayer)) && LayerManager.GetEntry<GameLayer>(0).Level != level
                    && !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
                var again = LayerManager.GetEntry<GameLayer>(0).Level;
                Assert.Equal(level.LevelIndex, again.LevelIndex);
                Assert.Equal(level.LivesMode, again.LivesMode);

                // End Game, confirmed: back to the root menu with no game left.
                d.Press(Keys.Escape);
                Assert.True(d.RunUntil(PauseMenuUp), GameDriver.Stack());
                Choose(d, "End Game");
                Assert.True(d.RunUntil(() => Settled<MessageBox>()), GameDriver.Stack());
                d.Press(Keys.Enter);
                Assert.True(d.RunUntil(() => Settled<Main>() && LayerManager.Contains(typeof(MainMenuBackdrop))), GameDriver.Stack());
                Assert.False(LayerManager.Contains(typeof(GameLayer)), GameDriver.Stack());
            }
        }

        [Fact]
        public void HighScoreRegisteredAndListed()
        {
            using (var d = new GameDriver())
            {
                // No scores to begin with.
                SaveLocation.DeleteFile("HighScores");
                HighScores.Load();

                // Survival: one life; fire until the ship is shot down.
                var level = StartGame(d, "Survival Mode");
                var keys = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
                string name = PlayerManager.Player1.Gamertag;
                Hold(d, keys.BulletKey, true);
                Assert.True(d.RunUntil(() => Settled<GameOverScreen>(), 20000), GameDriver.Stack());
                Hold(d, keys.BulletKey, false);
                long score = level.Players[0].Score;
                Assert.True(score > 0);

                // Return to Menu, confirmed: the scores are saved on the way out.
                d.Press(Keys.Escape);
                Assert.True(d.RunUntil(() => Settled<MessageBox>()), GameDriver.Stack());
                d.Press(Keys.Enter);
                Assert.True(d.RunUntil(() => Settled<Main>() && LayerManager.Contains(typeof(MainMenuBackdrop))), GameDriver.Stack());

                // Read back from the file, as at the next start, then listed under Survival.
                HighScores.Load();
                Choose(d, "High Scores");
                Assert.True(d.RunUntil(() => Settled<HighScoreMenu>()), GameDriver.Stack());
                var rows = Items((MenuBase)LayerManager.Top()).OfType<HighScoreItem>().ToList();
                Assert.Equal("", rows[0].nameText.DisplayText);
                MoveTo(d, "Mode");
                d.Press(Keys.Right);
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
                ToMainMenu(d);
                Choose(d, "Help & Options");
                Assert.True(d.RunUntilTop<HelpOptions>(), GameDriver.Stack());
                Choose(d, "Play Quick Tutorial");
                CreatePlayer(d);
                Assert.True(d.RunUntil(() => LayerManager.Top() is TutorialObjective && !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
                var keys = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
                var top = (TutorialObjective)LayerManager.Top();
                // Each objective is met with its bound keys held until the next one shows.
                Objective(d, top, "Use %BU%", keys.BulletKey);
                Objective(d, top, "Use %BE%", keys.BeamKey);
                Objective(d, top, "Hold %PO% to", keys.ShieldKey);
                Objective(d, top, "Hold %PO% then use %BU%", keys.ShieldKey, keys.BulletKey);
                Objective(d, top, "Hold %PO% then use %BE%", keys.ShieldKey, keys.BeamKey);
                Objective(d, top, "Use %LI%", keys.LightningKey);
                Assert.Equal("", top.Objective);
                Assert.True(d.RunUntilTop<LevelFadeOutScreen>(3000), GameDriver.Stack());
                Assert.True(d.RunUntil(() => Settled<Main>() && LayerManager.Contains(typeof(MainMenuBackdrop))), GameDriver.Stack());
                Assert.False(LayerManager.Contains(typeof(GameLayer)), GameDriver.Stack());

                // The cleared tutorial flag was written to the player's file.
                PlayerSettingsManager.LoadPlayerSettings(PlayerManager.Player1, true);
                Assert.False(PlayerSettingsManager.GetSettings(PlayerManager.Player1).RunTutorial);
            }
        }
    }
}
