using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DallaLio.Game;
using DallaLio.Game.Components;
using DallaLio.Game.Enemies;
using DallaLio.Layers;
using DallaLio.UI;
using DallaLio.UI.Menus;
using DallaLio.Utility;
using Procyon.Tests.Procyon;
using Xunit;
using Level = DallaLio.Game.Level.Level;

namespace Procyon.Tests.Jobs
{
    /// <summary>
    /// Each stage played to its end from the title, through the menus, with the keyboard: its
    /// enemies, the gate before its boss, the boss (its HUD) and the boss's death, which ends the
    /// level in the LevelEndScreen. The boss dies by the ship's bullets, the ship kept in line
    /// with it.
    /// </summary>
    public class LevelJobTests
    {
        const int Standard = 2, Practice = 3;

        static readonly FieldInfo LiveEnemies = typeof(Level).GetField("liveEnemies", BindingFlags.NonPublic | BindingFlags.Instance);

        static readonly FieldInfo BossEnding = typeof(Boss5).GetField("ending", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo EndingCue = typeof(Boss5Ending).GetField("cue", BindingFlags.NonPublic | BindingFlags.Instance);

        static bool RunUntilClock(GameDriver d, Func<bool> condition, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < ms)
            {
                d.Frame();
                Thread.Sleep(1);
            }
            return condition();
        }

        static T Settle<T>(GameDriver d) where T : MenuBase
        {
            Assert.True(RunUntilClock(d, () => LayerManager.Top() is T && !((T)LayerManager.Top()).Transitioning), typeof(T).Name + " not reached: " + GameDriver.Stack());
            return (T)LayerManager.Top();
        }

        static void Choose(GameDriver d, MenuBase menu, int selection)
        {
            for (int i = 0; i < 6 && menu.Selection != selection; i++)
                d.Press(Keys.Down);
            d.Press(Keys.Enter);
        }

        /// <summary>
        /// A new player (keyboard only, tutorial done, every stage unlocked, the stage as the last
        /// one played, so LevelSelect offers it) starts the stage in the mode.
        /// </summary>
        static Level StartStage(GameDriver d, int stage, int mode)
        {
            Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
            d.Frames(10);
            d.Press(Keys.Enter);
            Assert.True(d.RunUntilTop<StartScreen>(600), GameDriver.Stack());
            Assert.True(RunUntilClock(d, () => { d.Press(Keys.Enter); return LayerManager.Top() is Main; }), GameDriver.Stack());
            Settle<Main>(d);
            d.Press(Keys.Enter);
            Settle<PlayerSelection>(d);
            d.Press(Keys.Enter);
            Choose(d, Settle<PlayerNameSelect>(d), GameSettings.PlayerNames.Any() ? 2 : 1);
            Settle<PlayerNameEdit>(d);
            d.Type("Lv" + DateTime.Now.Ticks % 100000000);
            d.Press(Keys.Enter);
            Settle<PlayerSelection>(d);
            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            settings.MouseType = MouseType.None;
            settings.RunTutorial = false;
            settings.UnlockedLevel = 5;
            settings.LastSPPlayedLevel = stage;
            d.Press(Keys.Enter);
            Choose(d, Settle<ModeSelect>(d), mode);
            Settle<LevelSelect>(d);
            d.Press(Keys.Enter);
            Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(GameLayer)), 20000), GameDriver.Stack());
            return LayerManager.GetEntry<GameLayer>(0).Level;
        }

        class Fight
        {
            public ComponentEnemy Boss;
            public bool OthersGoneAtBoss, BossHudShown, EndingShown;
        }

        /// <summary>
        /// Plays with the bullets (A) held, the ship steered up or down in line with the boss once it
        /// is there, until the level ends. Skips the ending with Enter (its A button).
        /// </summary>
        static Fight PlayToLevelEnd(GameDriver d, Level level, int stage)
        {
            var fight = new Fight();
            Keys held = Keys.None;
            d.KeyDown(Keys.A);
            for (int f = 0; f < 40000 && !LayerManager.Contains(typeof(LevelEndScreen)); f++)
            {
                // Standard mode (the only one with the ending) has lives: the ship stays as
                // invulnerable as while respawning, so the long fight can't end in a game over.
                if (level.LivesMode == LivesMode.Normal)
                    level.Players[0].Invulnerable = true;
                d.Frame();

                var live = (OrderlessList<IEnemy>)LiveEnemies.GetValue(level);
                IEnemy[] enemies = Enumerable.Range(0, live.Length).Select(i => live[i]).ToArray();
                var boss = enemies.FirstOrDefault(e => e.GetType().Name == "Boss" + stage) as ComponentEnemy;
                if (boss != null && fight.Boss == null)
                {
                    fight.Boss = boss;
                    fight.OthersGoneAtBoss = enemies.All(e => e.GetType().Name.StartsWith("Boss"))
                        && level.Players[0].Statistics.LevelEnemiesKilled + level.Players[0].Statistics.LevelEnemiesLost > 0;
                }
                fight.BossHudShown |= boss != null && LayerManager.Contains(typeof(BossHud));

                Keys want = Keys.None;
                if (boss != null)
                {
                    float dy = boss.GetFirstComponent<Positionable>().Position.Y - level.Players[0].Position.Y;
                    want = dy > 0.5f ? Keys.Up : dy < -0.5f ? Keys.Down : Keys.None;
                }
                if (want != held)
                {
                    if (held != Keys.None)
                        d.KeyUp(held);
                    if (want != Keys.None)
                        d.KeyDown(want);
                    held = want;
                }

                // Skip stops the narration's cue, so it is pressed once that plays: earlier, the
                // first commit's Boss5Ending hands StopCue a null cue (reported, not mended here).
                var skip = LayerManager.Top() as Boss5Skip;
                if (skip != null && !skip.Transitioning && EndingCue.GetValue(BossEnding.GetValue(boss)) != null)
                {
                    fight.EndingShown = LayerManager.Contains(typeof(Boss5Sub)) && !level.CanPause;
                    d.Press(Keys.Enter);
                }
            }
            Assert.True(LayerManager.Top() is LevelEndScreen, GameDriver.Stack());
            return fight;
        }

        [Fact]
        public void ABossFightEndsInTheLevelEndScreen()
        {
            using (var d = new GameDriver())
            {
                Level level = StartStage(d, 1, Practice);
                Fight fight = PlayToLevelEnd(d, level, 1);

                Assert.True(fight.BossHudShown);
                // Killed: its damage model took it to zero.
                Assert.True(fight.Boss.Killed);
                Assert.IsType<Boss1>(fight.Boss);
            }
        }

        /// <summary>
        /// Every boss is different code. Level5's boss goes on to the ending (subtitles, Skip, no
        /// pausing) before the level ends, in Standard mode only: in Practice it ends the level at
        /// once.
        /// </summary>
        [Theory]
        [InlineData(2, Practice)]
        [InlineData(3, Practice)]
        [InlineData(4, Practice)]
        [InlineData(5, Standard)]
        public void EachStagePlaysItsEnemiesAndGateToItsBossWhoseDeathEndsIt(int stage, int mode)
        {
            using (var d = new GameDriver())
            {
                Level level = StartStage(d, stage, mode);
                Assert.Equal(Level.Names[stage - 1], level.Name);
                Fight fight = PlayToLevelEnd(d, level, stage);

                Assert.NotNull(fight.Boss);
                Assert.True(fight.OthersGoneAtBoss);
                Assert.True(fight.BossHudShown);
                Assert.False(fight.Boss.Active);
                Assert.Equal(stage == 5, fight.EndingShown);
            }
        }
    }
}
