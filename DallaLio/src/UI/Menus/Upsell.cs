/*
 * Shows a promotional menu with a bulleted message, a single "Okay" back button and a full-screen
 * textured quad. The quad's texture is loaded once on the shared work thread pool. The constructor
 * queues that load only if it has not been queued before, and adds a darkening backdrop if none is
 * present. Each tick lays the quad out for portrait or landscape. A string-named state machine
 * then waits on the static loaded flag, fades the quad in over 20 ticks, and switches to FadeOut
 * once the menu starts a forward transition.
 */
using System;
using System.Collections.Generic;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Menus
{

    class Upsell : MenuBase
    {
        /// <summary>
        /// Shared by all Upsell instances: TexLoader writes it on a work thread and WaitForLoad
        /// reads it on the tick thread; loaded is set only after upsell has been assigned.
        /// </summary>
        private static ITexture upsell;
        private static bool loaded = false;
        /// <summary>
        /// Guards the enqueue so the texture load is queued at most once, even if several Upsell
        /// menus are built before it finishes.
        /// </summary>
        private static bool queued = false;
        /// <summary>
        /// Work item that fills the static texture fields, using the loader passed by whichever
        /// constructor queued it.
        /// </summary>
        class TexLoader : IWorkThreadItem {
            ILoader content;
            public TexLoader(ILoader content) {
                this.content = content;
            }
            public void Run() {
                upsell = content.Load<ITexture>("Textures/Upsell", true);
                loaded = true;
            }
        }

        private Layers.TexturedQuad backQuad;
        private MenuMessage description;

        StateMachine machine;

        private bool removeBack;

        public Upsell (MenuBase parent, IRenderer renderer, ILoader content,
            IFont font, IController controller)
            : base (renderer, parent,font, controller, true){
            // The quad starts with a zero color, so nothing shows until the texture arrives and
            // FadeIn raises the color.
            backQuad = new Layers.TexturedQuad(renderer, content, 1, 1, 0);
            backQuad.UseLayerLayout = false;
            backQuad.Color = Vector4.Zero;

            if (!queued) {
                queued = true;
                ProcyonContext.ThreadPool.EnqueueWork(new TexLoader(content));
            }

            // Remembers whether this menu added the darken backdrop, so CanExit removes only a
            // backdrop it added itself.
            if (!LayerManager.Contains(typeof(DarkenMenuBackdrop))) {
                removeBack = true;
                MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);
            }

            string text = "\n\n- Five exciting levels filled with\nexplosions and near escapes!\n\n" +
                    "- Increasingly-large boss fights!\n\n" +
                    "- Attrition and Survival modes for extra\nfun and/or challenge!\n\n" +
                    "- Original faux-orchestral soundtrack is\nlike music to your ears! Because it\nIS music. For your ears.\n\n" + 
                    "- Save the Earth! Please don't leave us to die!";

            // Only the last slot is labelled; it sends "Okay" to the base class back callback.
            SetButtonText("", null, "", null, "Okay", MenuBackCallback);

            // Text is allowed a wider line in landscape than in portrait.
            float maxWidth = 2.3076923f;
            if (ProcyonContext.Portrait)
                maxWidth = 1.7307693f;
            description = new MenuMessage(this, renderer, content, controller, font, text, OriginX.Left, 0.9f, maxWidth, 0.8f);
            AddMenuItem(description);

            AddElement(backQuad);

            // State names are strings and must match the [State] method names below exactly.
            machine = new StateMachine(this, "WaitForLoad");
        }

        protected override bool CanExit(bool forceExit)
        {
            bool exit = base.CanExit(forceExit);
            // The backdrop is dropped when base allows the exit or the exit is forced, but the
            // method still returns the base result.
            if (exit || forceExit) {
                if (removeBack) {
                    MenuBackdrop.Remove();
                }
            }
            return exit;
        }

        protected override void TickInternal(float dt)
        {
            // In portrait the quad is shortened to h and shifted on Y by (1 - h) * 0.5, about
            // 0.342 for this h; landscape restores full height at the origin.
            if (ProcyonContext.Portrait) {
                float h = 0.31640625f;
                backQuad.SetRawHeight(h);
                backQuad.Position = new Vector2(0, (1 - h) * 0.5f);
            }else
            {
                backQuad.SetRawHeight(1);
                backQuad.Position = default(Vector2);
            }
            base.TickInternal(dt);
            // The State check stops FadeOut from being re-entered on every tick of the transition,
            // which would restart its timer and re-capture its start color.
            if (transitioning && transitioningForward && machine.State != "FadeOut") {
                machine.State = "FadeOut";
            }
            machine.Tick(dt);
        }

        /// <summary>
        /// Idle state after FadeIn ends; the quad keeps whatever color it last had.
        /// </summary>
        [State]
        void Nothing(StateInfo info)
        {
        }

        [State]
        void WaitForLoad(StateInfo info)
        {
            // Polls the static flag each tick; until it is set, the quad stays transparent and has
            // no texture.
            info.OnTick = (dt) =>
                {
                    if (loaded)
                    {
                        // The color is zeroed before the texture is attached, so the texture is
                        // never shown at full strength before FadeIn runs.
                        backQuad.Color = default(Vector4);
                        backQuad.Texture = upsell;
                        machine.State = "FadeIn";
                    }
                };
        }

        [State]
        void FadeIn(StateInfo info)
        {
            // tick lives in the closure shared by OnBegin and OnTick; OnBegin resets it, so
            // re-entering the state restarts the fade.
            float tick = 0f;
            float fadeTime = 20f;
            info.OnBegin = () =>
                {
                    tick = 0;
                };
            info.OnTick = (dt) =>
                {
                    tick += dt;
                    // Progress runs 0→1 over fadeTime; for example, tick 10 gives SmoothEnd(0.5).
                    // All four components, alpha included, are scaled by t.
                    float t = Interpolation.SmoothEnd(tick / fadeTime);
                    backQuad.Color = Vector4.One * t;
                    if (tick >= fadeTime) {
                        machine.State = "Nothing";
                    }
                };
        }

        [State]
        void FadeOut(StateInfo info)
        {
            float tick = 0f;
            float fadeTime = 20f;
            Vector4 initialColor = default(Vector4);
            Vector4 initialColor2 = default(Vector4);
            info.OnBegin = () =>
                {
                    tick = 0;
                    // Captures the color reached so far, so the fade-out scales down from it even
                    // if FadeIn was cut short.
                    initialColor = backQuad.Color;
                    initialColor2 = backQuad.Color;
                };
            info.OnTick = (dt) =>
                {
                    tick += dt;
                    // The factor falls from 1 toward 0 as tick nears fadeTime; for example, tick
                    // 10 gives 1 - SmoothStart(0.5).
                    float t = 1-Interpolation.SmoothStart(tick / fadeTime);
                    backQuad.Color = initialColor * t;

                    backQuad.Color = initialColor2 * t;
                };
        }
    }
}
