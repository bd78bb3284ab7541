/*
 * Builds the main menu, used both at the title screen (root) and as the pause menu over a running
 * game, with the root flag choosing which buttons appear. Button callbacks push confirmation
 * message boxes or submenus onto the LayerManager. Several of them empty the whole layer stack and
 * push a fresh root Main menu or the intro. The constructor adds a menu backdrop only in some
 * cases and records that in removeBackdrop, so CanExit removes only a backdrop this instance
 * added. When a root menu is backed out of by input, CanExit queues a title transition and a
 * StartScreen to run when the backdrop unloads.
 */
using System;
using System.Collections.Generic;

using DallaLio.Layers;
using DallaLio.Link;

using DallaLio.Game;

namespace DallaLio.UI.Menus
{
    class Main : MenuBase
    {
        ILoader content;

        /// <summary>
        /// True for the title-screen menu, false for the pause menu over a game; it decides the
        /// theme music, the backdrop type, the button set and the behaviour of CanExit.
        /// </summary>
        bool root;

        /// <summary>
        /// Set only when this instance added a backdrop, so nested Main menus never remove a
        /// backdrop they did not create.
        /// </summary>
        bool removeBackdrop;

        static MessageBoxSelection selectionHandler;
        /// <summary>
        /// The public constructor always allows pausing, so a non-root menu gets the Pause
        /// backdrop and never Darken.
        /// </summary>
        public Main(MenuBase parent, IRenderer renderer, ILoader content, IFont font, IController controller, bool root)
            : this(parent, renderer, content, font, controller, root, true)
        {
        }

        /// <summary>
        /// Root menus always get the Main backdrop; for non-root menus allowPause chooses Pause
        /// over Darken.
        /// </summary>
        protected Main(MenuBase parent, IRenderer renderer, ILoader content, IFont font, IController controller, bool root, bool allowPause)
            : base(renderer, parent, font, controller, true)
        {
            // Only the root menu starts the theme; a pause menu leaves the music alone here.
            if (root)
            {
                ProcyonContext.Music.Play("Theme");
            }

            this.root = root;

            // A backdrop is added when none is present, or whenever a GameLayer exists even if one
            // is already there. For example, pausing during play takes the second branch and adds
            // a Pause backdrop.
            if (!LayerManager.Contains(typeof(MenuBackdrop)) || LayerManager.Contains(typeof(GameLayer)))
            {
                removeBackdrop = true;
                MenuBackdrop.Add(renderer, content, font, root ? MenuBackdropType.Main : allowPause ? MenuBackdropType.Pause : 
                    MenuBackdropType.Darken);
            }

            this.renderer = renderer;
            this.content = content;

            AddTitle("Main Menu");

            if (!root)
            {
                // In the pause menu the back slot reads Return to Game and is wired to
                // ResumeGameSelected, which simply closes this menu.
                SetButtonText("", null, "Select", null, "Return to Game", new System.Action(ResumeGameSelected));
            }

            AddButton("Start New Game", new MenuButtonCallback(StartGameSelected));

            if (!root)
            {
                AddButton("Restart", new MenuButtonCallback(Restart));
            }

            AddButton("High Scores", new MenuButtonCallback(delegate
                {
                    SubMenu(new HighScoreMenu(renderer, content, this, font, controller));
                }));

            AddButton("Help & Options", new MenuButtonCallback(HelpOptionsSelected));

            if (root)
            {
                AddButton("Replay Intro", new MenuButtonCallback(delegate
                    {
                        // The handler is assigned before ExitAllMenus runs, so it is in place when
                        // the backdrop unloads; it then empties every layer and pushes the intro.
                        MenuBackdrop.OnUnload = delegate()
                            {
                                while (LayerManager.Top() != null)
                                {
                                    LayerManager.Pop();
                                }
                                LayerManager.Push(new GameIntro(renderer, content, font));
                            };
                        MenuBase.ExitAllMenus(null);
                    }));
                AddButton("Exit Game", new MenuButtonCallback(ReturnToArcade));
            }
            else
            {
                AddButton("End Game", new MenuButtonCallback(EndGame));
            }
        }

        void ResumeGameSelected()
        {
            ExitMenu();
        }

