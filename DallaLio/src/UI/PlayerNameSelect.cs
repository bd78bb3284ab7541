/*
 * Lets the controller that last made a menu selection pick, create or delete a player profile. The
 * names shown are a copy of GameSettings.PlayerNames, minus player 1's name when this controller
 * is not player 1, in a pivot that exists only while the list is non-empty. Select and create both
 * assign a name to the controller, set chosen and exit; onSelect is raised from OnExit only then.
 * Deleting goes through a Yes/No box and keeps the list, the pivot and the buttons in step.
 */
using System;
using System.Collections.Generic;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;

namespace DallaLio.UI
{
    class PlayerNameSelect : MenuBase
    {
        private bool chosen;
        private Action onSelect;
        private MenuPivot pivot;
        private List<string> nameList;
        ILoader content;

        public PlayerNameSelect(IRenderer renderer, ILoader content, MenuBase parent,
            IFont font, IController controller, Action onSelect)
            : base(renderer, parent, font, controller, true)
        {
            // Replaces the controller given to base with the last menu-select controller; every
            // later lookup and assignment uses it.
            this.controller = controller.GetLastMenuSelectController();
            this.content = content;
            this.onSelect = onSelect;
            AddTitle("Player Select");

            // A copy, so removals from this list leave GameSettings' own list untouched.
            nameList = new List<string>(GameSettings.PlayerNames);
            
            PlayerInfo info = PlayerManager.GetPlayer(this.controller);
            int index = 0;

            // remove player 1 from the list
            if (nameList.Count > 0 && info != PlayerManager.Player1)
            {
                if (PlayerManager.Player1 != null)
                    nameList.Remove(PlayerManager.Player1.Gamertag);
            }

            if (nameList.Count > 0)
            {
                // Preselects this controller's current player, otherwise the last player 1;
                // IndexOf gives -1 for a missing name, which Max turns into 0.
                if (info != null)
                    index = System.Math.Max(0, nameList.IndexOf(info.Gamertag));
                else
                    index = System.Math.Max(0, nameList.IndexOf(GameSettings.LastPlayer1));



                // The change handler is empty; the choice is read from pivot.SelectionIndex when
                // Select or Delete is pressed.
                pivot = AddPivot("Choose Player", nameList.ToArray(), index, 1.8f, delegate(int which)
                    {

                    });
            }

            AddButton("Create New Player", delegate()
                {
                    // name of player
                    PlayerNameEdit edit = new PlayerNameEdit(renderer, content, this, font, this.controller,
                        delegate(string name)
                        {
                            // A new player is added, assigned to this controller and has its
                            // settings written; chosen is then set before exiting, so onSelect
                            // fires.
                            GameSettings.AddPlayer(name);
                            PlayerManager.AssignPlayer(this.controller, name);
                            PlayerSettingsManager.WritePlayerSettings(
                                PlayerManager.GetPlayer(this.controller));
                            chosen = true;
                            ExitMenu();
                        });
                    LayerManager.Push(edit);
                });

            SetButtonText();
        }

        private void SetButtonText()
        {
            // Delete Player is offered only while a pivot, and so at least one name, exists.
            if (pivot != null)
            {
                SetButtonText("Delete Player", OnDelete, "Select", OnSelect, "Back", ExitMenu);
            }
            else
            {
                SetButtonText(null, null, "Select", OnSelect, "Back", ExitMenu);
            }
        }

        private void OnDelete()
        {
            LayerManager.Push(new MessageBox(
                this, renderer, content, font, controller,
                string.Format("This will delete the player \"{0}\" and remove all of his/her settings.\nContinue?", nameList[pivot.SelectionIndex]),
                MessageType.YesNo)
                {
                    AButtonPressed = () =>
                        {
                            GameSettings.RemovePlayer(nameList[pivot.SelectionIndex]);
                            nameList.RemoveAt(pivot.SelectionIndex);
                            // Deleting the last name removes the pivot and rebuilds the buttons
                            // without Delete; Select then does nothing.
                            if (nameList.Count == 0)
                            {
                                RemoveMenuItem(pivot);
                                pivot = null;
                                SetButtonText();
                            }
                            else
                            {
                                int index = pivot.SelectionIndex;
                                // Clamps the selection after removal: deleting index 2 of 3 names
                                // leaves 2 names, so the selection moves to index 1.
                                if (index >= nameList.Count)
                                    index = nameList.Count - 1;
                                pivot.SetOptions(nameList.ToArray(), index);
                            }
                        }
                });
        }

        private void OnSelect()
        {
            if (pivot == null)
                return;
            PlayerManager.AssignPlayer(controller, nameList[pivot.SelectionIndex]);
            chosen = true;
            ExitMenu();
        }

        protected override void OnExit()
        {
            if (chosen)
                onSelect();
            base.OnExit();
        }
    }
}
