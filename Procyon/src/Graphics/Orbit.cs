/*
 * Computes an orbit's orientation and the planet's position from orbital elements given in
 * degrees, then creates two renderables, one for the orbit path and one for the planet, that carry
 * these values to their materials. Brightness and Visibility write to both renderables, so
 * BuildRenderables must have run first.
 */
namespace Procyon.Graphics
{
	using System;
	using ProcyonPlatform.Math;

	internal class Orbit
	{
		public const float					UnitScale = 5.0f;
		public const float					PlanetScale = 2.0f;
		
		public Vector3						color;
		public float						planetRadius;
		
		public float						planetAngle;
		public float						semimajorAxis;
		public float						eccentricity;
		public Matrix						rotation;
		public Vector3						planetPosition;

		private Renderable					orbitRenderable;
		private Renderable					planetRenderable;
		
		private bool						built = false;
		
		public Orbit(Vector3 col, float rad, float angle, float sma, float e, float inclination, float longitudeOfAscendingNode, float argumentOfPeriapsis)
		{
			color = col;
			// Lengths are scaled to scene units, and the planet radius gets an extra factor, e.g.
			// rad 1 becomes 10.
			planetRadius = rad * UnitScale * PlanetScale;
			semimajorAxis = sma * UnitScale;
			eccentricity = e;
			
			planetAngle = MathHelper.WrapAngle(MathHelper.ToRadians(angle));
			inclination = MathHelper.ToRadians(inclination);
			longitudeOfAscendingNode = MathHelper.ToRadians(longitudeOfAscendingNode);
			argumentOfPeriapsis = MathHelper.ToRadians(argumentOfPeriapsis);
			
			// vecN is the X axis turned by the longitude of the ascending node, the line about
			// which the inclination tilts the orbit plane.
			Vector3 			vecN = Vector3.TransformNormal(new Vector3(1, 0, 0), Matrix.CreateRotationY(longitudeOfAscendingNode));
			Matrix				nodes = Matrix.CreateRotationY(longitudeOfAscendingNode + argumentOfPeriapsis);
			Matrix				inclined = Matrix.CreateFromAxisAngle(vecN, inclination);
			rotation = Matrix.Multiply(nodes, inclined);
			
			// Conic orbit equation: cos(π+θ) is −cos θ, so this is a(1−e²)/(1+e cos θ), e.g. sma 1
			// (a=5), e 0.5 and angle 0 give 2.5.
			float 				planetRadiusAtAnomaly = (semimajorAxis * (1 - eccentricity * eccentricity)) / (1 - eccentricity * (float)Math.Cos(3.14159f + planetAngle));
			Vector3				inclinedPlanetPos = new Vector3(planetRadiusAtAnomaly * (float)Math.Cos(planetAngle), 0.0f, planetRadiusAtAnomaly * (float)Math.Sin(planetAngle));
			planetPosition = Vector3.Transform(inclinedPlanetPos, rotation);
		}
		
		public void BuildRenderables()
		{
			// Runs once; later calls keep the existing renderables.
			if (built)
				return;
			
			built = true;
			
			orbitRenderable = ProcyonGame.Renderer.CreateGenericStrip(4096, "Materials/Orbit");
			orbitRenderable.Transform = rotation;
			orbitRenderable.Vector0 = new Vector4(semimajorAxis, eccentricity, planetAngle, 0);
			
			planetRenderable = ProcyonGame.Renderer.CreateGenericStrip(1024, "Materials/Planet");
			planetRenderable.Transform = Matrix.CreateTranslation(planetPosition);
			planetRenderable.Vector0 = new Vector4(color, 1.0f);
			planetRenderable.Vector1 = new Vector4(planetPosition, planetRadius);
			planetRenderable.Vector2 = new Vector4(1f, 0f, 0f, 0f);
		}

		public float Brightness
		{
			get
			{
				return orbitRenderable.Vector0.W;
			}
			set
			{
				// Brightness is stored in the orbit's Vector0.W and the planet's Vector2.Y, and
				// the other components are kept.
				orbitRenderable.Vector0 = new Vector4(orbitRenderable.Vector0.X, orbitRenderable.Vector0.Y, orbitRenderable.Vector0.Z, value);
				planetRenderable.Vector2 = new Vector4(planetRenderable.Vector2.X, value, planetRenderable.Vector2.Z, planetRenderable.Vector2.W);
			}
		}

		public bool Visibility
		{
			get
			{
				return orbitRenderable.Visible;
			}
			set
			{
				planetRenderable.Visible = value;
				orbitRenderable.Visible = value;
			}
		}
	}
}
