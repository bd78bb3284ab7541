/*
 * Plays a looping animated briefing with subtitles and sound: a camera orbiting a solar system, a
 * blinking frame that zooms onto a target planet, a close view of that planet, then a second zoom
 * down to a city where a formation of wireframe ships flies past. Each [State] method sets up
 * OnBegin, OnTick and OnEnd callbacks, and each state hands off to the next by writing a state
 * name to Machine.State. After the city the sequence fades back to the solar system and starts
 * over. The fields hold the renderables and camera these callbacks share, and CompleteInternal
 * hides all of them.
 */
using System;
using DallaLio.Link;
using ProcyonPlatform.Math;
using Math = DallaLio.Math;
using DallaLio.Utility;

namespace DallaLio.UI.Briefings
{
    /// <summary>
    /// The state names passed to StateMachine and Machine.State are strings that match the [State]
    /// method names, so renaming a method means updating every string that refers to it.
    /// </summary>
    class Level2Briefing : BriefingBase
    {
        /// <summary>
        /// Created once in the constructor and read by every state for the target planet's position
        /// and radius, and for brightness control.
        /// </summary>
        ISolarSystem solarSystem;
        Camera camera = new Camera();
        /// <summary>
        /// Orbit position of the camera; FadeInSolarSystem resets it to this same value so each
        /// loop starts from the same view.
        /// </summary>
        ProcyonPlatform.Math.Vector3 cameraPos = new ProcyonPlatform.Math.Vector3(0, -35, -20);
        /// <summary>
        /// Left at the zero vector: the point the solar-system camera orbits around and looks at.
        /// </summary>
        ProcyonPlatform.Math.Vector3 cameraLookAt = new Vector3();
        IRenderer renderer;
        IBackground city;
        IRenderable[] earthShips;
        IRenderable earthQuad;
        IZoomFrameRenderable zoomFrame;

        public Level2Briefing(IRenderer renderer, ILoader content, IFont font, int playerCount)
            : base(renderer, content, font)
        {
            this.renderer = renderer;
            city = content.Load<IBackground>("Briefings/B2-City");

            solarSystem = renderer.CreateSolarSystem();
            solarSystem.Visible = true;
            solarSystem.SystemVisible = true;
            solarSystem.Brightness = 1;

            camera.Up = new ProcyonPlatform.Math.Vector3(0, -1, 0);
            camera.ZNear = 0.005f;
            camera.ZFar = 6000f;
            camera.HorizontalFov = MathHelper.ToRadians(60);

            // playerCount must be at least 1, or the write to element 0 below throws; there is one
            // wireframe ship per player.
            earthShips = new IRenderable[playerCount];
            earthShips[0] = renderer.CreateWireframeShip(
                new Vector3[] {
                    new Vector3(0, 0, -1),
                    new Vector3(3, 0, 1),
                    new Vector3(-5, 2, 1),
                    new Vector3(-3, 0, 1),
                    new Vector3(-5, -2, 1),
                },
                new ushort[] {
                    0, 1, 2,
                    0, 2, 3,
                    0, 3, 4,
                    0, 4, 1,
                }
            );
            // Ship 0 gets this value here, and FadeInCity later fades every ship's Vector2 from
            // zero up to the same value.
            earthShips[0].Vector2 = new ProcyonPlatform.Math.Vector4(0, 1, 0.6f, 0);
            
            earthQuad = renderer.CreateQuad("Materials/EarthQuad");
            // Packs the planet position into xyz and the radius divided by 0.88 into w; for
            // example, a radius of 0.88 gives w = 1.
            earthQuad.Vector1 = new ProcyonPlatform.Math.Vector4(
                solarSystem.TargetPlanetPosition,
                solarSystem.TargetPlanetRadius / 0.88f
            );
            // Starts at 1 here, but FadeInEarth sets it to 0 before the quad is first shown and
            // then ramps it back up.
            earthQuad.Vector0 = new ProcyonPlatform.Math.Vector4(1, 0, 0, 0);

            zoomFrame = renderer.CreateZoomFrameRenderable();

            // The copies are made only after ship 0's geometry and Vector2 are set, so all ships
            // share that setup as their source.
            for (int i = 1; i < earthShips.Length; ++i)
                earthShips[i] = earthShips[0].Copy();

            // initialize state machine
            Machine = new StateMachine(this, "SolarSystem");

            // add sounds
            AddSound("F-2");

            // add subtitles
            AddSub(0, "Congratulations on your continued survival!");
            // Subtitle times rise steadily from 0 to 1652, each one later than the one before.
            AddSub(134, "I'll be honest, I was expecting you to explode");
            AddSub(223, "the second you got into the air,");
            AddSub(303, "but so far, it looks like the only mistake made is");
            AddSub(408, "some idiot managed to hook the weapon overdrive up to the shield battery.");
            AddSub(608, "He's been fired, and while it made me feel a lot better,");
            AddSub(738, "I'm pretty confident it didn't help you at all.");
            AddSub(900, "Now, we see that you've arrived at Empire City,");
            AddSub(1027, "which I'm sure you could tell based on the lights and the buildings below you.");
            AddSub(1209, "There's a whole lot of enemies up ahead");
            AddSub(1282, "and they're not going down without a fight,");
            AddSub(1394, "but I now believe that you've got the guts");
            AddSub(1486, "and the hypothetically-working weaponry to bring them one.");
            AddSub(1652, "So get to it!  Command out.");
        }

