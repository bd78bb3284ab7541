/*
 * Lets one or two players join by pressing a controller button or clicking a slot. Each one is
 * signed in and stored in PlayerManager.Player1 or Player2 and in the matching slot button.
 * TickInternal handles joining, backing out for each player and beginning every frame, keeping
 * slot 0 filled before slot 1 and playerCount in step with the filled slots. Player1 is cleared on
 * entry, and BackCallback restores the earlier Player 1. Beginning opens ModeSelect in
 * single-player or multiplayer form, driven by Player 1's controller.
 */
using System;

using DallaLio.Layers;
using DallaLio.Link;

using DallaLio.UI.Menus;
using DallaLio.Game;

namespace DallaLio.UI
{
    public class PlayerSelection : MenuBase
    {
        /// <summary>
        /// Number of joined players, 0 to 2; it is also the index of the next slot to fill.
        /// </summary>
        int playerCount = 0;

        ILoader content;

        /// <summary>
        /// Saved so leaving this screen with Back restores whoever was Player 1 before.
        /// </summary>
        PlayerInfo oldPlayer1;

        PlayerSelectButton[] buttons = new PlayerSelectButton[2];

        public PlayerSelection(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            oldPlayer1 = PlayerManager.Player1;
            PlayerManager.Player1 = null;

            this.content = content;

            AddTitle("Choose Player(s)");
            SetButtonText("", null, "", null, "Back", new System.Action(BackCallback));

            buttons[0] = new PlayerSelectButton(renderer, content, font, null, 1, "Player1Thumb");
            buttons[1] = new PlayerSelectButton(renderer, content, font, null, 2, "Player2Thumb");
            AddMenuItem(buttons[0]);
            AddMenuItem(buttons[1]);
        }

        void BackCallback()
        {
            PlayerManager.Player1 = oldPlayer1;
            PlayerManager.Player2 = null;
            MenuBackCallback();
        }

        void JoinGameCallback()
        {
        }

        void StartGameCallback()
        {
        }

        void LeaveGameCallback()
        {
        }

        void BeginCallback()
        {
            GameSettings.LastPlayer1 = PlayerManager.Player1.Gamertag;
            GameSettings.Write();

            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);

            // One joined player opens the single-player mode list; two open the multiplayer list.
            if (playerCount == 1)
            {
                SubMenu(new ModeSelect(this, renderer, content, font, PlayerManager.Player1.Controller, false));
            }
            else
            {
                SubMenu(new ModeSelect(this, renderer, content, font, PlayerManager.Player1.Controller, true));
            }
        }

        protected override void TickInternal(float dt)
        {
            PlayerInfo p2 = PlayerManager.Player2;

            // Keeps slots packed: if only slot 1 holds a player, that player moves to slot 0 and
            // Player2 becomes Player1.
            if (buttons[1].Player != null && buttons[0].Player == null)
            {
                buttons[0].Player = buttons[1].Player;
                buttons[1].Player = null;

                PlayerManager.Player1 = PlayerManager.Player2;
                PlayerManager.Player2 = null;
            }

            if (buttons[0].Player == null)
            {
                PlayerManager.Player1 = null;
            }

            buttons[0].Available = true;
            // The second slot is offered only once someone has joined.
            buttons[1].Available = playerCount >= 1;

            // Input is handled only while the menu is not transitioning; base.TickInternal still
            // runs below.
            if (!transitioning)
            {
                IController c = ProcyonContext.ControlManager.FindController();

                // A mouse click on the next open slot counts as a keyboard join. For the second
                // slot this applies only when Player 1 is not already on the keyboard.
                if((playerCount < 1 && buttons[0].TestMouse()) || playerCount == 1 && PlayerManager.Player1.Controller != null 
                    && ProcyonContext.ControlManager.KeyboardController != PlayerManager.Player1.Controller && buttons[1].TestMouse())
                {
                    c = ProcyonContext.ControlManager.KeyboardController;
                }
                     
                // A join is allowed when nobody has joined, or when one player has joined and the
                // new controller differs from Player 1's, so one controller cannot fill both
                // slots.
                if (c != null && (playerCount < 1 || (playerCount < 2 && PlayerManager.Player1.Controller != null && c != PlayerManager.Player1.Controller)))
                {
                    ProcyonContext.SoundEffects.Play("UI_MenuForward");
                    TrySignIn(content, c, false, false, true, delegate()
                    {
                        PlayerInfo player = PlayerManager.GetPlayer(c);

                        if (playerCount == 0)
                        {
                            PlayerManager.Player1 = player;
                        }
                        else
                        {
                            PlayerManager.Player2 = player;
                        }

                        // The player fills slot playerCount before the count rises. From 0 the
                        // player goes to slot 0 as Player1 and the count becomes 1. Disabling
                        // canBackOut stops this menu's own back action from leaving while players
                        // are joined.
                        buttons[playerCount].Player = player;
                        canBackOut = false;
                        this.controller.Lock();
                        playerCount++;

                        if (playerCount == 1)
                        {
                            SetButtonText("", null, "Begin 1P", new System.Action(BeginCallback), "", null);
                        }
                        else
                        {
                            SetButtonText("", null, "Begin 2P", new System.Action(BeginCallback), "", null);
                        }
                    });
                }
                else if (playerCount >= 1 && PlayerManager.Player1 != null && PlayerManager.Player1.Controller.MenuBack)
                {
                    // When Player 1 backs out, Player 2, if any, moves up to slot 0 and Player1.
                    // At zero players, leaving the screen is allowed again and the Back label
                    // returns.
                    ProcyonContext.SoundEffects.Play("UI_MenuBackward");
                    PlayerManager.Player1 = PlayerManager.Player2;
                    buttons[0].Player = buttons[1].Player;
                    buttons[1].Player = null;
                    PlayerManager.Player2 = null;
                    playerCount--;

                    if (playerCount == 0)
                    {
                        canBackOut = true;
                        this.controller.Lock();
                        SetButtonText("", null, "", null, "Back", new System.Action(BackCallback));
                    }
                    else
                    {
                        SetButtonText("", null, "Begin 1P", new System.Action(BeginCallback), "", null);
                    }
                }
                else if (playerCount == 2 && PlayerManager.Player2 != null && PlayerManager.Player2.Controller.MenuBack)
                {
                    // When Player 2 backs out, only slot 1 is cleared and the Begin 1P label set
                    // earlier stays unchanged.
                    ProcyonContext.SoundEffects.Play("UI_MenuBackward");
                    buttons[1].Player = null;
                    PlayerManager.Player2 = null;
                    playerCount--;
                }
                else
                {
                    // Either joined player pressing select begins. The return skips
                    // base.TickInternal for this frame once the submenu is opened.
                    if (playerCount >= 1 && PlayerManager.Player1 != null && PlayerManager.Player1.Controller.MenuSelect)
                    {
                        ProcyonContext.SoundEffects.Play("UI_MenuForward");
                        BeginCallback();
                        return;
                    }
                    else if (playerCount == 2 && PlayerManager.Player2 != null && PlayerManager.Player2.Controller.MenuSelect)
                    {
                        ProcyonContext.SoundEffects.Play("UI_MenuForward");
                        BeginCallback();
                        return;
                    }
                }
            }

            base.TickInternal(dt);
        }

    }
}
