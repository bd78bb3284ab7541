/*
 * Base layer for menu backdrops; it drives a shared opening and closing transition. Add pushes any
 * current backdrop onto a static stack, builds a new one by type and pushes it as a layer. Remove
 * restarts the current backdrop's transition as a closing one. TickInternal advances transitionT,
 * derives a transition amount and a brightness, and passes them to PositionBackground. When a
 * closing transition ends, it pops the layer, restores the previous backdrop and runs OnUnload
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaLio.Layers;
using DallaLio.Link;

namespace DallaLio.UI.Menus
{
    public abstract class MenuBackdrop : Layer
    {
        #region Declarations

        private const int TransitionDuration = 12;
        private const float textScale = 4.0f;

        private List<Layer> backdropLayers = new List<Layer>();

        protected IRenderer renderer;
        protected float transitionT;
        private bool firstTransition = true;
        private bool transitioning = true;

        private static Stack<MenuBackdrop> backdropStack = new Stack<MenuBackdrop>();
        private static MenuBackdrop backdrop;

        /// <summary>
        /// One-shot callback run after a closing transition finishes. Add clears it, so callers
        /// must set it after adding.
        /// </summary>
        public static MenuCompletelyUnloaded OnUnload = null;

        #endregion

        #region Constructor

        public MenuBackdrop(IRenderer renderer, ILoader content, IFont font)
            : base(LayerOptions.TitleSafe, false, true)
        {
            this.renderer = renderer;
            BlockUpdate = true;
        }

        #endregion

        #region Stack

        public static void Add(IRenderer renderer, ILoader content, IFont font, MenuBackdropType type)
        {
            if (backdrop != null)
                backdropStack.Push(backdrop);

            OnUnload = null;

            switch (type)
            {
                case MenuBackdropType.Black:
                    backdrop = new BlackMenuBackdrop(renderer, content, font);
                    break;
                case MenuBackdropType.Main:
                    {
                        bool push = false;
                        // The starfield and title layers are pushed only when absent; the Main
                        // backdrop is told whether it pushed them so it knows whether to fade in.
                        if (!LayerManager.Contains(typeof(Starfield)))
                        {
                            push = true;
                            LayerManager.Push(new Starfield(renderer, content));
                            LayerManager.Push(new TitleLayer(renderer, content, TitlePosition.Top, "Procyon"));
                        }

                        backdrop = new MainMenuBackdrop(renderer, content, font, push);
                    }
                    break;
                case MenuBackdropType.Pause:
                    backdrop = new PauseMenuBackdrop(renderer, content, font);
                    break;
                case MenuBackdropType.Darken:
                    backdrop = new DarkenMenuBackdrop(renderer, content, font);
                    break;
            }

            backdrop.transitionT = 0;
            LayerManager.Push(backdrop);
        }

        /// <summary>
        /// Requires a current backdrop from Add. Clearing firstTransition makes TickInternal take
        /// the closing branch when transitionT reaches 1.
        /// </summary>
        public static void Remove()
        {
            backdrop.firstTransition = false;
            backdrop.transitioning = true;
            backdrop.transitionT = 0;
        }

        #endregion

        #region Subclass Methods

        protected virtual void DrawBackground()
        {
        }

        protected virtual void PositionBackground(float transitionAmount, float brightness)
        {
        }

        #endregion

        #region Main Methods

        protected override void DrawInternal()
        {
            DrawBackground();
            base.DrawInternal();
        }

        protected override void TickInternal(float dt)
        {
            if (transitioning)
            {
                // The step is about 1/12, so transitionT reaches 1 once dt adds up to 12, for
                // example 12 ticks with a dt of 1.
                transitionT += 0.0833333358f * dt;
                if (transitionT >= 1.0f)
                {
                    if (!firstTransition)
                    {
                        // Pops the top layer, then makes the previously stacked backdrop current
                        // again, or null when the stack is empty.
                        LayerManager.Pop();
                        if (backdropStack.Count > 0)
                            backdrop = backdropStack.Pop();
                        else
                            backdrop = null;

                        if (OnUnload != null)
                        {
                            OnUnload();
                            OnUnload = null;
                        }
                    }
                    else
                    {
                        transitioning = false;
                        firstTransition = false;
                    }
                }
            }

            // These defaults apply once the opening transition is over: fully shown, at brightness
            // 0.3.
            float transitionAmount = 1.0f;
            float brightness = 0.3f;
            if (transitioning)
            {
                // Closing runs the amount from 1 to 0 and brightness from 0.3 to 1. Opening runs
                // the amount from 0 to 1 and brightness from 1 to 0.3. At transitionT 0.5 while
                // opening, the amount is 0.5 and brightness is 1 - 0.7 * 0.5 = 0.65.
                if (!firstTransition)
                {
                    transitionAmount = 1.0f - transitionT;
                    brightness = brightness + (1.0f - brightness) * transitionT;
                }
                else
                {
                    transitionAmount = transitionT;
                    brightness = 1.0f + (brightness - 1.0f) * transitionT;
                }
            }

            if (!transitioning)
                firstTransition = false;
            
            PositionBackground(transitionAmount, brightness);

            base.TickInternal(dt);
        }

        #endregion
    }
}
