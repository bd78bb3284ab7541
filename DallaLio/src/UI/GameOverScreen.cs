/*
 * Shows the game-over menu after a run ends. In Survival and Attrition it first registers player
 * one's score in the high-score table and lists the final score and rank. A title layer slides in
 * from the top, and its completion callback starts a timer that spells out "Game Over" letter by
 * letter with explosion sounds. The button callbacks only set flags. TickInternal acts on them
 * once the menu is not transitioning: it saves high scores if a rank was earned, then either pops
 * every layer and invokes the retry or practice delegate, or sets shouldGoBack so a later tick
 * pops all layers and invokes the cancel delegate.
 */
using System;
using System.Collections.Generic;
using ProcyonPlatform.Math;
using DallaLio.Game;
using DallaLio.Layers;
using ProcyonPlatform;
using DallaLio.UI.Menus;
using DallaLio.Link;
using DallaLio.Game.Level;

namespace DallaLio.UI
{
    public class GameOverScreen : MenuBase
    {
        private ILoader content;
        OnLevelEndRetry levelEndRetry;
        OnLevelEndRetryPractice levelEndRetryPractice;
        OnLevelEndCancel levelEndCancel;
        TitleLayer titleLayer;

        /// <summary>
        /// Stays false until the title finishes moving to the centre, so the letter timer in
        /// TickInternal does not start while the title is still sliding in.
        /// </summary>
        bool beginText;

        List<PlayerStatistic> stats = new List<PlayerStatistic>();

        /// <summary>
        /// Flipped after each AddStat, so successive stat rows get alternating backing values,
        /// starting with true.
        /// </summary>
        bool backing = true;

        /// <summary>
        /// True only when RegisterHighScore returned a rank other than -1; TickInternal saves the
        /// high-score table only in that case.
        /// </summary>
        private bool updatedScores;
        /// <summary>
        /// Set for Survival and Attrition, where the middle button reads "Restart Game" instead of
        /// "Retry Level".
        /// </summary>
        private bool fullRestart;

        bool practice;

        public GameOverScreen(IRenderer renderer, ILoader content, IFont font, DifficultyLevel difficulty, LivesMode livesMode, int levelIndex, PlayerStatistics p1, PlayerStatistics p2, OnLevelEndRetry levelEndRetry, OnLevelEndRetryPractice levelEndRetryPractice, OnLevelEndCancel levelEndCancel)
            : base(renderer, null, font, PlayerManager.Player1.Controller, false, false)
        {
            this.content = content;
            this.levelEndRetry = levelEndRetry;
            this.levelEndRetryPractice = levelEndRetryPractice;
            this.levelEndCancel = levelEndCancel;

            if (livesMode == LivesMode.Survival || livesMode == LivesMode.Attrition)
            {
                fullRestart = true;
                // A rank of -1 means the score did not place, which leaves updatedScores false.
                int rank = HighScores.RegisterHighScore(p1.PlayerName, p1.Score, p1.LivesLost, difficulty, livesMode, levelIndex);
                updatedScores = rank != -1;

                // Three blank title lines come before the two stat rows.
                AddTitle(" ");
                AddTitle(" ");
                AddTitle(" ");
                AddStat(font, "Final Score:", string.Format("{0:0000000000}", p1.Score), -1);
                // The highlight argument is 0 only for first place and -1 for every other rank.
                AddStat(font, "Rank:", HighScores.NumberToRank(rank), rank == 1 ? 0 : -1);
            }

            MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Pause);
            titleLayer = new TitleLayer(renderer, content, TitlePosition.OffTop, "         ");
            LayerManager.Push(titleLayer);
            // The callback runs when the title reaches the centre, after the 90 passed here, and
            // starts the letter reveal.
            titleLayer.Transition(TitlePosition.Center, new TitleLayer.DoneTransitioningDelegate(delegate()
            {
                beginText = true;
            }), 90);

            // Only Normal mode offers the Practice button; the other modes leave the first slot
            // empty with no action.
            if (livesMode == LivesMode.Normal)
                SetButtonText("Practice", new Action(PracticeCallback), fullRestart ? "Restart Game" : "Retry Level", new Action(RestartCallback), "Return to Menu", new Action(ReturnCallback));
            else
                SetButtonText("", null, fullRestart ? "Restart Game" : "Retry Level", new Action(RestartCallback), "Return to Menu", new Action(ReturnCallback));
        }

        private void AddStat(IFont font, string label, string value, int hilight)
        {
            // Each row starts its own transition as soon as it is added.
            PlayerStatistic p = new PlayerStatistic(renderer, content, font, label, "", value, "", hilight, backing, true);
            backing = !backing;
            AddMenuItem(p);
            stats.Add(p);

            p.StartTransition();
        }

