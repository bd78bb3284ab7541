/*
 * Text-entry menu for creating a new player name, with backspace and spacebar handling turned off.
 * "Create" trims the name and rejects it if it is empty or already exists, pushing an Okay message
 * box in either case. On success it marks the entry accepted and exits. OnExit runs onCreate only
 * when the entry was accepted, so Cancel exits without calling it.
 */
using System;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;

namespace DallaLio.UI
{
    class PlayerNameEdit : MenuBase
    {
        private MenuTextbox textbox;
        private Action<string> onCreate;
        private bool accept;

        public PlayerNameEdit(IRenderer renderer, ILoader content, MenuBase parent,
            IFont font, IController controller, Action<string> onCreate)
            : base(renderer, parent, font, controller, false)
        {
            AllowBackspace = false;
            AllowSpacebar = false;
            this.onCreate = onCreate;
            AddTitle("Enter Player Name");
            textbox = new MenuTextbox(renderer, font, OriginX.Left, 16);
            AddMenuItem(textbox);
            SetButtonText(null, null, "Create", delegate()
                {
                    // The empty and duplicate checks use the trimmed name.
                    string name = textbox.Name.Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        LayerManager.Push(new MessageBox(this, renderer, content, font, controller,
                            "Name cannot be empty. Please enter a name.", MessageType.Okay));
                        return;
                    }
                    else if (GameSettings.HasPlayer(name))
                    {
                        LayerManager.Push(new MessageBox(this, renderer, content, font, controller,
                            "There is already a player by that name.\nPlease enter a unique name.", MessageType.Okay));
                        return;
                    }
                    accept = true;
                    ExitMenu();
                },
                "Cancel", ExitMenu);
        }

        protected override void OnExit()
        {
            // Reached with accept true only after Create passes both checks.
            if (accept)
                onCreate(textbox.Name);
            base.OnExit();
        }
    }
}
