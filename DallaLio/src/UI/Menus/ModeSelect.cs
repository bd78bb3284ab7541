/*
 * Lets the player pick a game mode for single player or multiplayer and shows a description of the
 * highlighted mode. Choosing a mode opens level selection or difficulty selection. TickInternal
 * refreshes the description whenever Selection changes. The last chosen mode index for each of
 * single player and multiplayer is kept in static fields, so it outlives this instance and becomes
 * the starting selection the next time the menu opens.
 */
using System;

using ProcyonPlatform.Math;
using DallaLio.Layers;
using DallaLio.Game;
using DallaLio.Link;

namespace DallaLio.UI.Menus
{
    class ModeSelect : MenuBase
    {
        ILoader content;

        string title;

        bool multiplayer;

        /// <summary>
        /// Starts at -1, which matches no selection, so the first tick always fills in the
        /// description.
        /// </summary>
        int prevSel = -1;

        MenuMessage description;

        public ModeSelect(MenuBase parent, IRenderer renderer, ILoader content, IFont font, IController controller, bool multiplayer)
            : base(renderer, parent, font, controller, true)
        {
            this.renderer = renderer;
            this.content = content;
            this.multiplayer = multiplayer;

            // Starts as blank lines only; SetDescription replaces the text once the selection is
            // known.
            description = new MenuMessage(this, renderer, content, controller, font, "\n\n\n\n", OriginX.Left, 0.9f, 4.0f / 2.08f, 0.8f);
            AddMenuItem(description);

            if (multiplayer)
            {
                title = "Multiplayer";
                AddTitle(title);

                AddButton("Standard Mode", new MenuButtonCallback(StandardMode));
                AddButton("Practice Mode", new MenuButtonCallback(PracticeMode));

                // The switch in SetDescription treats index 2 as Standard, 3 as Practice, 4 as
                // Attrition and 5 as Survival, so the first button is index 2. The stored
                // last-played index lands back on the same button.
                Selection = lastPlayedMPMode;
            }
            else
            {
                title = "Single Player";
                AddTitle(title);

                AddButton("Standard Mode", new MenuButtonCallback(StandardMode));
                AddButton("Practice Mode", new MenuButtonCallback(PracticeMode));
                AddButton("Attrition Mode", new MenuButtonCallback(AttritionMode));
                AddButton("Survival Mode", new MenuButtonCallback(SurvivalMode));

                Selection = lastPlayedSPMode;
            }
        }

        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);

            // Comparing with prevSel means SetDescription runs only on frames where the selection
            // changed.
            if (Selection != prevSel)
            {
                SetDescription();
                prevSel = Selection;
            }
        }

        void SetDescription()
        {
            string text = "";

            switch (Selection)
            {
                case 2:
                    // The Standard description states 3 lives per stage in multiplayer and 5 in
                    // single player.
                    text = string.Format("Play from any stage that you've\nunlocked.\n\nYou get {0} lives per stage.\n\nComplete a stage to\nunlock the next!", multiplayer ? 3 : 5);
                    break;
                case 3:
                    text = "Practice any stage that you've\nunlocked.\n\nYou have unlimited lives.\n\nCompleting a stage does not\nunlock the next.";
                    break;
                case 4:
                    text = "Start at level 1.\n\nYou start with 5 lives.\nYou gain 1 life per stage\nthat you complete.\n\nPlay through all stages to win!";
                    break;
                case 5:
                    text = "Start at level 1.\n\nYou get one life. Ever.\nEVER.\n\nPlay through all stages without\ndying!";
                    break;
            }

            // Any selection outside 2 to 5 leaves text empty, so only the leading line breaks
            // remain.
            description.Text = "\n\n\n" + text;
        }

        /// <summary>
        /// Both fields are static, so they persist across menu instances; their default of 2
        /// selects Standard Mode.
        /// </summary>
        static int lastPlayedSPMode = 2;
        static int lastPlayedMPMode = 2;

        void StandardMode()
        {
            // The mode is recorded before leaving, so coming back to this menu reselects it.
            if (multiplayer)
            {
                lastPlayedMPMode = Selection;
            }
            else
            {
                lastPlayedSPMode = Selection;
            }

            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);

            // Player 1's last single-player level and difficulty are used in both single player
            // and multiplayer. Standard and Practice differ only in the LivesMode they pass.
            SubMenu(new LevelSelect(this, multiplayer, renderer, content, font, controller, title + " Game", null,
                settings.LastSPPlayedLevel, settings.LastSPDifficulty, LivesMode.Normal));
        }

        void PracticeMode()
        {
            if (multiplayer)
            {
                lastPlayedMPMode = Selection;
            }
            else
            {
                lastPlayedSPMode = Selection;
            }

            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);

            SubMenu(new LevelSelect(this, multiplayer, renderer, content, font, controller, title + " Game", null,
                settings.LastSPPlayedLevel, settings.LastSPDifficulty, LivesMode.Practice));
        }

        void AttritionMode()
        {
            // Only the single-player list offers this mode, so only the single-player field is
            // updated. It skips level selection and goes straight to difficulty selection.
            lastPlayedSPMode = Selection;

            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);

            SubMenu(new DifficultySelect(this, renderer, content, font, controller, "Attrition Mode",
                settings.LastSPDifficulty, LivesMode.Attrition));
        }

        void SurvivalMode()
        {
            lastPlayedSPMode = Selection;

            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);

            SubMenu(new DifficultySelect(this, renderer, content, font, controller, "Survival Mode",
                settings.LastSPDifficulty, LivesMode.Survival));
        }
    }
}
