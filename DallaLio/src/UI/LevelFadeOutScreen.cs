/*
 * Fades the screen to black over 30 ticks of accumulated dt using a large quad whose alpha rises
 * from 0 to 1. Once the fade completes, it writes player one's settings if they need writing, pops
 * every layer and invokes the level-end callback with the font.
 */
using System;
using DallaLio.Layers;
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Math;
using DallaLio.Game;

namespace DallaLio.UI
{
    public class LevelFadeOutScreen : Layer
    {
        ColorQuad quad;
        const int Ticks = 30;

        Action<IFont> levelEnd;
        IFont font;

        public LevelFadeOutScreen(IRenderer renderer, ILoader content, IFont font, Action<IFont> levelEnd)
            : base(LayerOptions.None, true, false)
        {
            this.font = font;
            this.levelEnd = levelEnd;
            BlockUpdate = false;
            // The 6000 by 6000 quad, placed at (-1000, -1000), covers the visible area with room
            // to spare.
            quad = new ColorQuad(renderer, content, 6000, 6000, 0);
            quad.Position = new Vector2(-1000, -1000);
            quad.Color = new Vector4(0);
            AddElement(quad);
        }
        float tick;
        protected override void TickInternal(float dt)
        {
            tick += dt;
            // tick / Ticks runs from 0 to 1 and is eased by SmoothStart. For example, at tick 15
            // the input is 0.5.
            float tickPercent = Interpolation.SmoothStart(tick / Ticks);
            quad.Color = new Vector4(0, 0, 0, tickPercent);
            base.TickInternal(dt);
            // When the fade is complete, settings are written before the layers are cleared and
            // the level-end callback runs.
            if (tick >= Ticks)
            {

                if (PlayerSettingsManager.ShouldWritePlayerSettings(PlayerManager.Player1))
                    PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player1);

                while (LayerManager.Top() != null)
                    LayerManager.Pop();
                levelEnd.Invoke(font);
            }
        }
    }
}
