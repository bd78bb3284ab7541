/*
 * Plays the level-one briefing cutscene as a looping camera sequence run by a state machine, in
 * which each method marked [State] registers OnBegin, OnTick and optional OnEnd delegates. The
 * constructor builds every renderable up front: the canyon background, the solar system, one
 * wireframe ship per player, an Earth quad and a zoom frame. It also queues the voiceover and
 * timed subtitles for the given player count. TickInternal pushes the shared camera to the
 * renderer and ticks the solar system, while each state's OnTick moves that camera, drives fades
 * and switches state once its own tick counter passes a threshold. The order runs SolarSystem,
 * ZoomToEarth, FadeInEarth, Earth, ZoomToCanyon, FadeInCanyon, Canyon, FadeOutCanyon,
 * FadeInSolarSystem and back to SolarSystem, and CompleteInternal hides everything the states may
 * have shown.
 */
using System;

using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.UI.Briefings
{
    class Level1Briefing : BriefingBase
    {
        ISolarSystem solarSystem;
        IRenderer renderer;
        IBackground canyon;
        IRenderable[] earthShips;
        IRenderable earthQuad;
        IZoomFrameRenderable zoomFrame;

        /// <summary>
        /// One camera is shared by every state; each OnTick or OnBegin rewrites its position or
        /// direction, and TickInternal hands it to the renderer.
        /// </summary>
        Camera camera = new Camera();
        /// <summary>
        /// Start of the orbit used by the solar-system states; FadeInSolarSystem resets to this
        /// same value so each loop restarts the orbit here, at a distance of about 42.7 from the
        /// origin (sqrt(15² + 40²)).
        /// </summary>
        Vector3 cameraPos = new Vector3(0,-15,-40);
        /// <summary>
        /// Nothing in this class reassigns it, so the orbit and its aim stay centred on the origin.
        /// </summary>
        Vector3 cameraLookAt = new Vector3();

        public Level1Briefing(IRenderer renderer, ILoader content, IFont font, int playerCount)
            : base(renderer, content, font)
        {
            this.renderer = renderer;

            this.canyon = content.Load<IBackground>("Briefings/B1-Canyon");

            this.solarSystem = renderer.CreateSolarSystem();
            this.solarSystem.Visible = true;
            this.solarSystem.SystemVisible = true;
            this.solarSystem.Brightness = 1f;

            // The camera treats negative Y as up.
            this.camera.Up = new Vector3(0, -1, 0);
            // The near plane is very small and the far plane large so one camera can serve both
            // the close view at 96% of the planet position and the wide orbit.
            this.camera.ZNear = 0.005f;
            this.camera.ZFar = 6000f;
            // PI / 3 gives a 60-degree horizontal field of view.
            this.camera.HorizontalFov = (float)System.Math.PI / 3f;

            // playerCount must be at least 1, because element 0 is written right after.
            this.earthShips = new IRenderable[playerCount];

            // Five vertices with four triangles fanned around vertex 0, the point at z = -1.
            this.earthShips[0] = renderer.CreateWireframeShip(new Vector3[]
                {
                    new Vector3(0,0,-1),
                    new Vector3(3,0,1),
                    new Vector3(-5,2,1),
                    new Vector3(-3,0,1),
                    new Vector3(-5,-2,1),
                }, new ushort[]
                {
                    0, 1, 2,
                    0, 2, 3,
                    0, 3, 4,
                    0, 4, 1
                });
            // This value is the ship's full setting; FadeInCanyon zeroes Vector2 and then scales
            // it back up to this same vector.
            this.earthShips[0].Vector2 = new Vector4(0, 1, 0.6f, 0);

            this.earthQuad = renderer.CreateQuad("Materials/EarthQuad");
            // Packs the target planet's position into xyz and its radius divided by 0.88 into w,
            // so a radius of 0.88 gives w = 1.
            this.earthQuad.Vector1 = new Vector4(
                this.solarSystem.TargetPlanetPosition,
                this.solarSystem.TargetPlanetRadius / 0.88f);
            // Vector0.x acts as the quad's fade amount; FadeInEarth ramps it from 0 and
            // ZoomToCanyon ramps it back down.
            this.earthQuad.Vector0 = new Vector4(1, 0, 0, 0);

            this.zoomFrame = renderer.CreateZoomFrameRenderable();

            // The loop starts at 1, so a single player gets only the ship built above, and every
            // copy is taken from ship 0 after its setup.
            for (int i = 1; i < this.earthShips.Length; i++ )
            {
                this.earthShips[i] = this.earthShips[0].Copy();
            }

            // The machine starts in "SolarSystem"; every state name passed as a string here and
            // below matches a [State] method name.
            this.Machine = new StateMachine(this, "SolarSystem");

            // The two branches use different recordings, so their subtitle start times differ; for
            // example the Empire City line starts at 480 for one player and 511 for more.
            if (playerCount == 1)
            {
                this.AddSound("F-1");

                this.AddSub(0,
                    "Pilot, looks like it's time for your first flight in the Procyon.");
                this.AddSub(183,
                    "By that, of course, I mean the first flight of the Procyon");
                this.AddSub(309,
                    "as it's never before been more than two feet off the ground.");
                this.AddSub(480,
                    "You'll be flying to Empire City,");
                this.AddSub(584,
                    "which looks like it'll be the focus of the enemy attack.");
                this.AddSub(732,
                    "While you're up there, remember:");
                this.AddSub(801,
                    "You've got two weapons, each with its own strengths.");
                this.AddSub(967,
                    "Also remember that neither of them has been tested yet,");
                this.AddSub(1068,
                    "so there's a non-zero chance that you'll spontaneously explode.");
                this.AddSub(1244,
                    "If that happens, don't worry, I'm sure you'll die very quickly.");
                this.AddSub(1440,
                    "Now, good luck!  Command out.");
            }
            else
            {
                this.AddSound("F-1-2");

                this.AddSub(0,
                    "Pilots, looks like it's time for your first flight in the Procyons.");
                this.AddSub(202,
                    "By that, of course, I mean the first flight of the Procyons");
                this.AddSub(327,
                    "as they've never before been more than two feet off the ground.");
                this.AddSub(511,
                    "Now, you'll be flying to Empire City,");
                this.AddSub(606,
                    "which looks like it'll be the focus of the enemy attack.");
                this.AddSub(766,
                    "While you're up there, remember:");
                this.AddSub(843,
                    "You've got two weapons, each with its own strengths.");
                this.AddSub(993,
                    "Also remember that neither of them has been tested yet,");
                this.AddSub(1100,
                    "so there's a non-zero chance that you'll spontaneously explode.");
                this.AddSub(1276,
                    "If that happens, don't worry, I'm sure you'll die very quickly.");
                this.AddSub(1467,
                    "Now, good luck!  Command out.");
            }
        }

        /// <summary>
        /// Takes position's offset from origin, scales it, rotates it about the Y axis and adds
        /// origin back; with scale 1 the distance is kept and only x and z change, so (0, -15, -40)
        /// keeps y = -15 as it orbits.
        /// </summary>
        Vector3 RotateY(Vector3 position, Vector3 origin, float angle, float distanceScale)
        {
            Vector3 relative = (position - origin);
            relative *= distanceScale;
            relative = Vector3.Transform(relative, Matrix.CreateRotationY(angle));
            return relative + origin;
        }

        protected override void TickInternal(float dt)
        {
            // The base tick runs first; the camera is then reassigned every frame, and the solar
            // system is ticked with that same camera.
            base.TickInternal(dt);

            this.renderer.Camera = this.camera;
            this.solarSystem.Tick(this.camera, dt);
        }

        protected override void DrawInternal()
        {
            // The scene is drawn before the base drawing, so whatever the base draws lands on top
            // of it.
            this.renderer.DrawScene();

            base.DrawInternal();
        }

        /// <summary>
        /// Hides every renderable any state can turn on, whichever state the sequence was in.
        /// </summary>
        public override void CompleteInternal()
        {
            this.solarSystem.Visible = false;
            foreach (var renderable in this.earthShips)
            {
                renderable.Visible = false;
            }
            this.earthQuad.Visible = false;
            this.canyon.Visible = false;
            this.zoomFrame.Visible = false;
        }

        [State]
        void SolarSystem(StateInfo info)
        {
            // The counter lives in the method and is captured by the delegates; OnBegin resets it
            // so re-entering the state restarts its timing.
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Orbits 0.002 * dt radians per tick around the look-at point, so the 180 ticks of
                // this state turn the view by 0.36 radians.
                this.cameraPos = this.RotateY(
                    this.cameraPos,
                    this.cameraLookAt,
                    0.002f * dt,
                    1);

                this.camera.Position = this.cameraPos;
                this.camera.Dir = Vector3.Normalize(this.cameraLookAt - this.cameraPos);

                if (tick >= 180)
                {
                    this.Machine.State = "ZoomToEarth";
                }
            };
        }

        [State]
        void ZoomToEarth(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
                this.zoomFrame.Visible = true;
                this.zoomFrame.ScreenSize = 0.025f;
                this.zoomFrame.Thickness = 0.01f;
                this.zoomFrame.Color = new Vector4(1, 1, 1, 1);
                this.zoomFrame.Center = this.solarSystem.TargetPlanetPosition;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // During the first 20 ticks the frame blinks; it is hidden whenever tick mod 6 is
                // below 2, that is during 0–2, 6–8, 12–14 and 18–20, and white otherwise.
                if (tick >= 0 && tick < 20 && (tick - 0) % 6 < 2)
                {
                    this.zoomFrame.Color = new Vector4(0, 0, 0, 0);
                }
                else
                {
                    this.zoomFrame.Color = new Vector4(1, 1, 1, 1);
                }

                // The dim ramp's argument goes from 0 at tick 20 to 1 at tick 40, and the frame
                // ramp's from 0 at tick 40 to 1 at tick 55.
                float dimLerp = Interpolation.SmoothStart((tick - 20) / 20f);
                float frameLerp = Interpolation.SmoothStart((tick - 40) / 15f);

                this.solarSystem.Brightness = 1f - dimLerp;
                this.solarSystem.SkyBrightness = 1f - dimLerp;
                this.zoomFrame.CenterLerp = frameLerp;
                // As frameLerp goes from 0 to 1, the frame grows from 0.025 to 1 of the screen
                // while its centre moves by CenterLerp.
                this.zoomFrame.ScreenSize = MathHelper.Lerp(0.025f, 1f, frameLerp);

                this.cameraPos = this.RotateY(
                    this.cameraPos,
                    this.cameraLookAt,
                    0.002f * dt,
                    1);

                this.camera.Position = this.cameraPos;
                this.camera.Dir = Vector3.Normalize(this.cameraLookAt - this.cameraPos);

                // Tick 55 is where the frame ramp's argument reaches 1.
                if (tick >= 55)
                {
                    this.Machine.State = "FadeInEarth";
                }
            };

            info.OnEnd = delegate()
            {
                // CenterLerp is reset so the next zoom frame starts uncentered.
                this.zoomFrame.CenterLerp = 0;
                this.zoomFrame.Visible = false;
            };
        }

        [State]
        void FadeInEarth(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                // The aim point (planet + (0.12, -0.3, -0.01)) is the same offset the Earth state
                // starts its interpolation from, so the view does not jump when that state begins.
                Vector3 toEarth = this.solarSystem.TargetPlanetPosition + new Vector3(0.12f, -0.3f, -0.01f);
                this.camera.Position = this.solarSystem.TargetPlanetPosition * 0.96f + new Vector3(0, -0.3f, 0);
                this.camera.Dir = Vector3.Normalize(toEarth - this.camera.Position);

                tick = 0;

                // The system view is turned off and the Earth quad shown at zero fade, to be
                // ramped in below.
                this.solarSystem.SystemVisible = false;
                this.earthQuad.Visible = true;
                this.earthQuad.Vector0 = new Vector4(0, 0, 0, 0);
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Over 20 ticks the quad fade and the sky brightness rise together from the same
                // value.
                float fadeInQuad = Interpolation.SmoothEnd(tick / 20f);
                this.earthQuad.Vector0 = new Vector4(fadeInQuad, 0, 0, 0);
                this.solarSystem.SkyBrightness = fadeInQuad;

                if (tick >= 20)
                {
                    this.Machine.State = "Earth";
                }
            };
        }

        [State]
        void Earth(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Over 120 ticks only the aim's Y offset moves, from -0.3 to -0.01; the camera
                // position set by FadeInEarth stays fixed.
                float cameraLerp = Interpolation.SmoothBoth(tick / 120f);
                Vector3 toEarth = this.solarSystem.TargetPlanetPosition + Vector3.Lerp(
                    new Vector3(0.12f, -0.3f, -0.01f),
                    new Vector3(0.12f, -0.01f, -0.01f),
                    cameraLerp);

                this.camera.Dir = Vector3.Normalize(toEarth - this.camera.Position);

                if (tick >= 120)
                {
                    this.Machine.State = "ZoomToCanyon";
                }
            };
        }

        [State]
        void ZoomToCanyon(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
                this.zoomFrame.Visible = true;
                this.zoomFrame.ScreenSize = 0.025f;
                this.zoomFrame.Thickness = 0.01f;
                this.zoomFrame.Color = new Vector4(1, 1, 1, 1);
                // Centred 0.01 below the planet, matching the Y offset the Earth state ends its
                // aim on.
                this.zoomFrame.Center = this.solarSystem.TargetPlanetPosition + new Vector3(0, -0.01f, 0);
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Same blink pattern as ZoomToEarth; truncating tick to int gives the same hidden
                // spans of 0–2, 6–8, 12–14 and 18–20 for non-negative ticks.
                if (tick >= 0 && tick < 20 && (int)(tick - 0) % 6 < 2)
                {
                    this.zoomFrame.Color = new Vector4(0, 0, 0, 0);
                }
                else
                {
                    this.zoomFrame.Color = new Vector4(1, 1, 1, 1);
                }

                // Arguments reach 0 and 1 at ticks 20 and 25 for the sky dim, 15 and 30 for the
                // Earth fade (tick - 15) / 15, and 40 and 55 for the frame.
                float dimLerp = Interpolation.SmoothStart((tick - 20f) / 5f);
                float earthLerp = Interpolation.SmoothStart((tick - 20f + 5f) / 15f);
                float frameLerp = Interpolation.SmoothStart((tick - 40f) / 15f);

                this.solarSystem.SkyBrightness = 1f - dimLerp;
                // The quad fades out as earthLerp rises, the reverse of FadeInEarth.
                this.earthQuad.Vector0 = new Vector4(1 - earthLerp, 0, 0, 0);
                this.zoomFrame.CenterLerp = frameLerp;
                this.zoomFrame.ScreenSize = MathHelper.Lerp(0.025f, 1f, frameLerp);

                if (tick >= 55)
                {
                    this.Machine.State = "FadeInCanyon";
                }
            };

            info.OnEnd = delegate()
            {
                // Hides the Earth quad and the frame and resets CenterLerp, so the next zoom
                // starts uncentered.
                this.earthQuad.Visible = false;
                this.zoomFrame.Visible = false;
                this.zoomFrame.CenterLerp = 0;
            };
        }

        [State]
        void FadeInCanyon(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;

                // Ships are shown with Vector2 zeroed and the canyon with a zero vector, so both
                // start from nothing and are ramped in by OnTick.
                foreach (var ship in this.earthShips)
                {
                    ship.Visible = true;
                    ship.Vector2 = new Vector4(0, 0, 0, 0);
                }

                this.canyon.Visible = true;
                this.canyon.SetVector0(new Vector4(0));
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                float fadeInCanyon = Interpolation.SmoothStart(tick / 20f);
                this.canyon.SetVector0(new Vector4(fadeInCanyon));
                this.solarSystem.SkyBrightness = fadeInCanyon;

                // The camera looks along normalized (1, 1.5, -1) from 22.5 units behind the
                // target; the target is fixed here and matches the Canyon state's starting point.
                Vector3 cameraDir = Vector3.Normalize(new Vector3(1, 1.5f, -1));
                float cameraDistance = 22.5f;
                Vector3 targetPos = new Vector3(-49, 3.5f, 15);
                Vector3 cameraPos = targetPos - cameraDir * cameraDistance;

                this.camera.Position = cameraPos;
                this.camera.Dir = cameraDir;

                Vector3 shipDir = new Vector3(1, 0, 0);
                Vector3 shipPos = targetPos + new Vector3(0, -3, -1);

                // Ships form a line: ship i sits at target + (0, -3, -1) + i × (-0.75, 0, 0.625),
                // so ship 1 is at target + (-0.75, -3, -0.375).
                for (int i = 0; i < this.earthShips.Length; i++)
                {
                    this.earthShips[i].Vector0 = new Vector4(shipPos, 0);
                    this.earthShips[i].Vector1 = new Vector4(shipDir, 0.25f);

                    shipPos += new Vector3(-0.75f, 0, 0.625f);
                    // Vector2 is scaled by the fade, reaching the constructor's (0, 1, 0.6, 0)
                    // when fadeInCanyon is 1.
                    this.earthShips[i].Vector2 = new Vector4(0, 1, 0.6f, 0) * fadeInCanyon;
                }

                if (tick >= 20)
                {
                    this.Machine.State = "Canyon";
                }
            };
        }

        [State]
        void Canyon(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                this.solarSystem.SystemVisible = false;
                this.canyon.SetVector0(new Vector4(1));
                this.canyon.Visible = true;

                tick = 0;

                foreach (var ship in this.earthShips)
                {
                    ship.Visible = true;
                }
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                Vector3 cameraDir = Vector3.Normalize(new Vector3(1, 1.5f, -1));
                float cameraDistance = 22.5f;

                // Over 300 ticks the target slides along X from -49 to 40 with Y and Z fixed; the
                // camera keeps its direction and follows at the same 22.5 offset, and the ships
                // keep their line formation around it.
                float shipLerp = Interpolation.SmoothBoth(tick / 300f);
                Vector3 targetPos = Vector3.Lerp(new Vector3(-49, 3.5f, 15), new Vector3(40, 3.5f, 15), shipLerp);
                Vector3 cameraPos = targetPos - cameraDir * cameraDistance;

                this.camera.Position = cameraPos;
                this.camera.Dir = cameraDir;

                Vector3 shipDir = new Vector3(1, 0, 0);
                Vector3 shipPos = targetPos + new Vector3(0, -3, -1);

                for (int i = 0; i < this.earthShips.Length; i++)
                {
                    this.earthShips[i].Vector0 = new Vector4(shipPos, 0);
                    this.earthShips[i].Vector1 = new Vector4(shipDir, 0.25f);

                    shipPos += new Vector3(-0.75f, 0, 0.625f);
                }

                if (tick >= 300)
                {
                    this.Machine.State = "FadeOutCanyon";
                }
            };
        }

        [State]
        void FadeOutCanyon(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // The canyon and sky fade from full to nothing over 20 ticks, the reverse of
                // FadeInCanyon.
                float fadeOutCanyon = 1 - Interpolation.SmoothStart(tick / 20f);
                this.canyon.SetVector0(new Vector4(fadeOutCanyon));
                this.solarSystem.SkyBrightness = fadeOutCanyon;

                if (tick >= 20)
                {
                    this.Machine.State = "FadeInSolarSystem";
                }
            };

            info.OnEnd = delegate()
            {
                // Hides the canyon and all ships before the solar system returns.
                this.canyon.Visible = false;
                foreach (var renderable in this.earthShips)
                {
                    renderable.Visible = false;
                }
            };
        }

        [State]
        void FadeInSolarSystem(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
                // The system view is turned back on and the orbit restarted from its initial
                // position, so every loop replays the same path.
                this.solarSystem.SystemVisible = true;
                this.cameraPos = new Vector3(0, -15, -40);
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Brightness and sky brightness both rise over 20 ticks while the orbit continues,
                // then the state hands back to SolarSystem and the loop repeats.
                float fadeInSolarSystem = Interpolation.SmoothEnd(tick / 20f);
                this.solarSystem.SkyBrightness = fadeInSolarSystem;
                this.solarSystem.Brightness = fadeInSolarSystem;

                this.cameraPos = this.RotateY(
                    this.cameraPos,
                    this.cameraLookAt,
                    0.002f * dt,
                    1);

                this.camera.Position = this.cameraPos;
                this.camera.Dir = Vector3.Normalize(this.cameraLookAt - this.cameraPos);

                if (tick >= 20)
                {
                    this.Machine.State = "SolarSystem";
                }
            };
        }
    }
}
