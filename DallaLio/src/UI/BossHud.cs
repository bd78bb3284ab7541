using DallaLio.Layers;
using DallaLio.Link;

namespace DallaLio.UI
{
	/// <summary>
	/// The boss health bar, centred at the top of the screen. The boss pushes it once, sets Health
	/// (0..1) every tick and shows it with IsVisible, which fades the bar in or out; Visible hides
	/// the whole layer at once.
	/// </summary>
	public class BossHud : Layer
	{
		/// <summary>
		/// About the size of a player's meter.
		/// </summary>
		private const float MeterScale = 2.2f;
		/// <summary>
		/// Alpha change per tick, so a fade takes 20 ticks.
		/// </summary>
		private const float FadeRate = 0.05f;

		private Meter meter;
		private float alpha;

		public float Health { get; set; }

		public bool IsVisible { get; set; }

		public BossHud(IRenderer renderer, ILoader content)
			: base(LayerOptions.TitleSafe, false, false)
		{
			meter = new Meter(content, "BossMeter");
			meter.OriginX = OriginX.Center;
			meter.OriginY = OriginY.Top;
			meter.Scale = MeterScale;
			meter.Alpha = 0;
			AddElement(meter);
		}

		protected override void TickInternal(float dt)
		{
			if (IsVisible)
			{
				alpha = System.Math.Min(1, alpha + FadeRate * dt);
			}
			else
			{
				alpha = System.Math.Max(0, alpha - FadeRate * dt);
			}
			meter.Alpha = alpha;
			meter.WeaponCharge = Health;

			base.TickInternal(dt);
		}
	}
}
