/*
 * Builds a key-binding screen for the controller that last made a menu selection, with one button
 * per action. Each button pushes a KeySelectBox layer to capture a new key. Chosen keys are
 * written straight into the player's PlayerSettings. When the new key is already bound to another
 * action, that action receives the key being replaced, so the two bindings swap. Movement rows
 * appear only when no mouse control type is set. Bindings read at construction are restored in
 * OnExit unless Accept was pressed.
 */
using System;
using System.Collections.Generic;

using ProcyonPlatform;
using ProcyonPlatform.Math;

using DallaLio.Link;
using DallaLio.Layers;
using DallaLio.Game;

namespace DallaLio.UI.Menus
{
    public class KeySettingsMenu : MenuBase, IGamerRequired
    {
        private PlayerSettings settings;
        private ILoader content;
        private MenuButton up;
        private MenuButton down;
        private MenuButton left;
        private MenuButton right;
        private MenuButton bullet;
        private MenuButton beam;
        private MenuButton shield;
        private MenuButton lightning;
        private MenuButton slow;
        /// <summary>
        /// Bindings read through the combined properties at construction, used by OnExit to undo
        /// changes on cancel.
        /// </summary>
        private KeyMouseButton upk;
        private KeyMouseButton downk;
        private KeyMouseButton leftk;
        private KeyMouseButton rightk;
        private KeyMouseButton slowk;
        private KeyMouseButton bulletk;
        private KeyMouseButton beamk;
        private KeyMouseButton shieldk;
        private KeyMouseButton lightningk;
        private bool accept;
        /// <summary>
        /// Maps each button to its label so TestKey can rebuild the text of a button whose binding
        /// changed as a side effect.
        /// </summary>
        private Dictionary<MenuButton, string> nameLookup = new Dictionary<MenuButton, string>();

        public KeySettingsMenu(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            this.controller = controller.GetLastMenuSelectController();
            this.content = content;
            this.settings = PlayerSettingsManager.GetSettings(this.controller);
            upk = settings.UpKey;
            downk = settings.DownKey;
            leftk = settings.LeftKey;
            rightk = settings.RightKey;
            slowk = settings.SlowKey;
            bulletk = settings.BulletKey;
            beamk = settings.BeamKey;
            shieldk = settings.ShieldKey;
            lightningk = settings.LightningKey;

            SetButtonText("", null, "Accept Settings", AcceptSettingsCallback, "Cancel", MenuBackCallback);
            AddTitle("Key Assignments Settings");

            // With a mouse type set, only the four action rows are shown, at full scale; without a
            // mouse, nine rows plus a spacer are drawn at 0.8.
            float rowScale = 0.8f;
            if (settings.MouseType != MouseType.None)
            {
                rowScale = 1.0f;
            }

            this.up = new MenuButton(renderer, controller, font, BuildKeyButtonString("Up", upk), UpChanged, OriginX.Left, true, rowScale);
            this.down = new MenuButton(renderer, controller, font, BuildKeyButtonString("Down", downk), DownChanged, OriginX.Left, true, rowScale);
            this.left = new MenuButton(renderer, controller, font, BuildKeyButtonString("Left", leftk), LeftChanged, OriginX.Left, true, rowScale);
            this.right = new MenuButton(renderer, controller, font, BuildKeyButtonString("Right", rightk), RightChanged, OriginX.Left, true, rowScale);
            this.slow = new MenuButton(renderer, controller, font, BuildKeyButtonString("Slow Move", slowk), SlowChanged, OriginX.Left, true, rowScale);
            this.bullet = new MenuButton(renderer, controller, font, BuildKeyButtonString("Bullet", bulletk), BulletChanged, OriginX.Left, true, rowScale);
            this.beam = new MenuButton(renderer, controller, font, BuildKeyButtonString("Beam", beamk), BeamChanged, OriginX.Left, true, rowScale);
            this.shield = new MenuButton(renderer, controller, font, BuildKeyButtonString("Powerup", shieldk), ShieldChanged, OriginX.Left, true, rowScale);
            this.lightning = new MenuButton(renderer, controller, font, BuildKeyButtonString("Lightning", lightningk), LightningChanged, OriginX.Left, true, rowScale);

            // The movement and slow buttons are created and added to nameLookup in both modes, but
            // are only shown without a mouse.
            if (settings.MouseType == MouseType.None)
            {
                AddMenuItem(up);
                AddMenuItem(down);
                AddMenuItem(left);
                AddMenuItem(right);
                AddMenuItem(slow);
                // Spacer title, scaled with the rows, separating the movement keys from the action
                // keys.
                AddTitle(" ", 0.4f * rowScale);
            }
            AddMenuItem(bullet);
            AddMenuItem(beam);
            AddMenuItem(shield);
            AddMenuItem(lightning);

            nameLookup.Add(up, "Up");
            nameLookup.Add(down, "Down");
            nameLookup.Add(left, "Left");
            nameLookup.Add(right, "Right");
            nameLookup.Add(slow, "Slow Move");
            nameLookup.Add(bullet, "Bullet");
            nameLookup.Add(beam, "Beam");
            nameLookup.Add(shield, "Powerup");
            nameLookup.Add(lightning, "Lightning");
        }

        private string BuildKeyButtonString(string title, KeyMouseButton kmb)
        {
            // {1,-15} left-aligns the key description in a space-padded 15-character field, so the
            // rows line up as "Up: " plus the padded description.
            return string.Format("{0}: {1,-15}", title, KeyMouseButtonDesc.Get(kmb));
        }