        private bool select;



        private void RestartCallback()
        {
            // Presses that arrive after preparing is set are ignored, so the save-and-exit
            // sequence runs only once; select set to true sends TickInternal to HandleRetryLevel.
            if (preparing) return;
            select = true;
            buttonPressed = true;
        }

        private void PracticeCallback()
        {
            if (preparing) return;
            // The practice flag makes HandleRetryLevel invoke the practice delegate instead of the
            // plain retry delegate.
            practice = true;
            select = true;
            buttonPressed = true;
        }

        private void ReturnCallback()
        {
            // Returning needs confirmation; only the A-button selection sets select to false and
            // flags the press, so TickInternal takes the return-to-menu branch.
            MessageBox message = new MessageBox(this, renderer, content, font, controller, "Are you sure you want to return to the menu?", MessageType.YesNo);
            message.AButtonPressed = new MessageBoxSelection(delegate()
            {
                select = false;
                buttonPressed = true;
            });
            SubMenu(message);
        }

        private bool shouldGoBack;

        /// <summary>
        /// Adds up dt from the moment beginText turns true; its integer part drives the title
        /// reveal.
        /// </summary>
        float tick;

        /// <summary>
        /// Latches true the first time a pressed button is handled and is never cleared.
        /// </summary>
        bool preparing;

        bool buttonPressed;
        protected override void TickInternal(float dt)
        {
            // Nothing is acted on while the menu is still transitioning.
            if (!transitioning)
            {
                // shouldGoBack was set by HandleReturnToMenu on an earlier tick. The method pops
                // every layer, invokes the cancel delegate and returns before the base tick runs.
                if (shouldGoBack)
                {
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
                            preparing = true;

                            bool shouldWriteScores = true;
                            if (!updatedScores)
                                shouldWriteScores = false;

                            PlayerInfo p1 = PlayerManager.Player1;
                            PlayerInfo p2 = PlayerManager.Player2;

                            bool shouldWrite1 = p1 != null && PlayerSettingsManager.ShouldWritePlayerSettings(p1);
                            bool shouldWrite2 = p2 != null && PlayerSettingsManager.ShouldWritePlayerSettings(p2);

                            // The table is written only when this run placed in it.
                            if (shouldWriteScores)
                            {
                                HighScores.Save();
                            }


                            if (select)
                            {
                                HandleRetryLevel();
                            }
                            else
                            {
                                HandleReturnToMenu();
                            }
                        }
                    }
                }
            }

            if (beginText)
            {
                // Comparing the integer part before and after adding dt handles each whole-number
                // crossing once. For example, tick 9.9 plus 0.2 becomes 10.1, so seconds is 10:
                // the title shows "G" and an explosion plays.
                int whereIWas = (int)tick;
                tick += dt;
                int seconds = (int)tick;
                if (whereIWas != seconds)
                {
                    switch (seconds)
                    {
                        case 10:
                            titleLayer.TitleText = "G        ";
                            break;
                        case 20:
                            titleLayer.TitleText = "Ga       ";
                            break;
                        case 30:
                            titleLayer.TitleText = "Gam      ";
                            break;
                        case 40:
                            titleLayer.TitleText = "Game     ";
                            break;
                        case 50:
                            titleLayer.TitleText = "Game O   ";
                            break;
                        case 60:
                            titleLayer.TitleText = "Game Ov  ";
                            break;
                        case 70:
                            titleLayer.TitleText = "Game Ove ";
                            break;
                        case 80:
                            titleLayer.TitleText = "Game Over";
                            break;
                    }

                    // A sound plays at every multiple of 10 up to 80, and the last step at 80 uses
                    // the larger explosion.
                    if ((seconds % 10) == 0 && seconds <= 80)
                    {
                        ProcyonContext.SoundEffects.Play(seconds == 80 ? "BossExplosion" : "Explosion");
                    }
                }
            }
            base.TickInternal(dt);
        }

        private void HandleRetryLevel()
        {
            // Every layer is popped before the delegate runs, so the next level or practice
            // session starts from an empty stack.
            while (LayerManager.Top() != null)
                LayerManager.Pop();
            if (practice)
                levelEndRetryPractice.Invoke(font);
            else
                levelEndRetry.Invoke(font);
        }

        private void HandleReturnToMenu()
        {
            // Leaving is deferred to the next tick that is not transitioning, where the
            // shouldGoBack branch pops the layers and invokes the cancel delegate.
            shouldGoBack = true;
        }
    }
}
