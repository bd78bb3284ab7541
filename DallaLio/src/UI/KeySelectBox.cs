/*
 * Shows a modal prompt that waits for one key or mouse button press and passes it to a callback.
 * Listening starts only after a tick in which nothing is pressed, so the press that opened the box
 * is not captured. The first press after that closes the box, and Escape closes it without
 * recording anything. The callback runs from the backdrop's unload handler, which CanExit
 * installs, so it fires only after the darkened backdrop has been removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaLio.UI.Menus;
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Layers;
using ProcyonPlatform;

namespace DallaLio.UI
{
    public class KeySelectBox : MenuBase
    {
        KeyMouseButton original;
        /// <summary>
        /// Stays null when Escape or Back closes the box, and in that case the callback is never
        /// invoked.
        /// </summary>
        KeyMouseButton? found;

        Action<KeyMouseButton> Callback;

        public KeySelectBox(MenuBase parent, IRenderer renderer, ILoader content, IFont font, IController controller, string keyName, KeyMouseButton existing, bool allowMouse, Action<KeyMouseButton> callback)
            : base(renderer, parent, font, controller, false)
        {
            Callback = callback;

            Translation += new Vector3(-4f, -1f, 0f);
            original = existing;
            this.allowMouse = allowMouse;
            MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);

            // In portrait orientation the prompt is drawn at 0.7 scale and shifted 0.5 to the
            // left.
            float textScale = ProcyonContext.Portrait ? 0.7f : 1f;
            float xOffset = ProcyonContext.Portrait ? -0.5f : 0f;
            AddMenuItem(new MenuMessage(this, renderer, content, controller, font, MakeText(keyName), OriginX.Left, 1.5f, xOffset, textScale));
            SetButtonText("", null, "", null, "Back", new Action(ExitMenu));
        }

        bool readyToListen;

        public string MakeText(string keyName)
        {
            return string.Format("Press the new \"{0}\" key, or Escape to cancel.", keyName);
        }

        /// <summary>
        /// Makes sure only the first press after listening starts is acted on.
        /// </summary>
        bool keyFound;

        bool allowMouse;
        protected override void TickInternal(float dt)
        {
            if (!transitioning)
            {
                for (int i = 0; i < menuItems.Count; i++)
                {
                    MenuMessage m = menuItems[i] as MenuMessage;
                    if (m != null)
                    {
                        // Alpha is 1 + depth * 1.5, clamped to [0, 1]. A depth of 0 gives 1, -0.4
                        // gives 0.4, and any depth at or below about -0.67 gives 0.
                        m.Alpha = System.Math.Min(1f, System.Math.Max(0f, 1 + depth * 1.5f));
                    }
                }

                // The raw pressed code is treated as a KeyMouseButton value.
                int? tryButton = controller.TryGetPressed();

                KeyMouseButton b = 0;
                bool hasButton = tryButton != null;
                if (hasButton)
                    b = (KeyMouseButton)tryButton.Value;

                if (readyToListen)
                {
                    if (hasButton && !keyFound)
                    {
                        if (b == KeyMouseButton.Escape)
                        {
                            keyFound = true;
                            ExitMenu();
                        }
                        else
                        {
                            found = b;
                            keyFound = true;
                            ExitMenu();
                        }
                    }

                }
                else
                {
                    // Listening starts only after a tick with no button pressed, which lets go of
                    // the press that opened the box.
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
                // The callback is deferred to the backdrop's unload, so it fires once the backdrop
                // has finished going away and only if a key was recorded.
                MenuBackdrop.OnUnload = new MenuCompletelyUnloaded(delegate()
                {
                    if (found != null)
                    {
                        Callback((KeyMouseButton)found);
                    }
                });
                MenuBackdrop.Remove();
            }

            return result;
        }
    }
}
