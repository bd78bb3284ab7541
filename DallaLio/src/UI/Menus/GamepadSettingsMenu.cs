/*
 * Lets one controller's player rebind five gamepad actions and toggle rumble, editing that
 * player's settings object in place while the menu is open. The constructor snapshots the current
 * bindings and rumble flag, then builds a rumble pivot, one button per action and an Accept
 * button. Choosing an action pushes a ButtonSelectBox. Its callback hands any clashing binding the
 * action's old button through TestButton, relabels the button and stores the new value. Accept
 * sets the accept flag and writes the settings if the manager asks for it, while OnExit restores
 * the snapshot whenever accept is still false.
 */
namespace DallaLio.UI.Menus
{
    using System;
    using DallaLio.Link;
    using DallaLio.Layers;

    public class GamepadSettingsMenu : MenuBase, IGamerRequired
    {
        /// <summary>
        /// Settings object for this controller. Every handler writes straight into it, so edits are
        /// live before Accept.
        /// </summary>
        Game.PlayerSettings settings;
        ILoader content;
        MenuButton bullet, beam, shield, lightning, slow;
        MenuPivot rumble;
        /// <summary>
        /// Bindings captured when the menu opened. OnExit copies them back when the menu is left
        /// without accepting.
        /// </summary>
        XboxButton bulletk, beamk, shieldk, lightningk, slowk;
        bool originalRumble;
        /// <summary>
        /// Set only by AcceptSettingsCallback. OnExit reads it to decide whether the edits are kept
        /// or reverted.
        /// </summary>
        bool accept = false;

        public GamepadSettingsMenu(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            this.content = content;
            // Settings are looked up by the controller passed in, so the menu edits the bindings
            // of that controller's player.
            this.settings = Game.PlayerSettingsManager.GetSettings(controller);
            this.bulletk = settings.XboxBulletButton;
            this.beamk = settings.XboxBeamButton;
            this.shieldk = settings.XboxShieldButton;
            this.lightningk = settings.XboxLightningButton;
            this.slowk = settings.XboxSlowButton;
            this.originalRumble = settings.Rumble;

            SetButtonText("Reset To Defaults", new Action(ResetDefaults), "Select", null,
                          "Cancel", new Action(MenuBackCallback));
            AddTitle("Gamepad Input Settings");

            // Pivot index 0 is Off and 1 is On, so the starting index comes from the captured
            // rumble flag.
            AddMenuItem(rumble = new MenuPivot(renderer, font, "Rumble", new string[] { "Off", "On" },
                                               originalRumble ? 1 : 0, RumbleChanged, 1, .9f));

            // Each label starts from the binding captured above. TestButton later rebuilds labels
            // from the text before the colon, so titles must not contain one.
            bullet = new MenuButton(renderer, controller, font, BuildButtonString("Bullet", bulletk), 
                                    new MenuButtonCallback(BulletChanged), OriginX.Left, true, .9f);
            beam = new MenuButton(renderer, controller, font, BuildButtonString("Beam", beamk), 
                                  new MenuButtonCallback(BeamChanged), OriginX.Left, true, .9f);
            shield = new MenuButton(renderer, controller, font, BuildButtonString("Powerup", shieldk), 
                                    new MenuButtonCallback(ShieldChanged), OriginX.Left, true, .9f);
            lightning = new MenuButton(renderer, controller, font, BuildButtonString("Lightning", lightningk), 
                                       new MenuButtonCallback(LightningChanged), OriginX.Left, true, .9f);
            slow = new MenuButton(renderer, controller, font, BuildButtonString("Slow Move", slowk), 
                                  new MenuButtonCallback(SlowChanged), OriginX.Left, true, .9f);
            
            AddMenuItem(bullet);
            AddMenuItem(beam);
            AddMenuItem(shield);
            AddMenuItem(lightning);
            AddMenuItem(slow);

            // A blank title separates the binding buttons from the Accept button.
            AddTitle(" ", .6f);

            AddMenuItem(new MenuButton(renderer, controller, font, "Accept Changes", new MenuButtonCallback(AcceptSettingsCallback), OriginX.Left, true, .9f));
        }

        /// <summary>
        /// Writes a fixed default layout and rumble On into the settings object and relabels each
        /// button. The snapshot fields are left alone, so a later cancel still returns to the
        /// values the menu opened with.
        /// </summary>
        void ResetDefaults()
        {
            settings.Rumble = true;
            controller.ShouldRumble = settings.Rumble;
            rumble.SelectionIndex = 1;

            settings.XboxBulletButton = XboxButton.A;
            bullet.ChangeText(BuildButtonString("Bullet", settings.XboxBulletButton));
            bullet.PrepareQuads();

            settings.XboxBeamButton = XboxButton.X;
            beam.ChangeText(BuildButtonString("Beam", settings.XboxBeamButton));
            beam.PrepareQuads();

            settings.XboxShieldButton = XboxButton.RightShoulder;
            shield.ChangeText(BuildButtonString("Powerup", settings.XboxShieldButton));
            shield.PrepareQuads();

            settings.XboxLightningButton = XboxButton.Y;
            lightning.ChangeText(BuildButtonString("Lightning", settings.XboxLightningButton));
            lightning.PrepareQuads();

            settings.XboxSlowButton = XboxButton.LeftShoulder;
            slow.ChangeText(BuildButtonString("Slow Move", settings.XboxSlowButton));
            slow.PrepareQuads();
        }

