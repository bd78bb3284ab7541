using System;

using DallaLio.Link;
using DallaLio.Game.Level;
using DallaLio.Game.Entities;
using DallaLio.Layers;
using DallaLio.UI;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    public class Run : Unfinalizeable
    {

        public Run(IRenderer inRenderer, ILoader inContent)
        {
            // Cleared so no player from an earlier run stays assigned.
            PlayerManager.Player1 = null;
            PlayerManager.Player2 = null;

            renderer = inRenderer;
            content = inContent;
            EntityManager.Initialize(renderer, content);
            Initialize();
        }

        protected override void Disposal()
        {

        }

        private IRenderer renderer;
        private ILoader content;
        private IFont font;

        private void Initialize()
        {
            PlayerManager.Initialize(renderer);
            this.font = content.Load<IFont>("MainFont");
            this.font.SubScale = 0.85f;
            LayerManager.Push(new SplashScreen(renderer, content, this.font));
        }

		public void RunTick(double dt)
		{
            // Signal if we should pause or not
            ProcyonContext.ControlManager.ShouldPause = !ProcyonContext.HasFocus;

			// Poll controls first
			ProcyonContext.ControlManager.Poll((float)dt);

			// If the frame is lagging something fierce, we run multiple logic ticks
            // so that the display catches up
            int timesToTick = 1;
            // Frames up to 1.1 time units run one tick; longer ones split evenly, e.g. dt 2.5 runs
            // 3 ticks of about 0.83 each.
            if (dt > (1.0f + 0.1))
            {
                timesToTick = (int)System.Math.Ceiling(dt);
                dt /= (float)timesToTick;
            }

            // Force here to prevent too many calculations when things get laggy
            if (LayerManager.Contains(typeof(GameLayer)) && timesToTick > 10)
            {
                timesToTick = 10;
            }
            
            // Run the ticks
            for (int i = 0; i < timesToTick; i += 1)
            {
                // Move things
                LayerManager.Tick((float)dt);
            }

            StatHud.TickGame();
            
		}
	}
}
