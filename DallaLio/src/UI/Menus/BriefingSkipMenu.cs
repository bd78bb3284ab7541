/*
 * Shows a menu whose only action is a Continue button that runs the skip callback the caller
 * passes in.
 */
using System;
using DallaLio.Game;
using DallaLio.Link;

namespace DallaLio.UI.Menus
{
    class BriefingSkipMenu : MenuBase, IGamerRequired
    {
        private ILoader content;
        private Action skipAction;

        public BriefingSkipMenu(MenuBase parent, IRenderer renderer, ILoader content, IFont font, IController controller, Action skipAction)
            : base(renderer, parent, font, controller, false)
        {
            this.content = content;
            this.skipAction = skipAction;

            // Only the middle slot gets a label and callback; the other two get empty labels and
            // null callbacks.
            SetButtonText("", null, "Continue", SkipBriefing, "", null);
        }

        private void SkipBriefing()
        {
            skipAction();
        }
    }
}
