using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DallaLio.Game;
using DallaLio.Game.Components;
using DallaLio.Game.Enemies;
using DallaLio.Game.Entities;
using DallaLio.Layers;
using DallaLio.UI;
using DallaLio.UI.Briefings;
using DallaLio.UI.Menus;
using DallaLio.Utility;
using Procyon.Tests.Procyon;
using Xunit;
using Level = DallaLio.Game.Level.Level;

namespace Procyon.Tests.Jobs
{
    /// <summary>
    /// Starting and playing a level, driven from the title through the menus with the keyboard.
    /// </summary>
    public class PlayJobTests
    {
        const int Standard = 2;
        const int Attrition = 4;

        static bool Settled<T>() where T : MenuBase
        {
            var menu = LayerManager.Top() as T;
            return menu != null && !menu.Transitioning;
        }

        static T Settle<T>(GameDriver d) where T : MenuBase
        {
            Assert.True(RunUntilClock(d, () => Settled<T>(), 5000), typeof(T).Name + " not reached: " + GameDriver.Stack());
            return (T)LayerManager.Top();
        }

        /// <summary>
        /// For screens that move by the clock rather than by frames (StartScreen, menu slides).
        /// </summary>
        static bool RunUntilClock(GameDriver d, Func<bool> condition, int ms)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < ms)
            {
                d.Frame();
                Thread.Sleep(1);
            }
            return condition();
        }

        /// <summary>
        /// Title → main menu → Start New Game → a new named player → the mode → stage 1 (Normal)
        /// → Start Game, up to the loading screen. The player's saved settings play on the
        /// keyboard alone (arrows, A bullets, S beam) and skip the first-flight tutorial.
        /// </summary>
        static void StartStage1(GameDriver d, int mode)
        {
            Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
            d.Frames(10);
            d.Press(Keys.Enter);
            Assert.True(d.RunUntilTop<StartScreen>(600), GameDriver.Stack());
            Layer start = LayerManager.Top();
            var machine = typeof(StartScreen).GetField("machine", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(RunUntilClock(d, () => ((StateMachine)machine.GetValue(start)).State == "Nothing", 2000));
            d.Press(Keys.Enter);
            Settle<Main>(d);
            d.Press(Keys.Enter);
            Settle<PlayerSelection>(d);
            d.Press(Keys.Enter);
            Settle<PlayerNameSelect>(d);
            // Create New Player follows the name list when there is one.
            d.Press(Keys.Down);
            d.Press(Keys.Enter);
            Settle<PlayerNameEdit>(d);
            d.Type("Pl" + DateTime.Now.Ticks % 100000000);
            d.Press(Keys.Enter);
            Settle<PlayerSelection>(d);
            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            settings.MouseType = MouseType.None;
            settings.RunTutorial = false;
            PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player1);
            d.Press(Keys.Enter);
            var modes = Settle<ModeSelect>(d);
            for (int i = 0; i < 6 && modes.Selection != mode; i++)
                d.Press(Keys.Down);
            d.Press(Keys.Enter);
            Assert.True(RunUntilClock(d, () => Settled<LevelSelect>() || Settled<DifficultySelect>(), 5000), GameDriver.Stack());
            d.Press(Keys.Enter);
            Assert.True(d.RunUntilTop<LoadingScreen>(), GameDriver.Stack());
        }

        static Level PlayStage1(GameDriver d, int mode)
        {
            StartStage1(d, mode);
            Assert.True(RunUntilClock(d, () => Settled<BriefingSkipMenu>(), 10000), GameDriver.Stack());
            d.Press(Keys.Enter);
            Assert.True(d.RunUntilTop<LevelStartup>(300), GameDriver.Stack());
            return LayerManager.GetEntry<GameLayer>(0).Level;
        }

        [Fact]
        public void LoadingScreenBriefsTheStageAndContinueSkipsToTheLevel()
        {
            using (var d = new GameDriver())
            {
                StartStage1(d, Standard);
                Assert.Equal("Level1Briefing > LoadingScreen", GameDriver.Stack());
                var briefing = LayerManager.GetEntry<Level1Briefing>(0);

                Assert.True(RunUntilClock(d, () => Settled<BriefingSkipMenu>(), 10000), GameDriver.Stack());
                Assert.False(briefing.Done);
                d.Press(Keys.Enter);

                // The briefing alone runs for over 900 ticks.
                Assert.True(d.RunUntilTop<LevelStartup>(300), GameDriver.Stack());
                Assert.True(briefing.Done);
                Assert.Equal("GameLayer > MainHud > LevelStartup", GameDriver.Stack());
                Level level = LayerManager.GetEntry<GameLayer>(0).Level;
                Assert.Equal("Procyon's First Flight", level.Name);
                Assert.Equal(LivesMode.Normal, level.LivesMode);
            }
        }

        [Fact]
        public void ShipMovesFiresBulletsAndBeamAndAKillRaisesTheScore()
        {
            using (var d = new GameDriver())
            {
                Level level = PlayStage1(d, Standard);
                Player ship = level.Players[0];
                // The ship flies in under the stage card.
                Assert.True(d.RunUntil(() => !(LayerManager.Top() is LevelStartup), 600), GameDriver.Stack());

                float x = ship.Position.X, y = ship.Position.Y;
                d.KeyDown(Keys.Right);
                d.KeyDown(Keys.Up);
                d.Frames(20);
                d.KeyUp(Keys.Right);
                d.KeyUp(Keys.Up);
                Assert.True(ship.Position.X > x && ship.Position.Y > y, ship.Position.X + "," + ship.Position.Y);

                d.KeyDown(Keys.S);
                Assert.True(d.RunUntil(() => ship.BendyBeam.Active, 60));
                d.KeyUp(Keys.S);

                d.KeyDown(Keys.A);
                Assert.True(d.RunUntil(() => ship.Statistics.BulletsFired > 0, 30));
                Assert.True(d.RunUntil(() => ship.Statistics.LevelEnemiesKilled > 0, 3000), GameDriver.Stack());
                d.KeyUp(Keys.A);
                Assert.True(ship.Score > 0);
            }
        }

        [Fact]
        public void HitsTakeLivesAndAtNoneGameOverRetriesTheLevel()
        {
            using (var d = new GameDriver())
            {
                // The ship sits still under fire.
                Level level = PlayStage1(d, Standard);
                Assert.Equal(5, level.Lives1);
                Assert.True(d.RunUntil(() => level.Lives1 < 5, 5000), GameDriver.Stack());
                Assert.Equal(4, level.Lives1);
                Assert.True(d.RunUntilTop<GameOverScreen>(10000), GameDriver.Stack());
                Assert.Equal(0, level.Lives1);

                // The middle button: Retry Level.
                Settle<GameOverScreen>(d);
                d.Press(Keys.Enter);
                Assert.True(d.RunUntilTop<LevelStartup>(3000), GameDriver.Stack());
                Assert.Equal("GameLayer > MainHud > LevelStartup", GameDriver.Stack());
                Level retry = LayerManager.GetEntry<GameLayer>(0).Level;
                Assert.NotSame(level, retry);
                Assert.Equal(1, retry.LevelIndex);
                Assert.Equal(5, retry.Lives1);
            }
        }

        [Fact]
        public void AttritionContinuesToTheNextStageWithALifeMoreAndTheScore()
        {
            using (var d = new GameDriver())
            {
                Level level = PlayStage1(d, Attrition);
                var live = (OrderlessList<IEnemy>)typeof(Level).GetField("liveEnemies", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(level);
                Player ship = level.Players[0];
                // Bullets held; once the boss is up, the ship keeps in line with it, as invulnerable
                // as after a respawn (no points then), so the fight can't end in a game over.
                d.KeyDown(Keys.A);
                Keys held = Keys.None;
                for (int f = 0; f < 20000 && !(LayerManager.Top() is LevelEndScreen); f++)
                {
                    d.Frame();
                    Keys want = Keys.None;
                    for (int i = 0; i < live.Length; i++)
                    {
                        var boss = live[i] as Boss1;
                        if (boss != null)
                        {
                            ship.Invulnerable = true;
                            float dy = boss.GetFirstComponent<Positionable>().Position.Y - ship.Position.Y;
                            want = dy > 0.5f ? Keys.Up : dy < -0.5f ? Keys.Down : Keys.None;
                        }
                    }
                    if (want != held)
                    {
                        if (held != Keys.None) d.KeyUp(held);
                        if (want != Keys.None) d.KeyDown(want);
                        held = want;
                    }
                }
                d.KeyUp(Keys.A);
                if (held != Keys.None) d.KeyUp(held);
                Assert.True(LayerManager.Top() is LevelEndScreen, GameDriver.Stack());
                int lives = level.Lives1;
                long score = ship.Score;
                Assert.True(score > 0);

                Settle<LevelEndScreen>(d);
                d.Press(Keys.Enter);
                Assert.True(d.RunUntilTop<LevelStartup>(3000), GameDriver.Stack());
                Level next = LayerManager.GetEntry<GameLayer>(0).Level;
                Assert.Equal(2, next.LevelIndex);
                Assert.Equal(lives + 1, next.Lives1);
                Assert.Equal(score, next.Players[0].Score);
            }
        }
    }
}
