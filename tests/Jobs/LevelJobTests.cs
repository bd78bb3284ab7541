using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DallaLio.Game.Components;
using DallaLio.Game.Enemies;
using DallaLio.Layers;
using DallaLio.UI;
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
        static readonly FieldInfo BossEnding = typeof(Boss5).GetField("ending", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo EndingCue = typeof(Boss5Ending).GetField("cue", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Every boss is different code. Level5's boss goes on to the ending (subtitles, Skip, no
        /// pausing) before the level ends, in Standard mode only: in Practice it ends the level at
        /// once. (Stage 1's boss is fought in PlayJobTests' Attrition test.)
        /// </summary>
        [Theory]
        [InlineData(2, "Practice Mode")]
        [InlineData(3, "Practice Mode")]
        [InlineData(4, "Practice Mode")]
        [InlineData(5, "Standard Mode")]
        public void EachStagePlaysItsEnemiesAndGateToItsBossWhoseDeathEndsIt(int stage, string mode)
        {
            using (var d = new GameDriver())
            {
                // A new player with every stage unlocked and this one as the last played, so
                // LevelSelect offers it.
                d.ToMainMenu();
                d.JoinAsNewPlayer("Lv");
                GameDriver.KeyboardPlayerWithoutTutorial(5).LastSPPlayedLevel = stage;
                d.BeginMode(mode);
                d.Press(Keys.Enter);
                Level level = d.SkipToPlay();
                Assert.Equal(Level.Names[stage - 1], level.Name);

                ComponentEnemy boss = null;
                bool othersGoneAtBoss = false, bossHudShown = false, endingShown = false;
                d.PlayToLevelEnd(level, "Boss" + stage, live =>
                {
                    if (live != null && boss == null)
                    {
                        boss = live;
                        othersGoneAtBoss = GameDriver.LiveEnemies(level).All(e => e.GetType().Name.StartsWith("Boss"))
                            && level.Players[0].Statistics.LevelEnemiesKilled + level.Players[0].Statistics.LevelEnemiesLost > 0;
                    }
                    bossHudShown |= live != null && LayerManager.Contains(typeof(BossHud));
                    // Skip is pressed once the narration plays, with its subtitles up.
                    var skip = LayerManager.Top() as Boss5Skip;
                    if (skip != null && !skip.Transitioning && EndingCue.GetValue(BossEnding.GetValue(boss)) != null)
                    {
                        endingShown = LayerManager.Contains(typeof(Boss5Sub)) && !level.CanPause;
                        d.Press(Keys.Enter);
                    }
                });

                Assert.NotNull(boss);
                Assert.True(othersGoneAtBoss);
                Assert.True(bossHudShown);
                Assert.False(boss.Active);
                Assert.Equal(stage == 5, endingShown);
            }
        }
    }
}
