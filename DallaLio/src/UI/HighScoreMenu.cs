/*
 * Lets the player browse stored high scores through the Multimenu pager, filtered by four pivots:
 * players, difficulty, lives mode and stage. Each pivot callback updates one filter field and
 * calls ResetScroll, which reruns Refresh. The Refresh override fetches the matching scores from
 * HighScores before the base class fills the ten rows. Choosing Multiplayer narrows the mode pivot
 * to Standard alone. Attrition and Survival take the stage pivot out of the menu, and it is put
 * back when Standard is chosen again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProcyonPlatform.Math;
using System.Diagnostics.Contracts;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.UI.Menus;
using ProcyonPlatform;
using DallaLio.Link;
using DallaLio.Game.Level;

namespace DallaLio.UI
{
    internal class HighScoreMenu : Multimenu
    {
        DifficultyLevel difficulty;
        LivesMode livesMode;
        int currentLevel;

        bool isMultiplayer;

        bool canChangeLevel;

        MenuPivot modePivot;

        void SetTitles()
        {
            SetButtonText("", null, "", null, "Back", new Action(MenuBackCallback));
        }

        /// <summary>
        /// Records whether levelPivot is currently a menu item, so switching modes never removes it
        /// twice or adds it twice.
        /// </summary>
        bool hasLevelPivot;

        /// <summary>
        /// Refilled on every Refresh; GetItemCount reads its length, so it must be filled before
        /// the base class first uses it.
        /// </summary>
        HighScore[] scores;

        MenuPivot levelPivot;

        protected override void Refresh()
        {
            // The scores are fetched before base.Refresh, because the base class calls
            // GetItemCount and GetItemData to fill the rows.
            scores = HighScores.GetScores(difficulty, livesMode, currentLevel, isMultiplayer);
            base.Refresh();
        }

        protected override LivesMode GetMode()
        {
            return livesMode;
        }

        protected override int GetItemCount()
        {
            return scores.Length;
        }

        protected override void GetItemData(int whichItem, out long score, out string name, out DateTime dateTime, out int livesLost, out int stage)
        {
            HighScores.NumberToRank(whichItem + 1);
            // An index past the array yields zeros, empty text and a fixed placeholder date
            // instead of throwing.
            if (whichItem < scores.Length)
            {
                HighScore entry = scores[whichItem];
                score = entry.Score;
                name = entry.Name;
                dateTime = entry.ScoreTime;
                livesLost = entry.LivesLost;
                stage = entry.LevelIndex;
            }
            else
            {
                score = 0;
                name = "";
                livesLost = 0;
                dateTime = new DateTime(2012, 1, 1);
                stage = 0;
            }
        }

        protected override void AddTitles()
        {
            AddTitle("High Scores");
        }

        public HighScoreMenu(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, content, parent, font, controller)
        {
            // These defaults match the pivots' initial selections: Difficulty index 1 is Normal,
            // which maps to Medium; Mode index 0 is Standard; Stage index 0 is level 1.
            difficulty = DifficultyLevel.Medium;
            livesMode = LivesMode.Normal;
            currentLevel = 1;

            canChangeLevel = livesMode == LivesMode.Normal;

            SetTitles();

            List<string> names = new List<string>();

            // Builds the five stage labels in the form "1: " followed by the level name, numbered
            // from 1.
            for (int i = 0; i < 5; i++)
            {
                names.Add(string.Format("{0}: {1}", i + 1, Game.Level.Level.Names[i]));
            }

            AddPivot("Players", new string[] { "Single Player", "Multiplayer" }, 0, 1.7f, ChangeMultiplayerCallback, 0.7f);
            AddPivot("Difficulty", new string[] { "Casual", "Normal", "Hard" }, 1, 1.7f, ChangeDifficultyCallback, 0.7f);
            modePivot = AddPivot("Mode", new string[] { "Standard", "Attrition", "Survival" }, 0, 1.7f, ChangeLivesModeCallback, 0.7f);
            levelPivot = AddPivot("Stage", names.ToArray(), 0, 1.7f, ChangeLevelCallback, 0.7f);
            hasLevelPivot = true;

            // The first Refresh fills scores and the rows now that every pivot and filter field is
            // set.
            Refresh();
        }

        private void ChangeMultiplayerCallback(int i)
        {
            isMultiplayer = i == 1;

            // If Attrition or Survival was active, the mode selection is moved to index 0 first,
            // so narrowing the list to Standard keeps a valid selection.
            if (livesMode == LivesMode.Attrition || livesMode == LivesMode.Survival)
            {
                modePivot.SelectionIndex = 0;
            }
            // newIndex restores the earlier mode choice when switching back to single player.
            int newIndex = modePivot.SelectionIndex;
            if (isMultiplayer)
            {
                modePivot.SetOptions(new string[] { "Standard" }, 0);
            }
            else
            {
                modePivot.SetOptions(new string[] { "Standard", "Attrition", "Survival" }, newIndex);
            }

            ResetScroll();
        }

        private void ChangeDifficultyCallback(int i)
        {
            // Pivot indexes 0, 1 and 2 (Casual, Normal, Hard) map to Easy, Medium and Hard.
            switch (i)
            {
                case 0:
                    difficulty = DifficultyLevel.Easy;
                    break;
                case 1:
                    difficulty = DifficultyLevel.Medium;
                    break;
                case 2:
                    difficulty = DifficultyLevel.Hard;
                    break;
            }

            ResetScroll();
        }
        private void ChangeLivesModeCallback(int i)
        {
            switch (i)
            {
                case 0:
                    livesMode = LivesMode.Normal;
                    break;
                case 1:
                    livesMode = LivesMode.Attrition;
                    break;
                case 2:
                    livesMode = LivesMode.Survival;
                    break;
            }

            // Attrition and Survival are not filtered by stage, so the stage pivot is removed;
            // returning to Standard puts it back.
            if (livesMode == LivesMode.Attrition || livesMode == LivesMode.Survival)
            {
                if (hasLevelPivot)
                {
                    RemoveMenuItem(levelPivot);
                    hasLevelPivot = false;
                }
            }
            else
            {
                if (!hasLevelPivot)
                {
                    AddMenuItem(levelPivot);
                    // The re-added pivot is also handed this menu after being added again.
                    levelPivot.AddItem(this);
                    hasLevelPivot = true;
                }
            }

            ResetScroll();
        }

        private void ChangeLevelCallback(int l)
        {
            // Pivot indexes are 0-based while levels are 1-based; picking index 2 shows level 3.
            currentLevel = l + 1;

            ResetScroll();
        }
    }
}
