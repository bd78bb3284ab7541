/*
 * Shows a titled block of help text as one message item and fades it with the menu depth. It adds
 * a darkening backdrop only when none is already on the layer stack.
 */
namespace DallaLio.UI.Menus
{
    using System;
    using System.Collections.Generic;
    using DallaLio.Link;
    using DallaLio.Layers;

    class GenericHelpScreen : MenuBase
    {
        /// <summary>
        /// True only when this screen added the backdrop, so CanExit removes just the backdrop it
        /// owns.
        /// </summary>
        bool removeBack = false;

        public GenericHelpScreen(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller, 
                                 string title, string message)
            : base(renderer, parent, font, controller, true)
        {
            this.SetButtonText("", null, "", null, "Back", new Action(base.MenuBackCallback));
            this.AddTitle(title);
            this.AddMenuItem(new MenuMessage(this, renderer, content, controller, font, "\n" + message, OriginX.Left, 0.9f, 1.9230770f, 0.6f));

            if (!LayerManager.Contains(typeof(DarkenMenuBackdrop)))
            {
                removeBack = true;
                MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);
            }
        }

        protected override void TickInternal(float dt)
        {
            // Alpha is clamp(1 + depth * 1.5). Depth 0 gives 1, -0.5 gives 0.25, and -2/3 or lower
            // gives 0.
            for (int i = 0; i < menuItems.Count; i++)
                if (menuItems[i] is MenuMessage)
                    (menuItems[i] as MenuMessage).Alpha = Math.Min(1, Math.Max(0, 1 + depth * 1.5f));

            base.TickInternal(dt);
        }

        protected override bool CanExit(bool forceExit)
        {
            bool exit = base.CanExit(forceExit);

            // The backdrop is also removed on a forced exit, yet the base result is still what
            // gets returned.
            if (exit || forceExit)
                if (removeBack)
                    MenuBackdrop.Remove();

            return exit;
        }
    }
}
