/*
 * Shows a message over a backdrop and maps up to two buttons to results according to the
 * MessageType. A mapped press exits the menu and records which button it was. The caller's
 * AButtonPressed or BButtonPressed delegate is not called at once: CanExit sets a backdrop unload
 * handler that calls it only after the backdrop has completely unloaded. TickInternal ties the
 * text's alpha to the menu's depth.
 */
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.UI.Menus;
using ProcyonPlatform.Math;
namespace DallaLio.UI
{
    public class MessageBox : MenuBase
    {
        private MessageType type;

        /// <summary>
        /// Result delegates assigned by the caller, for example through an object initializer;
        /// either may be null, and then that press only closes the box.
        /// </summary>
        public MessageBoxSelection AButtonPressed;
        public MessageBoxSelection BButtonPressed;

        /// <summary>
        /// Set by the press callbacks and read later by the backdrop unload handler.
        /// </summary>
        private bool aPressed, bPressed;
        
        public MessageBox(MenuBase parent, IRenderer renderer, ILoader content,
            IFont font, IController controller, string text, MessageType type)
            : this(parent, renderer, content, font, controller, text, type, false)
        {
        }
        public MessageBox(MenuBase parent, IRenderer renderer, ILoader content,
            IFont font, IController controller, string text, MessageType type, bool alwaysDarken)
            : base(renderer, parent, font, controller, false)
        {
            this.type = type;
            Translation += new Vector3(-4, -1, 0);
            // A Pause backdrop is added only when no MenuBackdrop layer exists and darkening was
            // not requested; otherwise a Darken backdrop is added.
            if (!LayerManager.Contains(typeof(MenuBackdrop))
                && !alwaysDarken)
                MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Pause);
            else
                MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);

            float textScale = 1.0f, xOffset = 0f;
            // Portrait uses smaller text shifted left.
            if (ProcyonContext.Portrait)
            {
                textScale = 0.7f;
                xOffset = -0.5f;
            }
            
            AddMenuItem(new MenuMessage(this, renderer, content, controller, font, text, OriginX.Left, 1.5f, xOffset, textScale));


            // A MessageType not matched in this switch leaves the button text unset.
            switch (type)
            {
                case MessageType.NoMessage:
                    SetButtonText("", null, "", null, "", null);
                    break;
                case MessageType.Okay:
                    // Okay sends both the unlabelled middle slot and "Back" to BPressCallback, so
                    // either one closes the box as a B press.
                    SetButtonText("", null, "", BPressCallback, "Back", BPressCallback);
                    break;
                case MessageType.YesNo:
                    SetButtonText("", null, "Yes", APressCallback, "No", BPressCallback);
                    break;
                case MessageType.OkayCancel:
                    SetButtonText("", null, "Okay", APressCallback, "Cancel", BPressCallback);
                    break;
                case MessageType.GoToMenu:
                    // The B callback is wired here, but BPressCallback ignores GoToMenu, so only A
                    // closes this box.
                    SetButtonText("", null, "Go To Menu", APressCallback, "", BPressCallback);
                    break;
                case MessageType.ChooseNewDeviceOrRestoreDefaults:
                    SetButtonText(
                        "",
                        null,
                        "Choose New Storage Device",
                        APressCallback,
                        "Restore Defaults",
                        BPressCallback);
                    break;
                case MessageType.Continue:
                    SetButtonText("", null, "Continue", APressCallback, "", null);
                    break;
            }
        }

        private void APressCallback()
        {
            // Okay and NoMessage ignore A. Setting the flag after ExitMenu is harmless, because
            // the flag is read only later in the unload handler.
            if (type != MessageType.Okay
                && type != MessageType.NoMessage)
            {
                ExitMenu();
                aPressed = true;
            }
        }

        private void BPressCallback()
        {
            // GoToMenu, NoMessage and Continue ignore B; a NoMessage box closes through neither
            // callback.
            if (type != MessageType.GoToMenu
                && type != MessageType.NoMessage
                && type != MessageType.Continue)
            {
                ExitMenu();
                bPressed = true;
            }
        }

        protected override void TickInternal(float dt)
        {
            // hack the fade in for the pause menu
            for (int i = 0; i < menuItems.Count; i++)
            {
                var menuMessage = menuItems[i] as MenuMessage;
                if (menuMessage != null)
                    menuMessage.Alpha = System.Math.Min(1.0f, System.Math.Max(0f, 1 + depth * 1.5f));
            }

            

            base.TickInternal(dt);
        }

        protected override bool CanExit(bool forceExit)
        {
            bool exit;
                

            exit = base.CanExit(forceExit);
            if (exit || forceExit)
            {
                // This replaces any earlier OnUnload handler, so the chosen result delegate runs
                // only once the backdrop reports that it has fully unloaded.
                MenuBackdrop.OnUnload = new Menus.MenuCompletelyUnloaded(() =>
                {
                    if (aPressed && AButtonPressed != null)
                        AButtonPressed();
                    if (bPressed && BButtonPressed != null)
                        BButtonPressed();
                });
                // The backdrop is removed on every exit here, matching the constructor, which adds
                // one on every path.
                MenuBackdrop.Remove();
            }
            return exit;
        }
    }

}