        /// <summary>
        /// test is another action's binding, passed by ref. If it equals the newly chosen key, it
        /// receives the key being replaced and its button is relabelled; otherwise nothing changes.
        /// Example: if Bullet is Z and Beam is X, choosing X for Bullet sets Beam to Z.
        /// </summary>
        private void TestKey(KeyMouseButton newVal, KeyMouseButton existing, MenuButton button, ref KeyMouseButton test)
        {
            if (test == newVal)
            {
                test = existing;
                string name = nameLookup[button];
                button.ChangeText(BuildKeyButtonString(name, test));
            }
        }

        private void RunKeyButtonChanged(MenuButton which, string name, 
            KeyMouseButton existing, Action<KeyMouseButton> callback)
        {
            // The delegate runs later, when a key is chosen in the pushed box, and existing is the
            // binding captured when the box opened.
            LayerManager.Push(new KeySelectBox(this, renderer, content, font, controller, name, existing, true,
                delegate(KeyMouseButton newKmb)
            {
                // Conflicts are checked against the fields ending in Only without a mouse and
                // against the fields ending in Mouse with one. Movement keys are checked only
                // without a mouse, matching which rows are shown.
                if (settings.MouseType == MouseType.None)
                {
                    // The action being edited is also tested, but its field still holds existing,
                    // so that check can only assign existing back to it.
                    TestKey(newKmb, existing, this.up, ref settings.UpKey);
                    TestKey(newKmb, existing, this.down, ref settings.DownKey);
                    TestKey(newKmb, existing, this.left, ref settings.LeftKey);
                    TestKey(newKmb, existing, this.right, ref settings.RightKey);
                    TestKey(newKmb, existing, this.slow, ref settings.SlowKey);
                    TestKey(newKmb, existing, this.bullet, ref settings.BulletKeyOnly);
                    TestKey(newKmb, existing, this.beam, ref settings.BeamKeyOnly);
                    TestKey(newKmb, existing, this.shield, ref settings.ShieldKeyOnly);
                    TestKey(newKmb, existing, this.lightning, ref settings.LightningKeyOnly);
                }
                else
                {
                    TestKey(newKmb, existing, this.bullet, ref settings.BulletKeyMouse);
                    TestKey(newKmb, existing, this.beam, ref settings.BeamKeyMouse);
                    TestKey(newKmb, existing, this.shield, ref settings.ShieldKeyMouse);
                    TestKey(newKmb, existing, this.lightning, ref settings.LightningKeyMouse);
                }
                // The edited button is relabelled and the action's own setter runs after the
                // swaps, so the last write for this action is newKmb.
                which.ChangeText(BuildKeyButtonString(name, newKmb));
                callback(newKmb);
            }));
        }

        private void UpChanged()
        {
            // Each handler passes its current binding as existing and a setter that writes the
            // chosen key back through the combined property.
            RunKeyButtonChanged(up, "Up", settings.UpKey, delegate(KeyMouseButton kmb)
            {
                settings.UpKey = kmb;
            });
        }

        private void LeftChanged()
        {
            RunKeyButtonChanged(left, "Left", settings.LeftKey, delegate(KeyMouseButton kmb)
            {
                settings.LeftKey = kmb;
            });
        }

        private void RightChanged()
        {
            RunKeyButtonChanged(right, "Right", settings.RightKey, delegate(KeyMouseButton kmb)
            {
                settings.RightKey = kmb;
            });
        }

        private void DownChanged()
        {
            RunKeyButtonChanged(down, "Down", settings.DownKey, delegate(KeyMouseButton kmb)
            {
                settings.DownKey = kmb;
            });
        }

        private void BulletChanged()
        {
            RunKeyButtonChanged(bullet, "Bullet", settings.BulletKey, delegate(KeyMouseButton kmb)
            {
                settings.BulletKey = kmb;
            });
        }

        private void BeamChanged()
        {
            RunKeyButtonChanged(beam, "Beam", settings.BeamKey, delegate(KeyMouseButton kmb)
            {
                settings.BeamKey = kmb;
            });
        }

        private void ShieldChanged()
        {
            RunKeyButtonChanged(shield, "Powerup", settings.ShieldKey, delegate(KeyMouseButton kmb)
            {
                settings.ShieldKey = kmb;
            });
        }

        private void LightningChanged()
        {
            RunKeyButtonChanged(lightning, "Lightning", settings.LightningKey, delegate(KeyMouseButton kmb)
            {
                settings.LightningKey = kmb;
            });
        }

        private void SlowChanged()
        {
            RunKeyButtonChanged(slow, "Slow Move", settings.SlowKey, delegate(KeyMouseButton kmb)
            {
                settings.SlowKey = kmb;
            });
        }

        private void AcceptSettingsCallback()
        {
            accept = true;
            // The in-memory settings already hold the edits; this only decides whether they are
            // persisted.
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
                // Writes all nine kept bindings back through the same properties they were read
                // from at construction.
                settings.UpKey = upk;
                settings.DownKey = downk;
                settings.LeftKey = leftk;
                settings.RightKey = rightk;
                settings.SlowKey = slowk;
                settings.BulletKey = bulletk;
                settings.BeamKey = beamk;
                settings.ShieldKey = shieldk;
                settings.LightningKey = lightningk;
            }
            base.OnExit();
        }
    }
}
