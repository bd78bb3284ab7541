/*
 * Builds the stage-complete overlay: it registers the finished run as a high score and writes
 * scores and player settings before any input is taken. The constructor lays out a header and six
 * stat rows, then slides the title in. When that slide ends, UpdatePositions reveals the rows one
 * by one as time builds up each frame. Button callbacks only set the select and buttonPressed
 * flags, and TickInternal acts on them once no transition is running, with preparing making sure
 * this happens once; continuing pops every layer at once, while returning to the menu is put off
 * to a later tick through shouldGoBack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProcyonPlatform.Math;
using DallaLio.UI.Menus;
using DallaLio.Layers;
using DallaLio.Game;
using ProcyonPlatform;
using DallaLio.Link;
using DallaLio.Game.Level;

namespace DallaLio.UI
{
    /// <summary>
    /// Stage-complete screen: registers the score, shows per-player and combined stats that slide
    /// in one by one, saves data, then continues, restarts, or returns to the menu.
    /// </summary>
    public class LevelEndScreen : MenuBase
    {
        private ILoader content;
        OnLevelEndNext levelEndNext;
        OnLevelEndRetry levelEndRetry;
        OnLevelEndCancel levelEndCancel;
        TitleLayer titleLayer;

        /// <summary>
        /// Stays false until the title has finished sliding to the top, so no stat row starts
        /// before then.
        /// </summary>
        bool beginStats;

        /// <summary>
        /// Holds the rows in the order AddStat added them; UpdatePositions reveals them by this
        /// index.
        /// </summary>
        List<PlayerStatistic> stats = new List<PlayerStatistic>();

        bool backing = true;

        /// <summary>
        /// One-based place returned by RegisterHighScore, or -1 when no entry was made; only the
        /// value 1 turns on the first-place highlight.
        /// </summary>
        int scorePosition = -1;

        PlayerStatistics p1;
        PlayerStatistics p2;

        bool justOne;

        DifficultyLevel difficulty;
        LivesMode livesMode;
        int levelIndex;

        public LevelEndScreen(IRenderer renderer, ILoader content, IFont font, DifficultyLevel difficulty, LivesMode livesMode, int levelIndex, OnLevelEndNext levelEndNext, OnLevelEndRetry levelEndRetry, OnLevelEndCancel levelEndCancel, PlayerStatistics p1, PlayerStatistics p2, int totalEnemies)
            : base(renderer, null, font, PlayerManager.Player1.Controller, false, false)
        {
            this.p1 = p1;
            this.p2 = p2;

            // Local only: it decides whether HighScores.Save runs at the end of the constructor,
            // and every branch below assigns it.
            bool updatedScores;

            // Survival and Attrition register a score only from level index 5 on; Normal and
            // others register on every stage.
            if (levelIndex >= 5 || (livesMode != LivesMode.Survival && livesMode != LivesMode.Attrition))
            {
                if (p2 != null)
                {
                    // Two players are registered as one team entry with summed score and lives
                    // lost.
                    scorePosition = HighScores.RegisterHighScore(p1.PlayerName, p2.PlayerName, p1.Score + p2.Score, p1.LivesLost + p2.LivesLost, difficulty, livesMode, levelIndex);
                    updatedScores = scorePosition != -1;
                }
                else
                {
                    scorePosition = HighScores.RegisterHighScore(p1.PlayerName, p1.Score, p1.LivesLost, difficulty, livesMode, levelIndex);
                    updatedScores = scorePosition != -1;
                }
            }
            else
            {
                scorePosition = -1;
                updatedScores = false;
            }

            this.difficulty = difficulty;
            this.livesMode = livesMode;
            this.levelIndex = levelIndex;

            // justOne selects the single-player stat layout.
            justOne = p2 == null;

            this.content = content;
            this.levelEndNext = levelEndNext;
            this.levelEndRetry = levelEndRetry;
            this.levelEndCancel = levelEndCancel;

            MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Pause);
            titleLayer = new TitleLayer(renderer, content, TitlePosition.OffTop, "Stage Complete!");
            LayerManager.Push(titleLayer);
            // Slides the title from off the top to the top with a duration of 30; its completion
            // callback is what starts the stat reveal.
            titleLayer.Transition(TitlePosition.Top, new TitleLayer.DoneTransitioningDelegate(delegate()
            {
                beginStats = true;
            }), 30);

            // In Normal mode the main button is labelled Restart and calls the retry callback;
            // other modes continue to the next level.
            if (livesMode == LivesMode.Normal)
                SetButtonText("", null, "Restart", new Action(ContinueCallback), "Return to Menu", new Action(ReturnCallback));
            else
                SetButtonText("", null, "Continue", new Action(ContinueCallback), "Return to Menu", new Action(ReturnCallback));

            // A blank title sits as a spacer above the header row.
            AddTitle(" ", 1.25f);

            if (p2 != null)
            {
                AddMenuItem(new LevelEndHeader(renderer, content, font, p1.GamerPicture, p2.GamerPicture, true));

                // Team totals fill the third column; with scores 1200 and 800 the combined score
                // reads 000,002,000 where commas group digits.
                long totalScore = p1.Score + p2.Score;

                int kills = p1.Kills + p2.Kills;
                int shields = p1.ShieldsUsed + p2.ShieldsUsed;
                int bullets = p1.BulletsDestroyed + p2.BulletsDestroyed;
                int livesLost = p1.LivesLost + p2.LivesLost;

                AddStat(font, "Score", string.Format("{0:000,000,000}", p1.Score), string.Format("{0:000,000,000}", p2.Score), string.Format("{0:000,000,000}", totalScore), -1);
                // Two-player rows put the combined value in column 2, so a first-place highlight
                // points there; single-player uses column 0.
                AddStat(font, "Rank", "", "", HighScores.NumberToRank(scorePosition), scorePosition == 1 ? 2 : -1);
                AddStat(font, "Kills", p1.Kills.ToString(), p2.Kills.ToString(), kills.ToString(), -1);
                AddStat(font, "Shields Used", p1.ShieldsUsed.ToString(), p2.ShieldsUsed.ToString(), shields.ToString(), -1);
                AddStat(font, "Bullets Blocked", p1.BulletsDestroyed.ToString(), p2.BulletsDestroyed.ToString(), bullets.ToString(), -1);
                AddStat(font, "Lives Lost", p1.LivesLost.ToString(), p2.LivesLost.ToString(), livesLost.ToString(), -1);
            }
            else
            {
                // Single player passes player one's picture in the second slot and puts each value
                // in the middle column, leaving the outer columns empty.
                AddMenuItem(new LevelEndHeader(renderer, content, font, null, p1.GamerPicture, false));
                AddStat(font, "Score", "", string.Format("{0:000,000,000}", p1.Score), "", -1);
                AddStat(font, "Rank", "", HighScores.NumberToRank(scorePosition), "", scorePosition == 1 ? 0 : -1);
                AddStat(font, "Kills", "", p1.Kills.ToString(), "", -1);
                AddStat(font, "Shields Used", "", p1.ShieldsUsed.ToString(), "", -1);
                AddStat(font, "Bullets Blocked", "", p1.BulletsDestroyed.ToString(), "", -1);
                AddStat(font, "Lives Lost", "", p1.LivesLost.ToString(), "", -1);
            }

            // Scores and player settings are written as soon as the screen opens, not when a
            // button is pressed.
            bool shouldWriteScores = true;
            if (!updatedScores)
                shouldWriteScores = false;

            PlayerInfo player1 = PlayerManager.Player1;
            PlayerInfo player2 = PlayerManager.Player2;

            // The null check comes first, so a missing player never reaches
            // ShouldWritePlayerSettings.
            bool shouldWrite1 = player1 != null && PlayerSettingsManager.ShouldWritePlayerSettings(player1);
            bool shouldWrite2 = player2 != null && PlayerSettingsManager.ShouldWritePlayerSettings(player2);

            // Nothing is written when there is no new score and neither player's settings need
            // saving.
            if (shouldWriteScores || shouldWrite1 || shouldWrite2)
            {
                WriteSavedData(shouldWriteScores, shouldWrite1, shouldWrite2);
            }
        }

        /// <summary>
        /// Time added up since the title arrived; only its whole part is compared between ticks.
        /// </summary>
        float t;

        private void UpdatePositions(float dt)
        {
            if (beginStats)
            {
                int whereIWas = (int)t;
                t += dt;
                int seconds = (int)t;
                if (whereIWas != seconds)
                {
                    // Every 4 seconds of t one more stat row starts its transition: 4 shows row 0,
                    // 8 row 1, and so on until rows run out.
                    if ((seconds % 4) == 0)
                    {
                        // Worked value: when t crosses 12 the index is 2, the third row; with six
                        // rows the last one starts at 24, and the bound check ignores later
                        // multiples.
                        int index = seconds / 4 - 1;
                        if (index < stats.Count)
                            stats[index].StartTransition();
                    }
                }
            }
        }

        private void AddStat(IFont font, string label, string leftValue, string middleValue, string rightValue, int hilight)
        {
            // StartTransition is not called here; UpdatePositions starts each row later, on its
            // own schedule.
            PlayerStatistic p = new PlayerStatistic(renderer, content, font, label, leftValue, middleValue, rightValue, hilight, backing, justOne);
            backing = !backing;
            AddMenuItem(p);
            stats.Add(p);
        }
        /// <summary>
        /// True for the continue or restart button and false for a confirmed return to the menu; it
        /// is read only when buttonPressed is handled.
        /// </summary>
        private bool select;

        /// <summary>
        /// Only records the choice; the level change happens in TickInternal once transitions have
        /// finished.
        /// </summary>
        private void ContinueCallback()
        {
            if (preparing) return;
            select = true;
            buttonPressed = true;
        }

        private void ReturnCallback()
        {
            // Only this version blocks the menu prompt once preparing is set.
            if (preparing) return;
            MessageBox message = new MessageBox(this, renderer, content, font, controller, "Are you sure you want to return to the menu?", MessageType.YesNo);
            // Runs only when the box's A button is chosen; dismissing the box leaves both flags as
            // they were.
            message.AButtonPressed = new MessageBoxSelection(delegate()
            {
                select = false;
                buttonPressed = true;
            });
            SubMenu(message);
        }

        private bool shouldGoBack;

        /// <summary>
        /// Set once a choice is acted on and never cleared, so later callbacks and ticks cannot
        /// start a second level change.
        /// </summary>
        bool preparing;

        bool buttonPressed;

        protected override void TickInternal(float dt)
        {
            // Choices wait until no transition is running, so a press made during an animation is
            // held until it ends.
            if (!transitioning)
            {
                if (shouldGoBack)
                {
                    // The whole stack is cleared so the cancel callback starts from no layers; the
                    // early return then skips UpdatePositions and the base tick.
                    while (LayerManager.Top() != null)
                        LayerManager.Pop();
                    levelEndCancel.Invoke(font);
                    return;
                }
                else
                {
                    if (!preparing)
                    {
                        if (buttonPressed)
                        {
                            // Set before acting, so a choice whose handling takes several ticks is
                            // still handled only once.
                            preparing = true;

                            if (select)
                            {
                                HandleNextLevel();
                            }
                            else
                            {
                                // Only sets shouldGoBack; the menu is left on a later tick by the
                                // branch above.
                                HandleReturnToMenu();
                            }
                        }
                    }
                }
            }
            // Runs every tick, even while a transition is running, so the rows keep revealing
            // during other animations.
            UpdatePositions(dt);
            base.TickInternal(dt);
        }

        private void HandleNextLevel()
        {
            // Every layer is popped first so the next stage begins on an empty stack.
            while (LayerManager.Top() != null)
                LayerManager.Pop();
            // Normal mode replays through the retry callback; other modes move on to the next
            // stage.
            if (livesMode == LivesMode.Normal)
                levelEndRetry.Invoke(font);
            else
                levelEndNext.Invoke(font);

        }

        private void HandleReturnToMenu()
        {
            shouldGoBack = true;
        }

        /// <summary>
        /// Writes in a fixed order, scores first, then player one, then player two; each flag acts
        /// on its own.
        /// </summary>
        private void WriteSavedData(bool shouldWriteScores, bool shouldWrite1, bool shouldWrite2)
        {
            if (shouldWriteScores)
                HighScores.Save();
            if (shouldWrite1)
                PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player1);
            if (shouldWrite2)
                PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player2);
        }
    }
}
