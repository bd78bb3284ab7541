/*
 * Shows stage, difficulty and, in practice mode, game speed pivots beside a screenshot of the
 * chosen stage. With a callback it passes the chosen stage, difficulty and lives mode to the
 * callback and closes. Without one it exits all menus and starts a game through GameLayer once the
 * backdrop unloads. Each tick places the screenshot next to the menu items and fades it with the
 * menu transition. It also fades on a stage change: the old shot fades out before the new one
 * fades in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ProcyonPlatform;
using ProcyonPlatform.Math;

using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Layers;
using DallaLio.Game;
using DallaLio.Math;

namespace DallaLio.UI.Menus
{
    class LevelSelect : MenuBase, IGamerRequired
    {
        private const float alphaRate = 0.1f;
        /// <summary>
        /// Static, so the chosen speed index carries over between LevelSelect instances; 5 is the
        /// "100%" entry.
        /// </summary>
        private static int PreviousSpeed = 5;

        private ILoader content;
        private LevelScreenshotDisplay shotDisplay;
        private StartLevelCallback callback;
        private bool isMultiplayer;
        private int difficulty;
        private int livesMode;
        /// <summary>
        /// Stage picked in the pivot but not yet shown; shotDisplay.LevelSelection switches to it
        /// once backAlpha reaches 0.
        /// </summary>
        private int targetDisplaySelection;
        private float backAlpha;
        private bool backTransitioningOut;
        private float speedMultiplier = 1;

        public LevelSelect(MenuBase parent, bool isMultiplayer,
            IRenderer renderer, ILoader content, IFont font, IController controller, string title, StartLevelCallback callback,
            int defaultLevel, DifficultyLevel defaultDiff, LivesMode livesMode)
            : base(renderer, parent, font, controller, true)
        {
            this.callback = callback;
            this.content = content;
            this.isMultiplayer = isMultiplayer;
            if (callback != null)
            {
                SetButtonText("", null, "Keep Settings", BeginStartGame, "Back", MenuBackCallback);
            }
            else
            {
                SetButtonText("", null, "Start Game", BeginStartGame, "Back", MenuBackCallback);
            }
            this.shotDisplay = new LevelScreenshotDisplay(renderer, content, 0.8076923f, 0.002f);
            this.shotDisplay.Position = Vector2.Zero;
            this.shotDisplay.UseLayerLayout = false;
            // defaultLevel is 1-based, while the pivot and the display use 0-based indices.
            this.shotDisplay.LevelSelection = defaultLevel - 1;
            AddElement(shotDisplay);

            this.difficulty = (int)defaultDiff;
            this.livesMode = (int)livesMode;
            if (livesMode == LivesMode.Practice)
            {
                this.AddTitle(title + " (Practice Mode)", 6.0f);
            }
            else
            {
                this.AddTitle(title, 6.0f);
            }

            List<string> names = new List<string>();
            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            // In multiplayer the list covers the higher unlocked count of the two players;
            // unlocked counts of 3 and 5, for example, give five entries.
            int unlocked = settings.UnlockedLevel;
            if (isMultiplayer)
            {
                PlayerSettings settings2 = PlayerSettingsManager.GetSettings(PlayerManager.Player2);
                unlocked = System.Math.Max(settings2.UnlockedLevel, unlocked);
            }
            for (int i = 0; i < unlocked; i++)
            {
                names.Add(string.Format("{0}: {1}", i + 1, DallaLio.Game.Level.Level.Names[i]));
            }
            AddPivot("Stage", names.ToArray(),
                defaultLevel - 1, 1.9f, LevelChanged);
            AddPivot("Difficulty", new string[] { "Casual", "Normal", "Hard" },
                difficulty, 1.9f, DifficultyChanged);
            if (livesMode == LivesMode.Practice)
            {
                AddPivot("Game Speed", new string[] { "50%", "60%", "70%", "80%", "90%", "100%"},
                    PreviousSpeed, 1.9f, SpeedChanged);
                SpeedChanged(PreviousSpeed);
            }
        }

        private void LevelChanged(int selection)
        {
            targetDisplaySelection = selection;
            backTransitioningOut = true;
        }

        private void DifficultyChanged(int selection)
        {
            difficulty = selection;
        }

        private void SpeedChanged(int selection)
        {
            PreviousSpeed = selection;
            // Maps the index to 0.1 × (index + 5), reusing alphaRate's value as the step: index 0
            // gives 0.5 and index 5 gives 1.0, matching the labels.
            speedMultiplier = alphaRate * (selection + 5);
        }

        private void BeginStartGame()
        {
            if (callback != null)
            {
                // If a stage change is still fading, the pending target is passed instead of the
                // stage still on display; the index passed is 0-based.
                callback(backTransitioningOut ? targetDisplaySelection : shotDisplay.LevelSelection, difficulty, livesMode);
                ExitMenu();
            }
            else
            {
                // Without a callback, a game starts only when the displayed selection is below 5;
                // otherwise the press does nothing.
                if (shotDisplay.LevelSelection < 5)
                {
                    // StartGame runs later through the backdrop's unload hook, after ExitAllMenus
                    // has begun closing the menus.
                    MenuBackdrop.OnUnload = StartGame;
                    ExitAllMenus(null);
                }
            }
        }

        private void StartGame()
        {
            // Pops every layer so the game layer is added onto an empty stack.
            while (LayerManager.Top() != null)
            {
                LayerManager.Pop();
            }

            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            if (isMultiplayer)
            {
                // Stored 1-based, converted from the display's 0-based index.
                settings.LastMPPlayedLevel = shotDisplay.LevelSelection + 1;
                settings.LastMPDifficulty = (DifficultyLevel)difficulty;
            }
            else
            {
                settings.LastSPPlayedLevel = (shotDisplay.LevelSelection + 1);
                settings.LastSPDifficulty = (DifficultyLevel)difficulty;
            }
            GameLayer.AddGameLayer(new SmallRandom(), renderer, content, font, isMultiplayer ? 
                GamePlayerType.Multi : GamePlayerType.Single,
                shotDisplay.LevelSelection + 1, (int)DateTime.Now.Ticks, (DifficultyLevel)difficulty, 
                (LivesMode)livesMode, 0, null, new long[2], true, false, speedMultiplier);
        }

        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);
            Matrix camProj = this.camera.CreateProj(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height);
            Matrix camView = this.camera.CreateView();
            Matrix camMat = camView * camProj;
            Matrix mat = Matrix.CreateTranslation(new Vector3(0.0f, 0.0f, this.depth * 10f)) * this.fontTransform * camMat;
            float alpha = 1;
            shotDisplay.Transform = mat;
            // Reads menuItems[1] and menuItems[2], so at least three items must be present; the
            // shot is offset from item 1's Y by 1.1 times its own height.
            shotDisplay.Position = new Vector2(menuItems[2].X - 0.05f, menuItems[1].Y - shotDisplay.Height * 1.1f);
            // A negative depth means a menu transition. Going forward, only the last quarter of 1
            // - transitionT shows: transitionT 0.1 gives a = 0.9, and 4 × 0.9 - 3 = 0.6. Going
            // back, the second half is used: transitionT 0.75 gives 0.5.
            if (this.depth < 0)
            {
                if (transitioningForward)
                {
                    alpha = 1 - transitionT;
                    alpha = System.Math.Min(1, System.Math.Max(0, alpha * 4 - 3));
                    alpha = Interpolation.SmoothStart(alpha);
                }
                else
                {
                    alpha = transitionT;
                    alpha = System.Math.Min(1, System.Math.Max(0, alpha * 2 - 1));
                    alpha = Interpolation.SmoothEnd(alpha);
                }
            }

            if (backTransitioningOut)
            {
                // Moves 0.1 per tick regardless of dt, so a full fade-out from 1 takes ten ticks;
                // the Max clamp lets the exact == 0 check succeed.
                backAlpha = System.Math.Max(0, backAlpha - alphaRate);
                if (backAlpha == 0)
                {
                    shotDisplay.LevelSelection = targetDisplaySelection;
                    backTransitioningOut = false;
                }
            }
            else
            {
                backAlpha = System.Math.Min(1, backAlpha + alphaRate);
            }

            // The final opacity is the product of the menu-transition fade and the stage-change
            // fade.
            shotDisplay.Color = new Vector4(1, 1, 1, 1) * alpha * backAlpha;
        }
    }
}
