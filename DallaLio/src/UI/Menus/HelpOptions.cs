/*
 * Builds the How to Play menu with buttons for instructions, a quick tutorial, settings and
 * credits. Starting the tutorial signs in the controller that last made a menu selection and marks
 * its settings to run the tutorial. It then clears every layer and starts a game layer with fixed
 * arguments. When a game is already running, a Yes/No box asks first. Confirming rebuilds the main
 * menu and this menu through FullAddMenu and starts the tutorial from the rebuilt instance.
 */
namespace DallaLio.UI.Menus
{
    using System;
    using DallaLio.Game;
    using DallaLio.Link;
    using DallaLio.Layers;
    using ProcyonPlatform.Math;
    using DallaLio.Utility;

    class HelpOptions : MenuBase
    {
        ILoader content;

        /// <summary>
        /// Empties the layer stack, locks the control manager, then pushes a new Main and a new
        /// HelpOptions with input off. Both are ticked with a step of 1 until their transitions
        /// finish, so the stack is settled before input is re-enabled. The new instance is returned
        /// because this one has been popped.
        /// </summary>
        HelpOptions FullAddMenu(IController controller)
        {
            while (LayerManager.Top() != null)
                LayerManager.Pop();

            ProcyonContext.ControlManager.Lock();

            Main top = new Main(null, renderer, content, font, null, true);
            LayerManager.Push(top);
            top.AllowInput = false;

            while (top.Transitioning)
                top.Tick(1);

            top.AllowInput = true;

            HelpOptions options = new HelpOptions(renderer, content, top, font, controller);
            LayerManager.Push(options);
            options.AllowInput = false;
            options.Selection = 2;

            while (options.Transitioning || top.Transitioning)
            {
                top.Tick(1);
                options.Tick(1);
            }

            options.AllowInput = true;

            return options;
        }

        void ExitThenPlayQuickTutorial()
        {
            FullAddMenu(this.controller).PlayQuickTutorial();
        }

        void PlayQuickTutorial()
        {
            IController whichController = controller.GetLastMenuSelectController();

            // The delegate runs after sign-in succeeds and looks up the player for whichController
            // again inside it.
            this.TrySignIn(content, whichController, false, false, true, delegate()
            {
                PlayerInfo info = PlayerManager.GetPlayer(whichController);
                PlayerManager.Player1 = info;
                PlayerSettings settings = PlayerSettingsManager.GetSettings(info);
                settings.RunTutorial = true;

                // All layers, menus included, are popped before the game layer is added.
                while (LayerManager.Top() != null)
                    LayerManager.Pop();

                GameLayer.AddGameLayer(new SmallRandom(), renderer, content, font, GamePlayerType.Single, 0, 929292,
                                   DifficultyLevel.Hard, LivesMode.Survival, 0, null, new long[] { 0, 0 }, false, true, 1f);
            });
        }

        public HelpOptions(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            this.content = content;

            AddTitle("How to Play");

            AddButton("Instructions", delegate()
            {
                this.SubMenuSignIn(content, false, delegate()
                {
                    return new Instructions(this, renderer, content, font, controller);
                });
            });

            AddButton("Play Quick Tutorial", delegate()
            {
                // The early return stops the tutorial from starting until the Yes answer runs
                // ExitThenPlayQuickTutorial.
                if (LayerManager.Contains(typeof(GameLayer)))
                {
                    LayerManager.Push(new MessageBox(this, renderer, content, font, controller, 
                                                     "Are you sure you wish to end the current game?", 
                                                     MessageType.YesNo) { AButtonPressed = ExitThenPlayQuickTutorial });

                    return;
                }

                PlayQuickTutorial();
            });

            AddButton("Settings", delegate()
            {
                this.SubMenu(new SettingsWindows(renderer, content, this, font, controller));
            });

            // Credits reuse GenericHelpScreen with a fixed verbatim text.
            AddButton("Credits", delegate()
            {
                this.SubMenu(new GenericHelpScreen(renderer, content, this, font, controller, "Credits",
@"Alex Rowan
    Game Design, Programming, Music, Textures, Modeling, Narration

Morgan Ellery
    Cover Art, Ship Designs, Background Designs

Casey Brandt
    Enemy Ship Modeling

Jordan Pell
    Canyon Modeling & Textures

Riley Stroud
    Sound Design

Image of Earth: NASA's ""Visible Earth""
"));
            });
        }
    }
}