        /// <summary>
        /// Empties every layer, including any game, locks the controls, pushes a new root menu, and
        /// ticks it in steps of 1.0 with input disabled until its transition finishes. The caller
        /// gets back a menu that is already settled and can act on it at once.
        /// </summary>
        private Main FullAddMenu(IController controller)
        {
            while (LayerManager.Top() != null)
            {
                LayerManager.Pop();
            }

            ProcyonContext.ControlManager.Lock();
            Main menu = new Main(null, renderer, content, font, null, true);
            LayerManager.Push(menu);

            menu.AllowInput = false;
            while (menu.Transitioning)
            {
                menu.Tick(1.0f);
            }
            menu.AllowInput = true;

            return menu;
        }

        void YesSinglePlayerSelected()
        {
            // After a confirmed new game from the pause menu, the stack is rebuilt around a fresh
            // root menu. Calling StartGameSelected on that menu finds no GameLayer, so it opens
            // player selection with the root menu as its parent.
            FullAddMenu(controller).StartGameSelected();
        }

        void StartGameSelected()
        {
            // A running game needs confirmation before a new one starts; otherwise player
            // selection opens directly.
            if (LayerManager.Contains(typeof(GameLayer)))
            {
                LayerManager.Push(new MessageBox(this, renderer, content, font, controller,
                    "Are you sure you wish to end the current game?", MessageType.YesNo)
                {
                    AButtonPressed = YesSinglePlayerSelected,
                });
            }
            else
            {
                SubMenu(new PlayerSelection(renderer, content, this, font, controller));
            }
        }

        void Restart()
        {
            LayerManager.Push(new MessageBox(this, renderer, content, font, controller,
                "Are you sure you wish to restart the current game?", MessageType.YesNo)
                {
                    AButtonPressed = delegate()
                    {
                        // Takes the GameLayer at entry 0, flags its level to restart, and closes
                        // the menu so play resumes into the restart.
                        GameLayer layer = LayerManager.GetEntry<GameLayer>(0);

                        layer.Level.Restart = true;

                        ResumeGameSelected();
                    },
                });
        }

        void Leaderboards()
        {
        }

        void Achievements()
        {
            SubMenu(new MessageBox(this, renderer, content, font, controller,
                "No Achievements\nSeriously, there is nothing\nhere.", MessageType.Okay));
        }

        void HelpOptionsSelected()
        {
            SubMenu(new HelpOptions(renderer, content, this, font, controller));
        }

        void EndGame()
        {
            LayerManager.Push(new MessageBox(this, renderer, content, font, controller,
                "Are you sure you wish to end the current game?", MessageType.YesNo)
            {
                AButtonPressed = YesEndGame,
            });
        }

        void YesEndGame()
        {
            // The game layer is removed along with everything else, so the new root menu finds no
            // backdrop, adds a Main one and plays the theme.
            while (LayerManager.Top() != null)
            {
                LayerManager.Pop();
            }

            LayerManager.Push(new Main(null, renderer, content, font, null, true));
        }

        void ReturnToArcade()
        {
            MessageBox mb = new MessageBox(this, renderer, content, font, controller,
                "Are you sure you wish to exit Procyon\nand leave humanity to its fate?", MessageType.YesNo);
            mb.AButtonPressed = delegate()
            {
                // Only sets the exit flag; no layers are popped here.
                ProcyonContext.ShouldExit = true;
            };

            SubMenu(mb);
        }

        /// <summary>
        /// Always returns true, so exit is never blocked; the method only tidies up the backdrop.
        /// </summary>
        protected override bool CanExit(bool forceExit)
        {
            if (removeBackdrop)
            {
                // Applies only to the root menu when the player backs out with input, not when it
                // is closed by code.
                if (root && BackingOutFromInput)
                {
                    MainMenuBackdrop.NoFade();

                    // Uses += so any handler already on OnUnload still runs. Once the backdrop
                    // unloads, the title moves to centre and a StartScreen is pushed after it
                    // arrives.
                    MenuBackdrop.OnUnload += delegate()
                    {
                        LayerManager.GetEntry<TitleLayer>(0).Transition(TitlePosition.Center, delegate()
                        {
                            LayerManager.Push(new StartScreen(renderer, content, font));
                        }, 30);
                    };
                }
                MenuBackdrop.Remove();
            }
            return true;
        }
    }
}
