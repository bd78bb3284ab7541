/*
 * A background element for the tutorial level. It loads one model and prepares the tutorial music
 * in Initialize, which must run before any tick because the renderable is created there. On the
 * first tick it starts the music. Each tick it advances a scroll offset and a phase, which
 * UpdateRenderables packs into the model's Vector0.
 */
using System;
using DallaLio;
using DallaLio.Link;

namespace DallaLio.Game.Entities
{
	[Entity(EntityType.Background)]
	internal class TutorialBackground : IBackgroundElement
	{
		private bool firstTick = true;
		private IRenderable renderable;
		private float x, t;
		private bool anyVisible;

		private IRenderer renderer;
		private ILoader content;

		public TutorialBackground(IRenderer renderer, ILoader content)
		{
			this.renderer = renderer;
			this.content = content;
		}

		public void TickBackground(float dt)
		{
			if (firstTick)
			{
				firstTick = false;
				ProcyonContext.Music.Play("Tutorial");
			}

			#region Make us visible if it's time to

			if (!anyVisible)
			{
				renderable.Visible = true;
			}

			#endregion

			// The scroll offset moves at 0.002 per unit of dt and the phase at 0.05.
			x += (0.002f) * dt;
			t += 0.05f * dt;
		}

		public void UpdateRenderables()
		{
			// The first two components scroll at ratio 1 to 1.5. The last two map cos into 0..1
			// and blend between 0.5 and 0.6, at slightly different rates. At t = 0 both come to
			// 0.6, and at t = pi the third comes to 0.5.
			renderable.Vector0 = new ProcyonPlatform.Math.Vector4(x, x * 1.5f,
				ProcyonPlatform.Math.MathHelper.Lerp(0.5f, 0.6f, ((float)System.Math.Cos(t) * 0.5f + 0.5f)),
				ProcyonPlatform.Math.MathHelper.Lerp(0.5f, 0.6f, ((float)System.Math.Cos(t * 1.2f) * 0.5f + 0.5f)));
		}

		public void Initialize(Level.Level level)
		{
			renderable = content.Load<IRenderable>("Models/Tutorial");
			ProcyonContext.Music.Prepare("Tutorial");
		}

		public void Complete(Level.Level level)
		{
		}

		public bool IsFinalStage
		{
			get { return false; }
		}

		public void Notify()
		{
		}
	}
}
