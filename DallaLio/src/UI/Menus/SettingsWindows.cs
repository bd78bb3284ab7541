/*
 * Settings hub that opens the input, audio and graphics submenus. Input settings go to the
 * controller that last made a menu selection: a gamepad gets GamepadSettingsMenu and any other
 * controller gets InputSettingsMenu. While a game layer exists the submenu opens directly.
 * Otherwise it goes through SubMenuSignIn, whose factory delegate builds the menu only when
 * invoked.
 */
using System;

namespace DallaLio.UI.Menus
{
    using DallaLio.Link;
 
    class SettingsWindows : MenuBase
    {
        ILoader content;

        public SettingsWindows(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            this.content = content;

            AddTitle("Settings");
            AddButton("Input Settings", delegate()
            {
                // specificControl, not this menu's controller, is passed on, so the submenu edits
                // that controller's settings.
                IController specificControl = controller.GetLastMenuSelectController();

                if (specificControl.IsGamepad)
                {
                    if (DallaLio.Layers.LayerManager.Contains(typeof(DallaLio.Game.GameLayer)))
                    {
                        this.SubMenu(new GamepadSettingsMenu(renderer, content, this, font, specificControl));
                        return;
                    }

                    this.SubMenuSignIn(content, false, delegate()
                    {
                        return new GamepadSettingsMenu(renderer, content, this, font, specificControl);
                    });

                    return;
                }

                if (DallaLio.Layers.LayerManager.Contains(typeof(DallaLio.Game.GameLayer)))
                {
                    this.SubMenu(new InputSettingsMenu(renderer, content, this, font, specificControl));
                    return;
                }

                this.SubMenuSignIn(content, false, delegate()
                {
                    return new InputSettingsMenu(renderer, content, this, font, specificControl);
                });
   
                return;
            });

            AddButton("Audio Settings", delegate()
            {
                this.SubMenu(new Settings(renderer, content, this, font, controller));
            });

            AddButton("Graphics Settings", delegate()
            {
                this.SubMenu(new GraphicsSettingsMenu(renderer, content, this, font, controller));
            });
        }
    }
}
