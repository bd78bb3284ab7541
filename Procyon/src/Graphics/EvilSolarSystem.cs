/*
 * Shows a five-planet system, a sun, a gate model and a sky cube, and drives their visibility and
 * brightness from a few properties. The sun, gate and sky-cube renderables and the planets array
 * are static, so every instance shares them. Setup must run before any instance is constructed,
 * because the constructor sets Visible, and that touches the sun and gate. Tick, called each
 * frame, places the sky cube on the camera and updates the gate's brightness and the target
 * planet's brightness. Planet index 2 is the target planet that the position and radius properties
 * report.
 */
using Procyon;
using Procyon.Graphics;
using DallaLio.Link;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;
using Link = DallaLio.Link;

namespace Procyon.Graphics {
	class EvilSolarSystem : Link.ISolarSystem {
		bool visible;
		static Renderable sunRenderable;
		static Renderable skyCubeRenderable;
		static Renderable gateRenderable;
		public Vector3 TargetPlanetPosition {
			get { return planets[2].planetPosition; }
		}
		public float TargetPlanetRadius {
			get { return planets[2].planetRadius; }
		}
		public float GateMinBrightness { get; set; }

		/// <summary>
		/// The sky cube needs only Visible, while the sun, gate and planets also need
		/// SystemVisible. With Visible true and SystemVisible false, only the sky cube shows.
		/// </summary>
		void UpdateVisibility() {
			gateRenderable.Visible = visible & systemVisible;
			skyCubeRenderable.Visible = visible;
			sunRenderable.Visible = visible & systemVisible;
			foreach (var x in planets)
				x.Visibility = visible & systemVisible;
		}

		public bool Visible {
			get { return visible; }
			set { visible = value; UpdateVisibility(); }
		}

		bool systemVisible;
		public bool SystemVisible {
			get { return systemVisible; }
			set { systemVisible = value; UpdateVisibility(); }
		}

		float targetOrbitBrightness = 1;
		public float TargetOrbitBrightness { get { return targetOrbitBrightness; } set { targetOrbitBrightness = value; } }
		float skyBrightness = 1;
		public float SkyBrightness { get { return skyBrightness; } set { skyBrightness = value; } }
		float brightness;
		public float Brightness {
			get { return brightness; }
			set {
				brightness = value;
				foreach (var o in planets)
					o.Brightness = brightness;
				// Only the Y component of the sun's Vector2 carries brightness; the other
				// components keep what Setup set.
				sunRenderable.Vector2 = new Vector4(sunRenderable.Vector2.X, brightness, sunRenderable.Vector2.Z, sunRenderable.Vector2.W);
				gateRenderable.Vector2 = new Vector4(1, 0.4f, 0.4f, 1) * brightness;
			}
		}
		public Vector3 GatePosition {
			get { return gatePos; }
		}

