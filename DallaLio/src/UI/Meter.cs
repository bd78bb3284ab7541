using DallaLio.Layers;
using DallaLio.Link;

namespace DallaLio.UI
{
	/// <summary>
	/// A loaded meter drawn as an element: WeaponCharge and SuperCharge are the two values it shows,
	/// each 0..1. It is one unit high and Length units long before Scale.
	/// </summary>
	public class Meter : Element
	{
		IMeter meter;
		public float Alpha = 1;
		public float GlowBrightness;
		public bool Inverted;
		public bool InvertedY;
		public float WeaponCharge;
		public float SuperCharge;

		public Meter(ILoader content, string name)
		{
			meter = content.Load<IMeter>(name);
		}

		public override float Width { get { return meter.Length * Scale; } }
		public override float Height { get { return Scale; } }

		public override void Draw()
		{
			meter.Draw(CalculateScreenPosition(), Layer.AdjustedWidth, Layer.AdjustedHeight, Scale, Inverted, InvertedY,
				WeaponCharge, SuperCharge, GlowBrightness, Alpha);
		}
	}
}
