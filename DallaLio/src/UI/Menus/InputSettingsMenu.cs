/*
 * Builds a keyboard and mouse settings screen for the controller that last made a menu selection.
 * Pivot changes are written straight into that player's PlayerSettings object. The mouse type and
 * sensitivity held when the menu opens are kept, and OnExit writes them back unless Accept was
 * pressed. Accept persists the settings only when PlayerSettingsManager reports they should be
 * written. A button opens KeySettingsMenu as a submenu.
 */
using System;

using ProcyonPlatform;
using ProcyonPlatform.Math;

using DallaLio.Link;
using DallaLio.Layers;
using DallaLio.Game;

namespace DallaLio.UI.Menus
{
    public class InputSettingsMenu : MenuBase, IGamerRequired
    {
        private PlayerSettings settings;
        private ILoader content;
        private MenuPivot mouseType;
        private MenuPivot mouseSensitivity;
        /// <summary>
        /// Mouse type read at construction, written back by OnExit when the menu closes without
        /// Accept.
        /// </summary>
        private MouseType mouseTypeVal;
        private int sensitivity;
        /// <summary>
        /// Set only by AcceptSettingsCallback; OnExit reads it to decide whether to roll back.
        /// </summary>
        private bool accept;

        public InputSettingsMenu(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            this.controller = controller.GetLastMenuSelectController();
            this.content = content;
            this.settings = PlayerSettingsManager.GetSettings(this.controller);
            this.mouseTypeVal = settings.MouseType;
            this.sensitivity = settings.MouseSensitivity;
            SetButtonText("", null, "Accept Settings", AcceptSettingsCallback, "Cancel", MenuBackCallback);
            AddTitle("Keyboard/Mouse Input Settings");

            MenuButton keys = new MenuButton(renderer, controller, font, "Key Assignments", () => { SubMenu(new KeySettingsMenu(renderer, content, this, font, controller)); },
                OriginX.Left);
            // The key-assignments button's text width is passed to both pivots as their width
            // argument.
            float width = keys.text.Width;

            // The starting index is the enum's integer value, and MouseTypeChanged casts the index
            // straight back, so the option order must match MouseType's numeric order.
            this.mouseType = new MenuPivot(renderer, font, "Mouse Control Type", new string[] { "No Mouse", "Cursor Control" }, (int)mouseTypeVal, MouseTypeChanged, width, 1.0f);
            AddMenuItem(mouseType);

            // Sensitivity is stored as the raw pivot index from 0 to 4, so the label "1" is stored
            // as 0.
            this.mouseSensitivity = new MenuPivot(renderer, font, "Mouse Sensitivity", new string[] { "1", "2", "3", "4", "5" }, sensitivity, SensitivityChanged, width, 1.0f);
            AddMenuItem(mouseSensitivity);

            AddMenuItem(keys);
        }

        private void SensitivityChanged(int index)
        {
            settings.MouseSensitivity = index;
        }

        private void MouseTypeChanged(int index)
        {
            settings.MouseType = (MouseType)index;
        }

        private void AcceptSettingsCallback()
        {
            accept = true;
            if (PlayerSettingsManager.ShouldWritePlayerSettings(PlayerManager.GetPlayer(controller)))
            {
                PlayerSettingsManager.WritePlayerSettings(PlayerManager.GetPlayer(controller));
            }
            ExitMenu();
        }

        protected override void OnExit()
        {
            if (!accept)
            {
                // Reuses the change handlers to write the kept values back into the shared
                // settings object, undoing any pivot edits.
                MouseTypeChanged((int)mouseTypeVal);
                SensitivityChanged(sensitivity);
            }
            base.OnExit();
        }
    }
}