        /// <summary>
        /// Moves position around a vertical axis through origin: it offsets from origin, scales the
        /// distance, rotates by angle radians about Y and offsets back. The y component is never
        /// changed. Example: (0,-35,-20) about the zero origin with scale 1 keeps y = -35 and its
        /// distance from the Y axis stays 20.
        /// </summary>
        ProcyonPlatform.Math.Vector3 RotateY(ProcyonPlatform.Math.Vector3 position, ProcyonPlatform.Math.Vector3 origin, float angle, float distanceScale)
        {
            ProcyonPlatform.Math.Vector3 p = (position - origin) * distanceScale;
            p = ProcyonPlatform.Math.Vector3.Transform(p, ProcyonPlatform.Math.Matrix.CreateRotationY(angle));
            return p + origin;
        }

        /// <summary>
        /// The renderer's camera is assigned on every tick, after the base tick, so the solar
        /// system is always updated and drawn with this briefing's camera.
        /// </summary>
        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);
            renderer.Camera = camera;
            solarSystem.Tick(camera, dt);
        }

        /// <summary>
        /// The scene is drawn before calling the base method, so anything the base draws appears on
        /// top of it.
        /// </summary>
        protected override void DrawInternal()
        {
            renderer.DrawScene();
            base.DrawInternal();
        }

        /// <summary>
        /// Hides every renderable the constructor created, so none stays on screen after the
        /// briefing ends.
        /// </summary>
        public override void CompleteInternal()
        {
            solarSystem.Visible = false;
            foreach (IRenderable earthShip in earthShips)
                earthShip.Visible = false;
            earthQuad.Visible = false;
            city.Visible = false;
            zoomFrame.Visible = false;
        }

        [State]
        void SolarSystem(StateInfo info)
        {
            // Each state keeps its own tick inside its closures, and OnBegin resets it to 0 so
            // that re-entering the state on a later loop starts its timeline over.
            float tick = 0;
            info.OnBegin = delegate()
            {
                tick = 0;
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;
                
                // Turns 0.002 radians per unit of dt; over the 180 units before the handoff this
                // adds up to about 0.36 radians, roughly 21 degrees of orbit.
                cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1);
                camera.Position = cameraPos;
                camera.Dir = ProcyonPlatform.Math.Vector3.Normalize(cameraLookAt - cameraPos);

                if (tick >= 180)
                    Machine.State = "ZoomToEarth";
            };
        }

        [State]
        void ZoomToEarth(StateInfo info)
        {
            // Timeline: the frame blinks until tick 20, the system dims from tick 20 to 40, the
            // frame grows from tick 40 to 55, and then the state moves on.
            float tick = 0;
            info.OnBegin = delegate()
            {
                tick = 0;
                zoomFrame.Visible = true;
                zoomFrame.ScreenSize = 0.025f;
                zoomFrame.Thickness = 0.01f;
                zoomFrame.Color = new ProcyonPlatform.Math.Vector4(1, 1, 1, 1);
                zoomFrame.Center = solarSystem.TargetPlanetPosition;
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;
                // (int)(tick % 6) < 2 holds for tick in [0,2), [6,8), [12,14) and [18,20), so the
                // frame's color is zeroed for those spans and set to white otherwise, which makes
                // it blink four times.
                if (tick >= 0 && tick < 20 && (int)((tick - 0) % 6) < 2)
                    zoomFrame.Color = new ProcyonPlatform.Math.Vector4(0, 0, 0, 0);
                else
                    zoomFrame.Color = new ProcyonPlatform.Math.Vector4(1, 1, 1, 1);

                // colorLerp holds at 0 until tick 20, then ramps over 20 units to dim the system; frameLerp
                // starts at tick 40 and ramps over 15 units to grow the frame. Both assume
                // SmoothStart clamps input above 1, since tick can pass 40 and 55.
                float colorLerp = Math.Interpolation.SmoothStart((tick < 20 ? 0 : -20 + tick) / 20f);
                // Example: at tick 47.5 the input is 7.5 / 15 = 0.5, halfway through the frame's
                // growth.
                float frameLerp = Math.Interpolation.SmoothStart((tick < 40 ? 0 : -40 + tick) / 15f);

                // Brightness is only brought back up to 1 in FadeInSolarSystem, so it stays dimmed
                // through the planet and city states.
                solarSystem.Brightness = 1 - colorLerp;
                solarSystem.SkyBrightness = 1 - colorLerp;
                zoomFrame.CenterLerp = frameLerp;
                zoomFrame.ScreenSize = MathHelper.Lerp(0.025f, 1f, frameLerp);

                // The orbit keeps turning during the zoom, so the motion carries on smoothly from
                // the SolarSystem state.
                cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1);
                camera.Position = cameraPos;
                camera.Dir = ProcyonPlatform.Math.Vector3.Normalize(cameraLookAt - cameraPos);

                if (tick >= 55)
                    Machine.State = "FadeInEarth";
            };
            info.OnEnd = delegate()
            {
                // CenterLerp is reset so the frame starts from its plain center the next time it
                // is shown in ZoomToCity.
                zoomFrame.CenterLerp = 0;
                zoomFrame.Visible = false;
            };
        }

        [State]
        void FadeInEarth(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                // The look target sits 0.42 units along -x from the planet, which is the same
                // start offset that the Earth state lerps from, so the view does not jump at the
                // handoff.
                var back = new ProcyonPlatform.Math.Vector3(-0.42f, 0, 0);
                var lookTarget = solarSystem.TargetPlanetPosition + back;

                // Places the camera at 95% of the planet's position vector, measured from the
                // world origin.
                camera.Position = solarSystem.TargetPlanetPosition * 0.95f + new ProcyonPlatform.Math.Vector3(0, 0, 0);
                camera.Dir = ProcyonPlatform.Math.Vector3.Normalize(lookTarget - camera.Position);

                tick = 0;
                solarSystem.SystemVisible = false;
                earthQuad.Visible = true;
                earthQuad.Vector0 = new ProcyonPlatform.Math.Vector4(0, 0, 0, 0);
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // fac goes from 0 to 1 over 20 units and drives both the quad's fade-in and the
                // sky brightness.
                float fac = Math.Interpolation.SmoothEnd(tick / 20f);
                earthQuad.Vector0 = new ProcyonPlatform.Math.Vector4(fac, 0, 0, 0);
                solarSystem.SkyBrightness = fac;

                if (tick >= 20)
                    Machine.State = "Earth";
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

                var start = new ProcyonPlatform.Math.Vector3(-0.42f, 0, 0);
                var end = new ProcyonPlatform.Math.Vector3(-0.1f, 0, 0);
                // Over 120 units the look target's x offset slides from -0.42 to -0.1; the camera
                // position set in FadeInEarth is not changed, so the camera only turns.
                var fac = Math.Interpolation.SmoothBoth(tick / 120f);

                var lookTarget = solarSystem.TargetPlanetPosition + ProcyonPlatform.Math.Vector3.Lerp(start, end, fac);
                camera.Dir = ProcyonPlatform.Math.Vector3.Normalize(lookTarget - camera.Position);

                if (tick >= 120)
                    Machine.State = "ZoomToCity";
            };
        }

        [State]
        void ZoomToCity(StateInfo info)
        {
            float tick = 0;
            info.OnBegin = delegate()
            {
                tick = 0;
                zoomFrame.Visible = true;
                zoomFrame.ScreenSize = 0.025f;
                zoomFrame.Thickness = 0.01f;
                zoomFrame.Color = new ProcyonPlatform.Math.Vector4(1, 1, 1, 1);
                // Centered 0.01 units below the planet's position, so this zoom aims at a point on
                // the planet rather than at its center.
                zoomFrame.Center = solarSystem.TargetPlanetPosition + new ProcyonPlatform.Math.Vector3(0, -0.01f, 0);
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Without the int cast this still gives the same blink spans as ZoomToEarth, since
                // for tick >= 0 the condition tick % 6 < 2 is the same.
                if (tick >= 0 && tick < 20 && (tick - 0) % 6 < 2)
                    zoomFrame.Color = new ProcyonPlatform.Math.Vector4(0, 0, 0, 0);
                else
                    zoomFrame.Color = new ProcyonPlatform.Math.Vector4(1, 1, 1, 1);

                // These factors are negative before tick 20 or 40; this relies on SmoothStart
                // clamping them to 0. earthLerp starts 5 units before colorLerp, at tick 15, so the earth
                // quad starts fading before the sky goes dark.
                float colorLerp = Math.Interpolation.SmoothStart((tick - 20) / 5f);
                // Example: colorLerp reaches 1 at tick 25 and earthLerp at tick 30, while
                // frameLerp runs from tick 40 to 55.
                float earthLerp = Math.Interpolation.SmoothStart((tick - 20 + 5) / 15f);
                float frameLerp = Math.Interpolation.SmoothStart((tick - 40) / 15f);

                solarSystem.SkyBrightness = 1 - colorLerp;
                earthQuad.Vector0 = new ProcyonPlatform.Math.Vector4(1 - earthLerp, 0, 0, 0);
                zoomFrame.CenterLerp = frameLerp;
                zoomFrame.ScreenSize = MathHelper.Lerp(0.025f, 1f, frameLerp);

                if (tick >= 55)
                    Machine.State = "FadeInCity";
            };
            info.OnEnd = delegate()
            {
                // The earth quad is hidden here because the city shown next replaces it.
                earthQuad.Visible = false;
                zoomFrame.Visible = false;
                zoomFrame.CenterLerp = 0;
            };
        }

        [State]
        void FadeInCity(StateInfo info)
        {
            float tick = 0;
            info.OnBegin = delegate()
            {
                tick = 0;

                foreach (var shipRender in earthShips)
                {
                    shipRender.Visible = true;
                    // Zeroing Vector2 before the first tick keeps the ships from flashing at full
                    // strength before the fade starts.
                    shipRender.Vector2 = new ProcyonPlatform.Math.Vector4(0, 0, 0, 0);
                }

                city.Visible = true;
                // The city becomes visible with Vector0 at zero, and OnTick fades it up along with
                // the sky.
                city.SetVector0(new ProcyonPlatform.Math.Vector4(0));
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;

                float fac = Math.Interpolation.SmoothStart(tick / 20.0f);
                city.SetVector0(new ProcyonPlatform.Math.Vector4(fac));
                solarSystem.SkyBrightness = fac;

                // position the camera
                var cameraDir = ProcyonPlatform.Math.Vector3.Normalize(new ProcyonPlatform.Math.Vector3(0.75f, -0.15f, -1));
                // The camera sits 32.5 units back along cameraDir from lookAt; this view does not
                // change during this state.
                float cameraDistance = 32.5f;
                var lookAt = new Vector3(-49, -7.7f, 15);
                var pos = lookAt - cameraDir * cameraDistance;

                camera.Position = pos;
                camera.Dir = cameraDir;

                // position the ships
                var right = new Vector3(1, 0, 0);
                // Ship i is placed at lookAt + (0,-4,0) + i*(-0.75,0.75,0.625); for example, ship
                // 1 sits at lookAt + (-0.75,-3.25,0.625).
                var shipPos = lookAt + new Vector3(0, -4, 0);
                for (int i = 0; i < earthShips.Length; ++i)
                {
                    earthShips[i].Vector0 = new ProcyonPlatform.Math.Vector4(shipPos, 0);
                    // Every ship gets the same +x direction with w = 0.25.
                    earthShips[i].Vector1 = new ProcyonPlatform.Math.Vector4(right, 0.25f);
                    shipPos += new Vector3(-0.75f, 0.75f, 0.625f);

                    // fade in the ships
                    earthShips[i].Vector2 = new ProcyonPlatform.Math.Vector4(0, 1, 0.6f, 0) * fac;
                }

                if (tick >= 20)
                    Machine.State = "City";
            };
        }

        [State]
        void City(StateInfo info)
        {
            float tick = 0;
            info.OnBegin = delegate()
            {
                // SystemVisible was already turned off in FadeInEarth; setting it again here,
                // along with the city's full Vector0 and the ship visibility, keeps these settings
                // in place whichever state came before.
                solarSystem.SystemVisible = false;
                city.SetVector0(new ProcyonPlatform.Math.Vector4(1));
                city.Visible = true;

                tick = 0;

                foreach (var shipRender in earthShips)
                    shipRender.Visible = true;
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // position the camera
                var cameraDir = ProcyonPlatform.Math.Vector3.Normalize(new ProcyonPlatform.Math.Vector3(0.75f, -0.15f, -1));
                float cameraDistance = 32.5f;
                // Over 300 units lookAt eases from x = -49 to x = 40, and the camera and the ship
                // formation move with it, keeping their offsets.
                var fac = Math.Interpolation.SmoothBoth(tick / 300.0f);
                var lookAt = Vector3.Lerp(new Vector3(-49, -7.7f, 15), new Vector3(40, -7.7f, 15), fac);
                var pos = lookAt - cameraDir * cameraDistance;

                camera.Position = pos;
                camera.Dir = cameraDir;

                // position the ships
                var right = new Vector3(1, 0, 0);
                var shipPos = lookAt + new Vector3(0, -4, 0);
                for (int i = 0; i < earthShips.Length; ++i)
                {
                    earthShips[i].Vector0 = new ProcyonPlatform.Math.Vector4(shipPos, 0);
                    earthShips[i].Vector1 = new ProcyonPlatform.Math.Vector4(right, 0.25f);
                    shipPos += new Vector3(-0.75f, 0.75f, 0.625f);
                }

                if (tick >= 300)
                    Machine.State = "FadeOutCity";
            };
        }

        [State]
        void FadeOutCity(StateInfo info)
        {
            float tick = 0;
            info.OnBegin = delegate()
            {
                tick = 0;
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // v falls from 1 to 0 over 20 units, fading the city and the sky together.
                float v = 1 - Math.Interpolation.SmoothStart(tick / 20.0f);
                city.SetVector0(new ProcyonPlatform.Math.Vector4(v));
                solarSystem.SkyBrightness = v;

                if (tick >= 20)
                    Machine.State = "FadeInSolarSystem";
            };
            info.OnEnd = delegate()
            {
                // The city and ships are hidden only after the fade has finished.
                city.Visible = false;
                foreach (var shipRender in earthShips)
                    shipRender.Visible = false;
            };
        }

        [State]
        void FadeInSolarSystem(StateInfo info)
        {
            float tick = 0;
            info.OnBegin = delegate()
            {
                tick = 0;
                solarSystem.SystemVisible = true;
                // The camera is reset to the constructor's starting point so that the next pass of
                // the SolarSystem orbit repeats the first one.
                cameraPos = new ProcyonPlatform.Math.Vector3(0, -35, -20);
            };
            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Both brightness values rise from 0 to 1 over 20 units, undoing the dimming that
                // ZoomToEarth applied.
                float fac = Math.Interpolation.SmoothEnd(tick / 20.0f);
                solarSystem.SkyBrightness = fac;
                solarSystem.Brightness = fac;

                cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1);
                camera.Position = cameraPos;
                camera.Dir = ProcyonPlatform.Math.Vector3.Normalize(cameraLookAt - cameraPos);

                // Going back to SolarSystem closes the loop; the sequence plays again until
                // CompleteInternal hides everything.
                if (tick >= 20)
                    Machine.State = "SolarSystem";
            };
        }
    }
}
