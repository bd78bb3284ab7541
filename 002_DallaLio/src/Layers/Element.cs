using DallaLio.Link;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;
using DallaLio.Assets;
using RenmeFen;

namespace DallaLio.Layers
{
	public abstract class Element
	{
		public Layer Layer { get; set; }
		public Vector2 Position = new Vector2();
		public float Scale = 1;

		public OriginX OriginX;
		public OriginY OriginY;

		public abstract void Draw();

		public virtual void Update()
		{
		}

		/// <summary>
		/// Aligns the element inside its layer by its origin, then adds Position and the layer's
		/// adjusted origin; Layer must be set.
		/// </summary>
		protected Vector2 CalculateScreenPosition()
		{
			Vector2 originPosition = new Vector2();

			switch (OriginX)
			{
				case OriginX.Left:
					originPosition.X = 0;
					break;
				case OriginX.Right:
					originPosition.X = Layer.Width - Width;
					break;
				case OriginX.Center:
					originPosition.X = (Layer.Width - Width) * 0.5f;
					break;
			}
			switch (OriginY)
			{
				case OriginY.Top:
					originPosition.Y = 0;
					break;
				case OriginY.Bottom:
					originPosition.Y = Layer.Height - Height;
					break;
				case OriginY.Center:
					originPosition.Y = (Layer.Height - Height) * 0.5f;
					break;
			}

			// Width and Height come from the subclass, so scaling there also shifts right and
			// centre alignment.
			return originPosition + Position + new Vector2(Layer.AdjustedOriginX, Layer.AdjustedOriginY);
		}
		public abstract float Width { get; }
		public abstract float Height { get; }
	}
}