		/// <summary>
		/// The sun and gate are created only on the first call, but every call resets their
		/// parameters. The planets rebuild their renderables each time.
		/// </summary>
		public static void Setup() {
			foreach (var x in planets)
				x.BuildRenderables();

			if (sunRenderable == null)
				sunRenderable = ProcyonGame.Renderer.CreateGenericStrip(1024, "Materials/Planet");
			sunRenderable.Transform = Matrix.Identity;
			sunRenderable.Vector0 = new Vector4(1, 0.8f, 0.5f, 1);
			sunRenderable.Vector1 = new Vector4(0, 0, 0, 0.7f);
			sunRenderable.Vector2 = new Vector4(3, 0, 0, 0);

			// Vertex 0 is an apex at z = -1 over a unit hexagon (vertices 1 to 6) at z = 1, and
			// the first six triangles fan from the apex around that hexagon. Vertex 7 is the
			// hexagon's centre. Vertices 8 to 10 lie at radius sqrt(0.75) at z = -1, and each
			// joins vertex 7 to an edge of the hexagon.
			if (gateRenderable == null)
				gateRenderable = (Renderable)ProcyonGame.Renderer.CreateWireframeShip(new Vector3[] {
					new Vector3(0.0f, 0, -1),
					new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(0)), 1),
					new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(60)), 1),
					new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(120)), 1),
					new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(180)), 1),
					new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(-120)), 1),
					new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(-60)), 1),
					
					new Vector3(0.0f, 0, 1),
					new Vector3(Vector2.Rotate(new Vector2((float)System.Math.Sqrt(0.75), 0), MathHelper.ToRadians(30)), -1),
					new Vector3(Vector2.Rotate(new Vector2((float)System.Math.Sqrt(0.75), 0), MathHelper.ToRadians(150)), -1),
					new Vector3(Vector2.Rotate(new Vector2((float)System.Math.Sqrt(0.75), 0), MathHelper.ToRadians(-90)), -1),
				},
				new ushort[] {
					0,1,2, 0,2,3, 0,3,4, 0,4,5, 0,5,6, 0,6,1,
					8,7,1, 8,1,2, 8,2,7,
					9,7,3, 9,3,4, 9,4,7,
					10,7,5, 10,5,6, 10,6,7,
				});
			gateRenderable.Vector0 = new Vector4(gatePos, 0);
			gateRenderable.Vector2 = new Vector4(1, 0.4f, 0.4f, 1);
		}

		public EvilSolarSystem() : this(true) { }
		public EvilSolarSystem(bool visible) {
			// Each instance reloads the sky cube into the shared static field, so the last
			// instance constructed owns it for every instance.
			skyCubeRenderable = ProcyonGame.Loader.Load<Renderable>("Models/SkyCubeEvil");
			Visible = visible;
		}
		public void Tick(Link.Camera camera, float dt) {
			// Overrides the value that the Brightness setter gave the target planet: with
			// brightness 0.8 and TargetOrbitBrightness 0.5 it becomes 0.4.
			planets[2].Brightness = brightness * TargetOrbitBrightness;
			// The gate never dims below GateMinBrightness: with brightness 0.2 and a minimum of
			// 0.5 its colour is (0.5, 0.2, 0.2, 0.5).
			gateRenderable.Vector2 = new Vector4(1, 0.4f, 0.4f, 1)*System.Math.Max(GateMinBrightness, brightness);
			gateRenderable.Vector1 = new Vector4(camera.Right, 1);
			// Translating the cube to the camera position keeps it centred on the viewer.
			skyCubeRenderable.Transform = Matrix.CreateTranslation(camera.Position);
			skyCubeRenderable.Vector0 = new Vector4(SkyBrightness);
		}

		/// <summary>
		/// Index 2 is the target planet read by TargetPlanetPosition, TargetPlanetRadius and Tick,
		/// so reordering this array changes which planet those report.
		/// </summary>
		public static Orbit[] planets = {
			new Orbit(new Vector3(0.2f, 0.4f, 1), 0.005f, 154.0f, .387098f, .20563f, 2.005f, 48.331f, 329.124f),
			new Orbit(new Vector3(1.0f, 0.55f, 0.25f), 0.01f, 34.00f, .723332f, .0068f, -20.39471f, 76.67069f, 154.8523f),
			new Orbit(new Vector3(1, 0.2f, 0.2f), 0.01f, -190.0f, 1.0000026f, 0.01671123f, 0.0f, 348.73935f, 114.20783f),
			new Orbit(new Vector3(0.7f, 0.9f, 0.3f), 0.04f , -28.0f , 5.204267f, 0.048776f, .305f , 100.495f, 275.066f),
			new Orbit(new Vector3(0.8f, 0.4f, 1), 0.03f, 90.00f, 9.582017f, 0.05572322f, 2.48524f, 113.64281f, 336.01382f)
		};

		static Vector3 gatePos = new Vector3(10, 0, 0);
	}
}
