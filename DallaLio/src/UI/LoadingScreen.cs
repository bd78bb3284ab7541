/*
 * Covers level loading with a briefing. It pushes the briefing layer, waits for the briefing's
 * music to be prepared, fades in from black and runs the firstTick callback. It then waits until
 * the renderer queue and the thread pool are both empty and Ready has been set from outside. After
 * that it lets the briefing play with a skip menu on top, fades back to black, completes the
 * briefing, pops two layers and runs the final callback. A StateMachine steps through these
 * phases, and each state moves on by assigning machine.State.
 */
using System.Diagnostics;
using System.Linq;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using DallaLio.UI.Menus;
using DallaLio.UI.Briefings;
using ProcyonPlatform;
using ProcyonPlatform.Math;

namespace DallaLio.UI
{
    public class LoadingScreen : Layer, IGamerRequired
    {
        private Stopwatch clock = new Stopwatch();

        /// <summary>
        /// Set by outside code. Loading only moves on when this is true and the renderer queue and
        /// thread pool are also empty.
        /// </summary>
        public bool Ready { get; set; }

        private LoadingScreenCallback callback;
        private LoadingScreenCallback firstTick;
        private IRenderer renderer;
        private ILoader content;
        private IFont font;
        private BriefingBase briefing;
        private Text text;
        private TexturedQuad spinner;
        private ColorQuad quad;
        private StateMachine machine;
        private long startTime;
        private BriefingSkipMenu menu;

        public LoadingScreen( LoadingScreenCallback firstTick, LoadingScreenCallback callback, IRenderer renderer, ILoader content, IFont font, BriefingBase briefing )
            : base( LayerOptions.TitleSafe, true, false )
        {
            Ready = false;

            this.renderer = renderer;
            this.content = content;
            this.font = font;

            BlockUpdate = false;
            this.callback = callback;
            this.firstTick = firstTick;

            clock.Start();
            startTime = clock.ElapsedMilliseconds;

            this.briefing = briefing;
            LayerManager.Push( briefing );

            text = new Text( renderer, font, 10, 5 );
            text.DisplayText = "Loading";
            text.Color = Colors.Subtitle;
            text.OriginX = OriginX.Right;
            text.OriginY = OriginY.Bottom;
            AddElement( text );

            // The spinner is a square as tall as the text. It sits left of the text, offset by 1.1
            // times the text width, and both are anchored bottom-right.
            spinner = new TexturedQuad( renderer, content, text.Height, text.Height, 0, "Spinner" );
            spinner.OriginX = OriginX.Right;
            spinner.OriginY = OriginY.Bottom;
            spinner.Position = new Vector2( -text.Width * 1.1f, 0 );
            spinner.Color = Colors.Normal;
            AddElement( spinner );

            // The black quad starts opaque. FadeIn removes it once it is transparent, and FadeOut
            // adds it back.
            quad = new ColorQuad( renderer, content, 600, 600, 0 );
            quad.OriginX = OriginX.Center;
            quad.OriginY = OriginY.Center;
            quad.Color = new Vector4( 0, 0, 0, 1 );
            AddElement( quad );

            machine = new StateMachine( this, "WaitPreload" );
        }

        public override void End()
        {
            base.End();
        }

        protected override void TickInternal( float dt )
        {
            if( spinner != null )
            {
                // The spinner turns at a constant 0.1 per unit of dt on every tick.
                spinner.Angle -= 0.1f * dt;
            }

            machine.Tick( dt );

            base.TickInternal( dt );
        }

        /// <summary>
        /// Idle end state. Entering it from FadeOut is what fires FadeOut's OnEnd.
        /// </summary>
        [State]
        private void Nothing( StateInfo info )
        {
        }

