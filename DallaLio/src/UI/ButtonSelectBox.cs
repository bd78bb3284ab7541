using System;
using DallaLio.UI.Menus;
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Layers;

namespace DallaLio.UI
{
    /// <summary>
    /// Gamepad twin of KeySelectBox: waits for a fresh button press and passes it to the callback
    /// after the backdrop has fully faded out; the Back button cancels.
    /// </summary>
    public class ButtonSelectBox : MenuBase
    {
        XboxButton? found;

        Action<XboxButton> Callback;

        public ButtonSelectBox(MenuBase parent, IRenderer renderer, ILoader content, IFont font, IController controller, string buttonName, Action<XboxButton> callback)
            : base(renderer, parent, font, controller, false)
        {
            Callback = callback;

            Translation += new Vector3(-4f, -1f, 0f);
            MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);

            float textScale = ProcyonContext.Portrait ? 0.7f : 1f;
            float xOffset = ProcyonContext.Portrait ? -0.5f : 0f;
            AddMenuItem(new MenuMessage(this, renderer, content, controller, font, MakeText(buttonName), OriginX.Left, 1.5f, xOffset, textScale));
            // Every face button can be bound, so no hint is shown; Back is the way out.
            SetButtonText("", null, "", null, "", null);
        }

        bool readyToListen;

        public string MakeText(string buttonName)
        {
            return string.Format("Press the new \"{0}\" button, or Back to cancel.", buttonName);
        }

        bool buttonFound;

        protected override void TickInternal(float dt)
        {
            if (!transitioning)
            {
                for (int i = 0; i < menuItems.Count; i++)
                {
                    MenuMessage m = menuItems[i] as MenuMessage;
                    if (m != null)
                    {
                        // Fades the message with menu depth, clamped to 0..1.
                        m.Alpha = System.Math.Min(1f, System.Math.Max(0f, 1 + depth * 1.5f));
                    }
                }

                int? tryButton = controller.TryGetPressed();

                XboxButton b = 0;
                bool hasButton = tryButton != null;
                if (hasButton)
                    b = (XboxButton)tryButton.Value;

                // Listening starts only after a tick with nothing pressed, so the button that
                // opened this box is not taken as the new binding.
                if (readyToListen)
                {
                    // buttonFound keeps later presses from replacing the choice while the box
                    // closes.
                    if (hasButton && !buttonFound)
                    {
                        // Back closes without setting found, so the callback is never called.
                        if (b != XboxButton.Back)
                        {
                            found = b;
                        }
                        buttonFound = true;
                        ExitMenu();
                    }
                }
                else
                {
                    if (!hasButton)
                        readyToListen = true;
                }
            }
            base.TickInternal(dt);
        }

        protected override bool CanExit(bool forceExit)
        {
            bool result = base.CanExit(forceExit);

            if (result || forceExit)
            {
                // The callback runs when the backdrop has unloaded, not at exit time, and only if
                // a button was chosen.
                MenuBackdrop.OnUnload = new MenuCompletelyUnloaded(delegate()
                {
                    if (found != null)
                    {
                        Callback((XboxButton)found);
                    }
                });
                MenuBackdrop.Remove();
            }

            return result;
        }
    }
}