        /// <summary>
        /// Index 1 means On, and any other index turns rumble off. The controller is updated at
        /// once, not only on Accept.
        /// </summary>
        void RumbleChanged(int i)
        {
            settings.Rumble = (i == 1) ? true : false;
            controller.ShouldRumble = settings.Rumble;
        }

        /// <summary>
        /// BuildButtonString("Beam", XboxButton.X) returns "Beam: %XX%". A button outside the eight
        /// listed cases is shown as "None".
        /// </summary>
        string BuildButtonString(string title, XboxButton button)
        {
            string buttonText = "None";
            switch (button)
            {
                case XboxButton.A: buttonText = "%XA%"; break;
                case XboxButton.B: buttonText = "%XB%"; break;
                case XboxButton.X: buttonText = "%XX%"; break;
                case XboxButton.Y: buttonText = "%XY%"; break;
                case XboxButton.LeftShoulder: buttonText = "%LS%"; break;
                case XboxButton.RightShoulder: buttonText = "%RS%"; break;
                case XboxButton.LeftTrigger: buttonText = "%LT%"; break;
                case XboxButton.RightTrigger: buttonText = "%RT%"; break;
            }

            return title + ": " + buttonText;
        }

        /// <summary>
        /// If the binding referenced by test already equals the newly chosen button, it takes the
        /// chosen action's previous button and its label is rebuilt. Example: Bullet is A and Beam
        /// is X, and the player picks X for Bullet. This is called with newVal X and existing A, so
        /// Beam becomes A and reads "Beam: %XA%".
        /// </summary>
        void TestButton(XboxButton newVal, XboxButton existing, MenuButton menuButton, ref XboxButton test)
        {
            if (test == newVal)
            {
                test = existing;
                menuButton.ChangeText(BuildButtonString(menuButton.text.DisplayText.Split(':')[0], test));
            }
        }

        /// <summary>
        /// existing is captured when the picker opens, before any change, and TestButton hands it
        /// to whichever action is displaced. All five bindings are checked, including the one being
        /// changed. For that one test equals existing, so a match only happens when the same button
        /// is picked again, and then nothing changes.
        /// </summary>
        void RunButtonChanged(MenuButton which, string name, XboxButton existing, Action<XboxButton> callback)
        {
            LayerManager.Push(new ButtonSelectBox(this, renderer, content, font, controller, name, delegate(XboxButton button)
            {
                TestButton(button, existing, bullet, ref settings.XboxBulletButton);
                TestButton(button, existing, beam, ref settings.XboxBeamButton);
                TestButton(button, existing, shield, ref settings.XboxShieldButton);
                TestButton(button, existing, lightning, ref settings.XboxLightningButton);
                TestButton(button, existing, slow, ref settings.XboxSlowButton);

                // The chosen action is relabelled and stored after the swaps, so its own entry
                // ends on the new button.
                which.ChangeText(BuildButtonString(name, button));
                callback(button);
            }));
        }

        /// <summary>
        /// Each of the five handlers passes its own button, label title and current binding, plus a
        /// setter for the matching settings field.
        /// </summary>
        void BulletChanged()
        {
            RunButtonChanged(bullet, "Bullet", settings.XboxBulletButton, delegate(XboxButton button)
            {
                settings.XboxBulletButton = button;
            });
        }

        void BeamChanged()
        {
            RunButtonChanged(beam, "Beam", settings.XboxBeamButton, delegate(XboxButton button)
            {
                settings.XboxBeamButton = button;
            });
        }

        void ShieldChanged()
        {
            RunButtonChanged(shield, "Powerup", settings.XboxShieldButton, delegate(XboxButton button)
            {
                settings.XboxShieldButton = button;
            });
        }

        void LightningChanged()
        {
            RunButtonChanged(lightning, "Lightning", settings.XboxLightningButton, delegate(XboxButton button)
            {
                settings.XboxLightningButton = button;
            });
        }

        void SlowChanged()
        {
            RunButtonChanged(slow, "Slow Move", settings.XboxSlowButton, delegate(XboxButton button)
            {
                settings.XboxSlowButton = button;
            });
        }

        /// <summary>
        /// accept is set before ExitMenu, so the restore in OnExit is skipped for this exit. The
        /// settings are written only when the manager reports that this controller's player needs
        /// it.
        /// </summary>
        void AcceptSettingsCallback()
        {
            accept = true;

            if (Game.PlayerSettingsManager.ShouldWritePlayerSettings(Game.PlayerManager.GetPlayer(controller)))
                Game.PlayerSettingsManager.WritePlayerSettings(Game.PlayerManager.GetPlayer(controller));

            ExitMenu();
        }

        /// <summary>
        /// Without accept, the rumble flag (reapplied to the controller) and all five bindings go
        /// back to the constructor's snapshot. This undoes both picks and Reset To Defaults.
        /// </summary>
        protected override void OnExit()
        {
            if (!accept)
            {
                settings.Rumble = originalRumble;
                controller.ShouldRumble = settings.Rumble;

                settings.XboxSlowButton = slowk;
                settings.XboxBulletButton = bulletk;
                settings.XboxBeamButton = beamk;
                settings.XboxShieldButton = shieldk;
                settings.XboxLightningButton = lightningk;
            }

            base.OnExit();
        }
    }
}
