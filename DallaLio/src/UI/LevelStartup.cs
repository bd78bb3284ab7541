/*
 * Plays a level intro over a black backdrop. The level number slides in from the left, then the
 * level name from the right, the backdrop fades to uncover what lies beneath, and both texts slide
 * out past each other before the layer pops itself. A StateMachine drives this through Black,
 * NameFlyin, FadeIn and TextFlyOut, and each state keeps its own progress value t that climbs from
 * 0 to 1. The machine only advances while this layer is at the top of the LayerManager stack.
 */
using System;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.UI.Menus;
using DallaLio.Utility;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using DallaLio.UI.Briefings;

namespace DallaLio.UI
{
    public class LevelStartup : Layer
    {
        private ColorQuad quad;
        private Text levelNumberText;
        private Text levelNameText;
        private StateMachine machine;
        private IRenderer renderer;

        public LevelStartup( IRenderer renderer, ILoader content, IFont font, string levelNumberString, string levelName )
            : base( LayerOptions.LockHeight, true, true )
        {
            this.renderer = renderer;

            BlockUpdate = true;

            // A 600 by 600 quad, centred and fully opaque black, so both texts first appear on
            // black until FadeIn lowers its alpha.
            quad = new ColorQuad( renderer, content, 600, 600, 0 );
            quad.OriginX = OriginX.Center;
            quad.OriginY = OriginY.Center;
            quad.Color = new Vector4( 0, 0, 0, 1 );
            AddElement( quad );

            levelNumberText = new Text( renderer, font, levelNumberString.Length, 1 );
            levelNumberText.DisplayText = levelNumberString;
            levelNumberText.OriginX = OriginX.Center;
            levelNumberText.OriginY = OriginY.Center;
            levelNumberText.Scale = 8;
            levelNumberText.Color = Colors.Header;
            // The starting x of -90 minus the text's own width is the same value Black
            // interpolates from, so the slide starts exactly where the text is placed. Its y
            // offset is the opposite of the name's, so the two lines sit on either side of the
            // centre.
            levelNumberText.Position = new Vector2( -90 - levelNumberText.Width, -levelNumberText.Height / 2 );
            AddElement( levelNumberText );

            levelNameText = new Text( renderer, font, levelName.Length, 1 );
            levelNameText.DisplayText = levelName;
            levelNameText.OriginX = OriginX.Center;
            levelNameText.OriginY = OriginY.Center;
            levelNameText.Scale = 12;
            // Mirrors the number text: it starts at 90 plus its width on the right, which is the
            // value NameFlyin interpolates from.
            levelNameText.Position = new Vector2( 90 + levelNameText.Width, levelNameText.Height / 2 );
            AddElement( levelNameText );

            // Starts in Black. NameFlyin, FadeIn and TextFlyOut follow in that order.
            machine = new StateMachine( this, "Black" );
            Tick( 1.0f );
        }

        protected override void TickInternal( float dt )
        {
            // The unblocking and the state machine both wait until this layer is top, so a layer
            // pushed above it pauses the intro.
            if( this == LayerManager.Top() )
            {
                // BlockDisplay is cleared together with the BlockUpdate flag set in the
                // constructor. Testing it first limits this to the first tick at the top.
                if( BlockDisplay )
                {
                    BlockDisplay = false;
                    BlockUpdate = false;
                }

                machine.Tick( dt );
            }

            base.TickInternal( dt );
        }

        [State]
        private void Black( StateInfo info )
        {
            float t = 0;

            // Black hands over to NameFlyin as soon as the number's slide is complete.
            info.AddTransition( "NameFlyin", () => t >= 1 );

            info.OnBegin = delegate
            {
                t = 0;
            };

            info.OnTick = delegate( float dt )
            {
                // At 0.025 per unit of dt, t reaches 1 after 40 units, for example 40 ticks with
                // dt of 1. The clamp keeps x from overshooting -4.
                t += 0.025f * dt;
                if( t > 1 )
                {
                    t = 1;
                }

                // Eases the number's x from -90 minus its width to -4, stopping just left of
                // centre.
                float x = Interpolation.SmoothEnd( -90 - levelNumberText.Width, -4, t );
                levelNumberText.Position = new Vector2( x, levelNumberText.Position.Y );
            };
        }

        [State]
        private void NameFlyin( StateInfo info )
        {
            float t = 0;

            info.OnBegin = delegate
            {
                t = 0;
            };

            info.OnTick = delegate( float dt )
            {
                t += 0.025f * dt;
                if( t > 1 )
                {
                    t = 1;
                }

                float x = Interpolation.SmoothEnd( 90 + levelNameText.Width, 4, t );
                levelNameText.Position = new Vector2( x, levelNameText.Position.Y );

                // Once the name has arrived, FadeIn is requested through DelayedChange with a
                // delay of 20, so both texts hold still before the fade.
                if( t >= 1 )
                {
                    machine.DelayedChange( "FadeIn", 20 );
                }
            };
        }

        [State]
        private void FadeIn( StateInfo info )
        {
            float t = 0;

            info.OnBegin = delegate
            {
                t = 0;
            };

            info.OnTick = delegate( float dt )
            {
                // 0.033333333 per unit of dt takes 30 units of dt to reach 1.
                t += 0.033333333f * dt;
                if( t > 1 )
                {
                    t = 1;
                }

                // SmoothStart from 1 to 0 lowers the backdrop's alpha and uncovers whatever is
                // drawn beneath this layer.
                quad.Color = new Vector4( 0, 0, 0, Interpolation.SmoothStart( 1, 0, t ) );

                if( t >= 1 )
                {
                    machine.DelayedChange( "TextFlyOut", 2 );
                }
            };
        }

        [State]
        private void TextFlyOut( StateInfo info )
        {
            float t = 0;

            info.OnBegin = delegate
            {
                // Input is no longer blocked once the texts start leaving.
                BlockInput = false;
            };

            info.OnTick = delegate( float dt )
            {
                t += 0.033333333f * dt;
                if( t > 1 )
                {
                    t = 1;
                }

                // The texts cross over. The number moves from -4 to 90 plus its width on the
                // right, and the name moves from 4 to -90 minus its width on the left, so each
                // ends on the side it did not start from.
                float leftX = Interpolation.SmoothStart( -4, 90 + levelNumberText.Width, t );
                float rightX = Interpolation.SmoothEnd( 4, -90 - levelNameText.Width, t );

                levelNumberText.Position = new Vector2( leftX, levelNumberText.Position.Y );
                levelNameText.Position = new Vector2( rightX, levelNameText.Position.Y );

                if( t >= 1 )
                {
                    // The machine only ticks while this layer is top, so this Pop removes this
                    // layer.
                    LayerManager.Pop();
                }
            };
        }
    }
}
