/*
 * Lets the player pick a difficulty and then starts a single-player game. The chosen pivot index
 * is kept in difficulty. Start Game sets MenuBackdrop.OnUnload and exits all menus, so StartGame
 * runs only after the backdrop's closing transition ends; it then clears the layer stack and adds
 * the game layer.
 */
using System;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using DallaLio.Game;

namespace DallaLio.UI.Menus
{
    class DifficultySelect : MenuBase, IGamerRequired
    {
        private ILoader content;
        int livesMode = 0;
        int difficulty = 0;

        public DifficultySelect(MenuBase parent, IRenderer renderer, ILoader content,
            IFont font, IController controller, string title,
            DifficultyLevel defaultDiff, LivesMode livesMode)
            : base(renderer, parent, font, controller, true)
        {
            this.content = content;

            SetButtonText("", null, "Start Game", BeginStartGame, "Back", MenuBackCallback);

            this.difficulty = (int)defaultDiff;
            this.livesMode = (int)livesMode;

            AddTitle(title);
            // The pivot index is cast straight to DifficultyLevel, so these labels must stay in
            // the enum's value order.
            AddPivot("Difficulty", new[] { "Casual", "Normal", "Hard" }, difficulty, 0.6f, DifficultyChanged);
        }

        private void DifficultyChanged(int selection)
        {
            difficulty = selection;
        }

        private void BeginStartGame()
        {
            // This must be set after the backdrop is added, because MenuBackdrop.Add resets
            // OnUnload to null.
            MenuBackdrop.OnUnload = StartGame;
            ExitAllMenus(null);
        }

        private void StartGame()
        {
            while (LayerManager.Top() != null)
                LayerManager.Pop();

            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            settings.LastSPPlayedLevel = 1;
            settings.LastSPDifficulty = (DifficultyLevel)difficulty;

            SmallRandom random = new SmallRandom();
            // The seed is DateTime.Now.Ticks narrowed to int, which keeps only its low 32 bits.
            GameLayer.AddGameLayer(random, renderer, content, font, default(GamePlayerType), 1, (int)DateTime.Now.Ticks, (DifficultyLevel)difficulty, (LivesMode)livesMode, 0, null, new long[2] ,true, false, 1.0f);
        }
    }
}
