/*
 * Drives the renderables for the background sky and a solar system scene. The planets, sun,
 * asteroid belt and gate are static renderables built once by Setup and shared, while each
 * instance owns only a sky cube. Setup must run before any instance is created, because the
 * constructor sets Visible, which writes to the shared renderables. Each frame, Tick keeps the sky
 * cube centred on the camera, advances the asteroid animation and refreshes the gate. Brightness
 * and the visibility flags fan out to the shared renderables, so changing them on one instance
 * affects all.
 */
using System;
using System.Linq;

using DallaLio.Game;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;

using ProcyonPlatform;
using M = ProcyonPlatform.Math;

using RenmeFen;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;

namespace Procyon.Graphics {
    /// <summary>
    /// A SolarSystem holds the renderables used to draw the sky, the sun, the planets, the asteroid belt and the gate.
    /// The sun, asteroid belt, gate and planet renderables are static and shared by all instances of SolarSystem.
    /// </summary>
    class SolarSystem : ISolarSystem {
        /// <summary>
        /// Gets the point at which the target planet is located.
        /// </summary>
        public Vector3 TargetPlanetPosition {
            // The third orbit in planets is the target planet; reordering the array changes which
            // one these properties report.
            get {
                return planets[2].planetPosition;
            }
        }

        /// <summary>
        /// Gets the radius of the target planet.
        /// </summary>
        public float TargetPlanetRadius {
            get {
                return planets[2].planetRadius;
            }
        }

        /// <summary>
        /// Gets or sets the minimum amount of brightness of the gate.
        /// </summary>
        public float GateMinBrightness { get; set; }

        #region Internal Heirarchy Stuff
        /// <summary>
        /// A list of planets and their orbital parameters.
        /// </summary>
        static Orbit[] planets = new Orbit[] {
                    new Orbit(new Vector3(1f, 0.9f, 0.1f), 0.005f, 154f, 0.387098f, 0.20563f, 7.005f, 48.331f, 29.124f), // Mercury
                    new Orbit(new Vector3(1f, 0.55f, 0.25f), 0.01f, -164f, 0.723332f, 0.0068000f, 3.39471f, 76.67069f, 54.85229f), // Venus
                    new Orbit(new Vector3(0.5f, 0.6f, 1f), 0.01f, -190f, 1.0000026f, 0.01671123f, 0, 348.73935f, 114.20783f), // Earth
                    new Orbit(new Vector3(1f, 0.2f, 0.2f), 0.009f, -152f, 1.523679f, 0.09331500f, 1.85f, 49.562f, 286.537f), // Mars
                    new Orbit(new Vector3(1f, 0.55f, 0.25f), 0.03f, -28f, 5.204267f, 0.048776f, 1.305f, 100.495f, 275.066f), // Jupiter
                    new Orbit(new Vector3(0.8f, 0.4f, 1f), 0.025f, 90f, 9.582017f, 0.0557232200f, 2.48524f, 113.64281f, 336.01382f), // Saturn
                    new Orbit(new Vector3(0.2f, 0.8f, 1f), 0.02f, -60f, 19.229412f, 0.0444055870f, 0.77256f, 73.98982f, 96.54132f), // Uranus
                    new Orbit(new Vector3(0.2f, 0.4f, 1f), 0.021f, -160f, 30.10366f, 0.0112142690f, 1.76798f, 131.79431f, 265.64685f) // Neptune
                };
        #endregion

        /// <summary>
        /// Setup also sends this as the gate renderable's Vector0, so GatePosition matches where
        /// the gate is drawn.
        /// </summary>
        static Vector3 gatePos = new Vector3(14, 0, 0);

        /// <summary>
        /// The parameterless constructor creates a visible system.
        /// </summary>
        public SolarSystem() : this(true) { }

        private float skyBrightness = 1;
        /// <summary>
        /// Creates a new SolarSystem.
        /// </summary>
        public SolarSystem(bool visible) {
            skyCubeRenderable = ProcyonGame.Loader.Load<Renderable>("Models/SkyCube");

            Visible = visible;
        }

        private bool visible;
        public bool Visible {
            get { return visible; }
            set {
                visible = value;
                this.UpdateVisibility();
            }
        }

        /// <summary>
        /// Defaults to false, so a new SolarSystem shows only its sky cube until SystemVisible is
        /// set.
        /// </summary>
        private bool systemVisible;
        public bool SystemVisible {
            get { return systemVisible; }
            set {
                systemVisible = value;
                this.UpdateVisibility();
            }
        }

        public float SkyBrightness {
            get { return this.skyBrightness; }
            set { this.skyBrightness = value; }
        }

