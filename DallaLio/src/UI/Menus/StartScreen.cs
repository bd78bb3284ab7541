/*
 * Shows a "Start Game" prompt with a button icon, slides it in, and waits for a mouse click or any
 * controller input. It then slides the prompt out while the title layer moves to centre, and
 * finally replaces itself with the root Main menu. A StateMachine runs the animation through
 * TransitioningIn, Nothing, TransitioningOut and NothingOut. It is ticked from DrawInternal with
 * the dt saved by TickInternal. The swap waits until both the slide-out has ended and the title
 * transition callback has fired.
 */
using System.Diagnostics;
using ProcyonPlatform.Math;

using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;
using DallaLio.Game;

namespace DallaLio.UI.Menus
{
    public class StartScreen : Layer
    {
        const float textScale = 8.0f;

        ILoader content;
        IRenderer renderer;
        IFont font;
        Text text;
        TexturedQuad button;
        Vector4 color;

        StateMachine machine;

        bool transitionedOut = false;

        IController controlChoice;

        bool titleInPlace = false;

        /// <summary>
        /// The latest tick delta, kept so DrawInternal can tick the state machine.
        /// </summary>
        float dt;

        public StartScreen(IRenderer renderer, ILoader content, IFont font)
            : base(LayerOptions.TitleSafe | LayerOptions.LockHeight, false, false)
        {
            machine = new StateMachine(this, "TransitioningIn");

            this.content = content;
            this.renderer = renderer;
            this.font = font;

            const float height = 8.0f;

            button = new TexturedQuad(renderer, content, height, height, 0.01f, "StartButton");
            button.OriginX = OriginX.Right;
            button.OriginY = OriginY.Bottom;

            text = new Text(renderer, font, 20, height);
            text.OriginX = OriginX.Right;
            text.OriginY = OriginY.Bottom;
            text.DisplayText = "Start Game";
            color = text.Color;

            AddElement(text);
            AddElement(button);

            // Both items start 32 units down, the slid-out offset. The button sits to the left of
            // the right-aligned text with a 0.5 gap.
            button.Position = new Vector2(-text.Width - 0.5f, 32.0f);
            text.Position = new Vector2(0.0f, 32.0f);
        }

        /// <summary>
        /// Idle states: input is accepted only in Nothing, and NothingOut is where the machine
        /// stays after sliding out.
        /// </summary>
        [State]
        void Nothing(StateInfo info) { }
        [State]
        void NothingOut(StateInfo info) { }

        [State]
        void TransitioningIn(StateInfo info)
        {
            // Timing comes from a Stopwatch started in OnBegin, not from dt, so the slide-in lasts
            // 200 ms whatever the tick rate.
            Stopwatch watch = new Stopwatch();

            info.OnBegin = delegate()
                {
                    watch.Start();
                };

            info.OnTick = delegate(float dt)
                {
                    int t = (int)watch.ElapsedMilliseconds;

                    // Progress is t / 200: at t = 100 the offset is eased halfway from 32 to 0.
                    // Progress can pass 1 on the last tick, so OnEnd snaps the offset to exactly
                    // 0.
                    float displacement = Interpolation.SmoothEnd(32.0f, 0.0f, ((float)t) / (200.0f));

                    button.Position = new Vector2(button.Position.X, displacement);
                    text.Position = new Vector2(text.Position.X, displacement);

                    if (t >= 200.0f)
                    {
                        machine.State = "Nothing";
                    }
                };

            info.OnEnd = delegate ()
                {
                    button.Position = new Vector2(button.Position.X, 0.0f);
                    text.Position = new Vector2(text.Position.X, 0.0f);
                };
        }

        [State]
        void TransitioningOut(StateInfo info)
        {
            Stopwatch watch = new Stopwatch();

            info.OnBegin = delegate()
                {
                    watch.Start();
                };

            info.OnTick = delegate(float dt)
                {
                    int t = (int)watch.ElapsedMilliseconds;

                    // The slide-out lasts 400 ms and eases from 0 to 32 with SmoothStart, twice
                    // the length of the slide-in.
                    float displacement = Interpolation.SmoothStart(0.0f, 32.0f, ((float)t) / (400.0f));

                    button.Position = new Vector2(button.Position.X, displacement);
                    text.Position = new Vector2(text.Position.X, displacement);

                    if (t >= 400.0f)
                    {
                        machine.State = "NothingOut";
                    }
                };

            info.OnEnd = delegate()
                {
                    button.Position = new Vector2(button.Position.X, 32.0f);
                    text.Position = new Vector2(text.Position.X, 32.0f);

                    // Checked in TickInternal together with titleInPlace before the swap to the
                    // menu.
                    transitionedOut = true;
                };
        }

        protected override void TickInternal(float dt)
        {
            this.dt = dt;

            base.TickInternal(dt);

            // The highlight shows only while the mouse is over the text and this screen is the top
            // layer.
            if (text.TestMouse() && this == LayerManager.Top())
            {
                text.Color = Colors.Selected;
            }
            else
            {
                text.Color = color;
            }

            IController c = null;

            // A mouse click on the top layer counts as a keyboard controller press. Otherwise,
            // when FindController returns a controller, the cursor is hidden until the mouse
            // moves.
            if (ProcyonContext.ControlManager.MousePressed && this == LayerManager.Top())
            {
                c = ProcyonContext.ControlManager.KeyboardController;
            }
            else
            {
                c = ProcyonContext.ControlManager.FindController();

                if (c != null)
                {
                    ProcyonContext.ControlManager.HideMouseUntilMove();
                }
            }

            // Input is acted on only in the Nothing state, so presses during the slide-in or after
            // starting do nothing.
            if (c != null && machine.State == "Nothing")
            {
                // High scores are loaded on the first start only, when they are not yet loaded.
                if (!HighScores.Loaded)
                {
                    HighScores.Load();
                }
                controlChoice = c;
                machine.State = "TransitioningOut";
                TitleLayer layer = LayerManager.GetEntry<TitleLayer>(0);
                layer.Transition(TitlePosition.Center, delegate()
                {
                    titleInPlace = true;
                }, 30);
                ProcyonContext.SoundEffects.Play("UI_GameStart");
            }

            // Both flags are needed, and either may be set first. The screen pops itself and
            // pushes the root menu.
            if (transitionedOut && titleInPlace)
            {
                LayerManager.Pop();
                LayerManager.Push(new Main(null, renderer, content, font, null, true));
            }
        }

        protected override void DrawInternal()
        {
            machine.Tick(dt);
            base.DrawInternal();
        }
    }
}
