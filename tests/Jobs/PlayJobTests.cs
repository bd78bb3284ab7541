/*
 * Boots the game in a GameDriver, walks from the title through the menus with simulated key
 * presses, and advances frames until a condition holds or a layer reaches the top. It then checks
 * the layer stack and the Level the run created. GameDriver.Stack() serves twice: as the expected
 * stack text, listed bottom to top with the top layer last, and as each wait's failure message, so
 * a timeout shows where the game stopped. Each test owns its driver through a using block, which
 * disposes it even when an assert throws.
 */
using System.Windows.Forms;
using DallaLio.Game;
using DallaLio.Game.Components;
using DallaLio.Game.Enemies;
using DallaLio.Game.Entities;
using DallaLio.Layers;
using DallaLio.UI;
using DallaLio.UI.Briefings;
using DallaLio.UI.Menus;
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
        [Fact]
        public void LoadingScreenBriefsTheStageAndContinueSkipsToTheLevel()
        {
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                d.JoinAsNewPlayer("Pl");
                // A static call on the class, not on this driver, placed between the join and the
                // mode choice, as in the Attrition test.
                GameDriver.KeyboardPlayerWithoutTutorial();
                d.BeginMode("Standard Mode");
                d.Press(Keys.Enter);
                Assert.True(d.RunUntilTop<LoadingScreen>(), GameDriver.Stack());
                // The briefing lies under the loading screen, so it is already on the stack before
                // the skip menu appears.
                Assert.Equal("Level1Briefing > LoadingScreen", GameDriver.Stack());
                // Kept by reference so that Done can still be read after the briefing leaves the
                // stack.
                var briefing = LayerManager.GetEntry<Level1Briefing>(0);

                Assert.True(d.RunUntilClock(GameDriver.Settled<BriefingSkipMenu>, 10000), GameDriver.Stack());
                // Not done yet, so the Done checked after Enter comes from the skip and not from
                // the briefing running out.
                Assert.False(briefing.Done);
                d.Press(Keys.Enter);

                // The briefing alone runs for over 900 ticks.
                Assert.True(d.RunUntilTop<LevelStartup>(300), GameDriver.Stack());
                Assert.True(briefing.Done);
                // Both the briefing and the loading screen are gone, and LevelStartup now sits on
                // the game layer and its HUD.
                Assert.Equal("GameLayer > MainHud > LevelStartup", GameDriver.Stack());
                Level level = GameDriver.CurrentLevel;
                Assert.Equal("Procyon's First Flight", level.Name);
                Assert.Equal(LivesMode.Normal, level.LivesMode);
            }
        }

        [Fact]
        public void ShipMovesFiresBulletsAndBeamAndAKillRaisesTheScore()
        {
            using (var d = new GameDriver())
            {
                Player ship = d.StartNewKeyboardGame("Standard Mode").Players[0];

                // The start position, compared after 20 frames with Right and Up held together;
                // the assert expects both X and Y to grow, so Up raises Y.
                float x = ship.Position.X, y = ship.Position.Y;
                d.KeyDown(Keys.Right);
                d.KeyDown(Keys.Up);
                d.Frames(20);
                d.KeyUp(Keys.Right);
                d.KeyUp(Keys.Up);
                Assert.True(ship.Position.X > x && ship.Position.Y > y, ship.Position.X + "," + ship.Position.Y);

                d.KeyDown(Keys.S);
                // The beam key is held until the beam turns active, at most 60 frames, and is
                // released before the bullet check.
                Assert.True(d.RunUntil(() => ship.BendyBeam.Active, 60));
                d.KeyUp(Keys.S);

                d.KeyDown(Keys.A);
                Assert.True(d.RunUntil(() => ship.Statistics.BulletsFired > 0, 30));
                // A stays held through both waits, so shots keep going out for up to 3000 frames
                // until the first enemy dies.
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
                Level level = d.StartNewKeyboardGame("Standard Mode");
                Assert.Equal(5, level.Lives1);
                // Sitting still, the first loss must come within 5000 frames, and it removes
                // exactly one life.
                Assert.True(d.RunUntil(() => level.Lives1 < 5, 5000), GameDriver.Stack());
                Assert.Equal(4, level.Lives1);
                // With no keys pressed, play goes on until the lives reach zero and the game-over
                // screen is on top.
                Assert.True(d.RunUntilTop<GameOverScreen>(10000), GameDriver.Stack());
                Assert.Equal(0, level.Lives1);

                // The middle button: Retry Level.
                d.Settle<GameOverScreen>();
                d.Press(Keys.Enter);
                Assert.True(d.RunUntilTop<LevelStartup>(3000), GameDriver.Stack());
                Assert.Equal("GameLayer > MainHud > LevelStartup", GameDriver.Stack());
                Level retry = GameDriver.CurrentLevel;
                // Retry builds a new Level object instead of reusing the lost one; it restarts at
                // stage index 1 with the lives back at five.
                Assert.NotSame(level, retry);
                Assert.Equal(1, retry.LevelIndex);
                Assert.Equal(5, retry.Lives1);
            }
        }

        /// <summary>
        /// Attrition leads through the difficulty select to stage 1, whose boss fight ends in the
        /// level-end screen; its Continue starts stage 2 with the run's lives and score.
        /// </summary>
        [Fact]
        public void AttritionContinuesToTheNextStageWithALifeMoreAndTheScore()
        {
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                d.JoinAsNewPlayer("Pl");
                GameDriver.KeyboardPlayerWithoutTutorial();
                d.BeginMode("Attrition Mode");
                d.Settle<DifficultySelect>();
                // Two Left presses move the selection to Easy, as the difficulty assert below
                // confirms.
                d.Press(Keys.Left);
                d.Press(Keys.Left);
                d.Press(Keys.Enter);
                Level level = d.SkipToPlay();
                Assert.Equal(1, level.LevelIndex);
                Assert.Equal(DifficultyLevel.Easy, level.Difficulty);
                Assert.Equal(LivesMode.Attrition, level.LivesMode);

                ComponentEnemy boss = null;
                bool bossHudShown = false;
                d.PlayToLevelEnd(level, "Boss1", live =>
                {
                    // The callback receives either an enemy or null. The `??` keeps the last one
                    // seen, so the reference survives the calls after the boss's death. The flag
                    // ORs in every call made while an enemy was passed and the BossHud layer was
                    // present.
                    boss = live ?? boss;
                    bossHudShown |= live != null && LayerManager.Contains(typeof(BossHud));
                });
                // An exact type check: the kept enemy must be Boss1 itself.
                Assert.IsType<Boss1>(boss);
                // Killed: its damage model took it to zero.
                Assert.True(boss.Killed);
                Assert.True(bossHudShown);
                // Lives and score are read at the level end, before Continue builds the next
                // Level.
                int lives = level.Lives1;
                long score = level.Players[0].Score;
                Assert.True(score > 0);

                d.Settle<LevelEndScreen>();
                d.Press(Keys.Enter);
                Assert.True(d.RunUntilTop<LevelStartup>(3000), GameDriver.Stack());
                Level next = GameDriver.CurrentLevel;
                Assert.Equal(2, next.LevelIndex);
                // Attrition adds one life when moving to stage 2, and the score carries over
                // unchanged.
                Assert.Equal(lives + 1, next.Lives1);
                Assert.Equal(score, next.Players[0].Score);
            }
        }
    }
}