        [State]
        private void WaitPreload( StateInfo info )
        {
            info.OnBegin = delegate
            {
                // Starts preparing the briefing's music. OnTick then polls Music.IsPrepared each
                // tick before the screen is allowed to fade in.
                briefing.PreloadMusic();
            };

            info.OnTick = delegate( float t )
            {
                if( ProcyonContext.Music.IsPrepared )
                {
                    machine.State = "FadeIn";
                }
            };
        }

        [State]
        private void FadeIn( StateInfo info )
        {
            float t = 0;

            info.OnBegin = delegate
            {
            };

            const float fadeTime = 25;

            info.OnTick = delegate( float dt )
            {
                // t is 0 only on the first tick, so Music.FadeOut is called exactly once as the
                // fade begins.
                if( t == 0 )
                {
                    ProcyonContext.Music.FadeOut();
                }

                t += dt;

                // Alpha goes from 1 to 0 over 25 units of dt. At t = 12.5, for example, SmoothBoth
                // receives 0.5.
                quad.Color = new Vector4( 0, 0, 0, 1 - Interpolation.SmoothBoth( t / fadeTime ) );

                if( t >= fadeTime )
                {
                    RemoveElement( quad );
                    machine.State = "Loading";
                }
            };
        }

        [State]
        private void Loading( StateInfo info )
        {
            info.OnBegin = delegate
            {
                // firstTick runs once on entering Loading, after the screen has fully appeared. A
                // null callback is skipped.
                if( firstTick != null )
                {
                    firstTick();
                }
            };

            info.OnTick = delegate( float dt )
            {
                // All three conditions must hold on the same tick: no queued render work, no
                // thread-pool work and Ready set.
                if( renderer.QueueSize == 0 && ProcyonContext.ThreadPool.Count == 0 && Ready )
                {
                    machine.State = "Monologuing";
                }
            };
        }

        [State]
        private void Monologuing( StateInfo info )
        {
            bool skip = false;

            info.OnBegin = delegate
            {
                RemoveElement( spinner );
                text.DisplayText = "";

                // A briefing that has already finished skips the menu and goes straight to
                // FadeOut.
                if( briefing.Done )
                {
                    machine.State = "FadeOut";
                }
                else
                {
                    skip = false;
                    // Choosing skip sets the flag read by OnTick and tells the briefing to skip.
                    menu = new BriefingSkipMenu( null, renderer, content, font, Game.PlayerManager.Player1.Controller, () =>
                    {
                        skip = true;
                        briefing.Skip();
                    } );

                    LayerManager.Push( menu );
                }
            };

            info.OnTick = delegate( float dt )
            {
                // In either case the menu is sent forward, and the next state waits for it to stop
                // being top.
                if( briefing.Done || skip )
                {
                    machine.State = "WaitingOnMenu";
                    menu.TransitionForward( true );
                }
            };
        }

        [State]
        private void WaitingOnMenu( StateInfo info )
        {
            info.OnTick = delegate( float dt )
            {
                // FadeOut begins as soon as any layer other than the menu is at the top.
                if( LayerManager.Top() != menu )
                {
                    machine.State = "FadeOut";
                }
            };
        }

        [State]
        private void FadeOut( StateInfo info )
        {
            float t = 0;

            info.OnBegin = delegate
            {
                AddElement( quad );
            };

            float fadeOutTime = 30;

            info.OnTick = delegate( float dt )
            {
                t += dt;

                // Mirrors FadeIn over 30 units: alpha rises from 0 to 1, so the screen is fully
                // black before the layers are popped.
                quad.Color = new Vector4( 0, 0, 0, Interpolation.SmoothBoth( t / fadeOutTime ) );

                if( t >= fadeOutTime )
                {
                    machine.State = "Nothing";
                }
            };

            // Runs when FadeOut gives way to Nothing. It completes the briefing, pops twice and
            // only then calls the callback, so the callback sees the stack after both pops.
            info.OnEnd = delegate
            {
                briefing.Complete();

                LayerManager.Pop();
                LayerManager.Pop();

                if( callback != null )
                {
                    callback();
                }
            };
        }
    }
}