        private float brightness;
        public float Brightness {
            get {
                return brightness;
            }
            set {
                brightness = value;

                foreach (Orbit o in planets) {
                    o.Brightness = brightness;
                }

                asteroidRenderable.Vector1 = new Vector4(brightness, 0, 0, 0);
                // Only the Y component of the sun's Vector2 carries brightness; the other three
                // components keep the values Setup gave them.
                sunRenderable.Vector2 = new Vector4(sunRenderable.Vector2.X, brightness, sunRenderable.Vector2.Z, sunRenderable.Vector2.W);
                // This gate value lasts only until the next Tick, which rewrites it using the
                // larger of GateMinBrightness and brightness.
                gateRenderable.Vector2 = new Vector4(1f, 0.4f, 0.4f, 1) * brightness;
            }
        }

        public Vector3 GatePosition {
            get { return gatePos;  }
        }

        #region Rendering Crap
        Renderable skyCubeRenderable;

        static Renderable sunRenderable;
        static Renderable asteroidRenderable;
        static Renderable gateRenderable;

        public static void Setup() {
            foreach (Orbit o in planets) {
                o.BuildRenderables();
            }

            // Renderables are created only on the first Setup. Later calls reuse them but reset
            // their parameters to these defaults.
            if (sunRenderable == null) {
                sunRenderable = ProcyonGame.Renderer.CreateGenericStrip(1024, "Materials/Planet");
            }

            sunRenderable.Transform = Matrix.Identity;
            sunRenderable.Vector0 = new Vector4(1f, 1f, 0.5f, 1f);
            sunRenderable.Vector1 = new Vector4(0f, 0f, 0f, 0.5f);
            sunRenderable.Vector2 = new Vector4(3, 0, 0, 0);

            if (asteroidRenderable == null) {
                asteroidRenderable = ProcyonGame.Renderer.CreateAsteroidBelt(2000, 5);
            }

            asteroidRenderable.Transform = Matrix.Identity;
            asteroidRenderable.Vector1 = new Vector4(1f, 0f, 0f, 0f);

            if (gateRenderable == null) {
                // Gate mesh: vertex 0 sits at z -1 and vertices 1 to 6 form a unit hexagon, one
                // every 60°, at z 1. Vertex 7 is the centre at z 1, and vertices 8 to 10 form a
                // triangle of radius √0.75 at 30°, 150° and -90° at z -1.
                gateRenderable = (Renderable)ProcyonGame.Renderer.CreateWireframeShip(new[] {
                    new Vector3(0, 0, -1), new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(0)), 1), new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(60)), 1), new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(120)), 1),
                    new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(180)), 1), new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(-120)), 1), new Vector3(Vector2.Rotate(new Vector2(1, 0), MathHelper.ToRadians(-60)), 1),
                    new Vector3(0, 0, 1), new Vector3(Vector2.Rotate(new Vector2((float)Math.Sqrt(0.75), 0), MathHelper.ToRadians(30)), -1), new Vector3(Vector2.Rotate(new Vector2((float)Math.Sqrt(0.75), 0), MathHelper.ToRadians(150)), -1), new Vector3(Vector2.Rotate(new Vector2((float)Math.Sqrt(0.75), 0), MathHelper.ToRadians(-90)), -1)
                }, new ushort[] {
                    0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 5, // Up half
                    0, 5, 6, 0, 6, 1, 8, 7, 1, 8, 1, 2, // Down half, first half -X
                    8, 2, 7, 9, 7, 3, 9, 3, 4, 9, 4, 7, // Second part of -X, first half +X
                    10, 7, 5, 10, 5, 6, 10, 6, 7 // Last part of +X
                });
            }

            gateRenderable.Vector0 = new Vector4(gatePos, 0f);
            gateRenderable.Vector2 = new Vector4(1f, 0.4f, 0.4f, 1);
        }

        public float TargetOrbitBrightness { get; set; }
        #endregion

        public void Tick(Camera camera, float dt) {
            // The camera's right vector goes to Vector1 every frame, so the gate is always fed the
            // current view orientation.
            gateRenderable.Vector1 = new Vector4(camera.Right, 1);
            // For example, brightness 0.2 with GateMinBrightness 0.5 gives (0.5, 0.2, 0.2, 0.5),
            // so the gate never dims below the minimum.
            gateRenderable.Vector2 = new Vector4(1f, 0.4f, 0.4f, 1) * Math.Max(GateMinBrightness, this.brightness);

            // Vector0.X accumulates elapsed time for the belt's animation. Because the belt is
            // static, it advances once per Tick of any instance.
            asteroidRenderable.Vector0 += new Vector4(1, 0, 0, 0) * dt;

            // Translating the sky cube to the camera position keeps its apparent position fixed as
            // the camera moves.
            skyCubeRenderable.Transform = Matrix.CreateTranslation(camera.Position);
            skyCubeRenderable.Vector0 = new Vector4(this.SkyBrightness);
        }

        private void UpdateVisibility() {
            // The sky cube needs only Visible; every other renderable needs both Visible and
            // SystemVisible.
            asteroidRenderable.Visible = visible && systemVisible;
            gateRenderable.Visible = visible && systemVisible;
            skyCubeRenderable.Visible = visible;
            sunRenderable.Visible = visible && systemVisible;

            foreach (Orbit o in planets) {
                o.Visibility = visible && systemVisible;
            }
        }
    }
}
