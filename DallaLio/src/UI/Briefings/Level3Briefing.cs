/*
 * Plays a scripted briefing cutscene by moving one camera and a set of renderables through a chain
 * of states while a sound and a timed list of subtitle lines are queued. Each [State] method
 * installs an OnBegin delegate that captures where the camera currently is, and an OnTick delegate
 * that advances a local timer by dt and hands over to the next state by name once the timer
 * reaches its limit. The chain starts at EarthLong and then runs through ZoomToSolarSystem,
 * SolarSystem, ZoomToGate, Gate and FadeOutGate. It then continues to FadeInEarth, Earth and back
 * to ZoomToSolarSystem, looping until CompleteInternal hides everything. TickInternal reapplies
 * the camera settings and ticks the solar system on every tick.
 */
using System;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;

namespace DallaLio.UI.Briefings
{
    class Level3Briefing : BriefingBase
    {
        /// <summary>
        /// The solar system starts visible but with its system hidden and brightness 0; the states
        /// later toggle SystemVisible and fade Brightness and SkyBrightness up and down.
        /// </summary>
        private ISolarSystem solarSystem;
        /// <summary>
        /// Vector1 packs the target planet's position with a radius in w, and the states fade the
        /// first component of Vector0 between 0 and 1.
        /// </summary>
        private IRenderable earthQuad;

        /// <summary>
        /// Five slots, matching the five entries of formationOffsets in SolarSystem, which is
        /// indexed by the same loop counter.
        /// </summary>
        private IRenderable[] enemyShips = new IRenderable[5];
        /// <summary>
        /// Sized by playerCount, and slot 0 is written unconditionally, so the constructor needs a
        /// playerCount of at least one.
        /// </summary>
        private IRenderable[] earthShips;

        /// <summary>
        /// Angle passed to RotateY per unit of dt, in radians as Matrix.CreateRotationY expects;
        /// 180 units of dt turn the orbit by 0.18 rad, roughly 10 degrees.
        /// </summary>
        const float CamRotationSpeed = 0.001f;
        /// <summary>
        /// Passed as the w of each ship's Vector1 and used as the spacing unit of the enemy
        /// formation (0.08 × 2.2 = 0.176 per offset unit).
        /// </summary>
        const float EnemyScale = 0.08f;

        /// <summary>
        /// The single camera every state moves; it is handed to the renderer on each tick.
        /// </summary>
        private Camera camera = new Camera();
        private IRenderer renderer;

        public Level3Briefing(IRenderer renderer, ILoader content, IFont font, int playerCount)
            : base(renderer, content, font)
        {
            this.renderer = renderer;

            // The system is made visible with its body hidden and brightness 0, so the opening
            // shows only the Earth quad until ZoomToSolarSystem raises the brightness.
            solarSystem = renderer.CreateSolarSystem();
            solarSystem.Visible = true;
            solarSystem.SystemVisible = false;
            solarSystem.Brightness = 0;

            earthQuad = renderer.CreateQuad("Materials/EarthQuad");
            // The radius is divided by 0.88, so a planet radius of 1 becomes about 1.136 in w.
            earthQuad.Vector1 = new Vector4(solarSystem.TargetPlanetPosition, solarSystem.TargetPlanetRadius / 0.88f);
            earthQuad.Vector0 = new Vector4(1, 0, 0, 0);

            // Setup ships
            enemyShips[0] = renderer.CreateWireframeShip(new Vector3[] {
                new Vector3(0,      0,      -1),
                new Vector3(0,      2,      1),
                new Vector3(8,      0,      1),
                new Vector3(0,      -2,     1),
                new Vector3(-3,     0,      1)
            }, new ushort[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1 });

            enemyShips[0].Vector2 = new Vector4(1f, 0.6f, 0.6f, 0f);

            // Slots 1 to 4 come from Copy of slot 0, so only the first ship is built from
            // vertices. The index list makes four triangles sharing vertex 0: a pyramid with its
            // apex at z = -1 and four base corners at z = 1.
            for (int i = 1; i < enemyShips.Length; i++)
            {
                enemyShips[i] = enemyShips[0].Copy();
            }

            // Earth ships use the same four-triangle fan, but the base reaches toward negative x
            // instead of positive x.
            earthShips = new IRenderable[playerCount];

            earthShips[0] = renderer.CreateWireframeShip(new Vector3[]{
                new Vector3(0f, 0f, -1f),
                new Vector3(3f, 0f, 1f),
                new Vector3(-5f, 2f, 1f),
                new Vector3(-3f, 0f, 1f),
                new Vector3(-5f, -2f, 1f)
            }, new ushort[] {0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1});

            earthShips[0].Vector2 = new Vector4(0f, 1f, 0.6f, 0);

            for (int i = 1; i < earthShips.Length; i++)
            {
                earthShips[i] = earthShips[0].Copy();
            }

            // The machine starts in EarthLong; every transition below names a [State] method of
            // this class by string, so renaming a method means updating those strings.
            Machine = new StateMachine(this, "EarthLong");

            AddSound("F-3");

            // The first argument rises from 0 to 1663 across the lines, keeping the subtitles in
            // their spoken order.
            AddSub(0, "Good news!");
            AddSub(60, "Your alien-blasting death rampage through the city");
            AddSub(181, "has caused the rest of their forces to turn tail and run.");
            AddSub(364, "Now, the bad news is,");
            AddSub(400, "that means they're gonna be in the wormhole gate at the same time you are.");
            AddSub(571, "But I'd like to use this as an opportunity for more practice before the big show.");
            AddSub(808, "There's one ship in particular we'd like for you to take out.");
            AddSub(946, "It's big.");
            AddSub(1009, "REALLY big.");
            AddSub(1074, "The kind of big that means you're probably gonna have to fly up in there to destroy it.");
            AddSub(1269, "But hey, that's why we're paying you the big bucks.");
            AddSub(1462, "So get on in there and rip it a new exhaust hole!");
            AddSub(1663, "Command out.");
        }

        /// <summary>
        /// Orbit point and pivot shared by ZoomToSolarSystem and SolarSystem; the orbit starts 25
        /// units from the origin (√(15² + 20²)) and rotation about Y keeps that distance.
        /// </summary>
        Vector3 cameraPos = new Vector3(0, -15, -20), cameraLookAt = new Vector3(0, 0, 0);

        /// <summary>
        /// Shifts the point so the origin sits at zero, scales its distance, rotates it about the Y
        /// axis and shifts it back, so y never changes. With scale 1 (every caller here),
        /// (0,-15,-20) around the origin keeps y = -15 and a horizontal radius of 20 for any angle.
        /// </summary>
        private Vector3 RotateY(Vector3 position, Vector3 origin, float angle, float distanceScale)
        {
            Vector3 p = position - origin;
            p = p * distanceScale;
            Vector3 t = Vector3.Transform(p, Matrix.CreateRotationY(angle));
            return t + origin;
        }

        /// <summary>
        /// Camera parameters are reset on every tick after the base tick. renderer.Camera is
        /// assigned before solarSystem.Tick so both see the same camera this tick.
        /// </summary>
        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);

            camera.Up = new Vector3(0, -1, 0);
            camera.ZNear = 5f / 1000f;
            camera.ZFar = 6000;

            // 60 degrees converted to radians, about 1.047.
            camera.HorizontalFov = 60.0f * (float)System.Math.PI / 180.0f;

            renderer.Camera = camera;

            solarSystem.Tick(camera, dt);
        }

        protected override void DrawInternal()
        {
            // The scene is drawn first so whatever the base class draws lands on top of it.
            renderer.DrawScene();
            base.DrawInternal();
        }

        /// <summary>
        /// Hides every renderable this briefing created; the camera is left where it is.
        /// </summary>
        public override void CompleteInternal()
        {
            solarSystem.Visible = false;
            earthQuad.Visible = false;

            foreach (IRenderable enemyShip in enemyShips)
                enemyShip.Visible = false;

            foreach (IRenderable earthShip in earthShips)
                earthShip.Visible = false;
        }

        #region States

        /// <summary>
        /// Opening shot: the Earth quad is fully on and the camera is parked near the planet. Only
        /// the view direction pans for 180 units of dt, then control goes straight to
        /// ZoomToSolarSystem, so FadeInEarth and Earth run only on later loops.
        /// </summary>
        [State]
        private void EarthLong(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                earthQuad.Visible = true;
                earthQuad.Vector0 = new Vector4(1, 1, 1, 1);

                // Places the camera at 96% of the planet's position vector, shifted 0.3 in y; a
                // planet at (100,0,0) gives a camera at (96,-0.3,0).
                camera.Position = solarSystem.TargetPlanetPosition * (1 - 0.04f) + new Vector3(0, -0.3f, 0);

                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // tick/180 runs from 0 to 1, and the look target's y offset slides from -0.01 to
                // -0.03 relative to the planet while the camera stays still.
                float t = Interpolation.SmoothBoth(tick / 180f);
                Vector3 lookAt = solarSystem.TargetPlanetPosition
                    + Vector3.Lerp(new Vector3(0.12f, -0.01f, -0.01f),
                    new Vector3(0.12f, -0.03f, -0.01f), t);
                camera.Dir = Vector3.Normalize(lookAt - camera.Position);

                if (tick >= 180f)
                {
                    Machine.State = "ZoomToSolarSystem";
                }
            };
        }

        /// <summary>
        /// Entered from FadeOutGate: it puts the camera back at the opening spot and hides the
        /// system body. It fades the quad's first component and the sky from 0 to 1 over 20 units
        /// of dt, then moves on to Earth.
        /// </summary>
        [State]
        private void FadeInEarth(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                Vector3 lookAt = solarSystem.TargetPlanetPosition + new Vector3(0.12f, -0.01f, -0.01f);

                camera.Position = solarSystem.TargetPlanetPosition * (1 - 0.04f) + new Vector3(0, -0.3f, 0);
                camera.Dir = Vector3.Normalize(lookAt - camera.Position);

                tick = 0;

                solarSystem.SystemVisible = false;
                earthQuad.Visible = true;
                // Unlike EarthLong, only the first component of Vector0 is driven here; the other
                // three stay 0.
                earthQuad.Vector0 = new Vector4(0, 0, 0, 0);
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                float v = Interpolation.SmoothEnd(tick / 20f);

                earthQuad.Vector0 = new Vector4(v, 0, 0, 0);
                solarSystem.SkyBrightness = v;

                if (tick >= 0 + 20)
                {
                    Machine.State = "Earth";
                }
            };
        }

        /// <summary>
        /// Repeats the EarthLong pan over 120 units instead of 180, keeping the camera position
        /// left by FadeInEarth.
        /// </summary>
        [State]
        private void Earth(StateInfo info)
        {
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;
                float t = Interpolation.SmoothBoth(tick / 120f);
                Vector3 lookAt = solarSystem.TargetPlanetPosition
                    + Vector3.Lerp(new Vector3(0.12f, -0.01f, -0.01f),
                    new Vector3(0.12f, -0.03f, -0.01f), t);
                camera.Dir = Vector3.Normalize(lookAt - camera.Position);

                if (tick >= 120f + 0)
                {
                    Machine.State = "ZoomToSolarSystem";
                }
            };
        }

        /// <summary>
        /// An int, but the divisions below use float t, so they are float divisions.
        /// </summary>
        private const int ZOOM_TO_SOLAR_SYSTEM = 180;

        /// <summary>
        /// Cross-fades from the Earth quad to the solar system while the camera moves from its
        /// current spot onto the orbit path; the existing comment below explains why the orbit
        /// keeps moving during the lerp.
        /// </summary>
        [State]
        private void ZoomToSolarSystem(StateInfo info)
        {
            float t = 0;
            Vector3 originalCamPos = new Vector3();
            Vector3 originalLookAt = new Vector3();

            info.OnBegin = delegate()
            {
                t = 0;

                // Resetting the orbit point here makes every loop start the orbit from the same
                // place.
                cameraPos = new Vector3(0, -15, -20);

                solarSystem.SystemVisible = true;

                originalCamPos = camera.Position;
                originalLookAt = (solarSystem.TargetPlanetPosition + new Vector3(0.12f, -0.01f, -0.01f));
            }; 
            
            info.OnTick = delegate(float dt)
            {
                t += dt;

                // The factor 2 makes v reach SmoothBoth(1) at t = 90, so the brightness cross-fade
                // finishes halfway while the camera is still travelling.
                float v = Interpolation.SmoothBoth(2 * t / ZOOM_TO_SOLAR_SYSTEM);

                float cameraLerp = Interpolation.SmoothBoth(t / ZOOM_TO_SOLAR_SYSTEM);

                earthQuad.Vector0 = new Vector4(1 - v, 0, 0, 0);

                solarSystem.Brightness = v;

                // cameraPos keeps orbiting during the zoom as well. When cameraLerp reaches 1 the lerp
                // lands exactly on it, and SolarSystem carries on orbiting from that same point,
                // so there is no jump at the state change.
                cameraPos = RotateY(cameraPos, cameraLookAt, CamRotationSpeed * dt, 1f);
                Vector3 pos = Vector3.Lerp(originalCamPos, cameraPos, cameraLerp);
                Vector3 look = Vector3.Lerp(originalLookAt, cameraLookAt, cameraLerp);
                camera.Position = pos;
                camera.Dir = Vector3.Normalize(look - pos);

                if (t >= ZOOM_TO_SOLAR_SYSTEM)
                {
                    // The quad is hidden before the system state takes over, since no later state
                    // until FadeInEarth drives it.
                    earthQuad.Visible = false;
                    Machine.State = "SolarSystem";
                }
            };
        }

        /// <summary>
        /// Lines the five enemy ships up in formation just ahead of the planet and flies them to
        /// the gate over 180 units, while the camera keeps orbiting the origin.
        /// </summary>
        [State]
        private void SolarSystem(StateInfo info)
        {
            float tick = 0;
            // X is measured along right and Y along facing, so negative Y trails the leader. Entry
            // 2 (-2,-6) becomes -0.352·right - 1.056·facing after scaling by 0.176.
            Vector3[] formationOffsets = new Vector3[5];
            Vector3 startEnemyPos = new Vector3();
            Vector3 facing = new Vector3();
            Vector3 right = new Vector3();
            formationOffsets[0] = new Vector3(0, 0, 0);
            formationOffsets[1] = new Vector3(-1, -3, 0);
            formationOffsets[2] = new Vector3(-2, -6, 0);
            formationOffsets[3] = new Vector3(1, -3, 0);
            formationOffsets[4] = new Vector3(2, -6, 0);

            info.OnBegin = delegate()
            {
                // facing is the unit direction from planet to gate; right is its cross product
                // with (0,-1,0), so it is perpendicular to both facing and the Y axis.
                facing = Vector3.Normalize(solarSystem.GatePosition - solarSystem.TargetPlanetPosition);
                right = Vector3.Cross(facing, new Vector3(0, -1, 0));

                // The leader starts 0.08 units past the planet toward the gate.
                startEnemyPos = solarSystem.TargetPlanetPosition + facing * EnemyScale;

                for (int i = 0; i < enemyShips.Length; i++)
                {
                    Vector3 offset = (formationOffsets[i].X * right + formationOffsets[i].Y * facing) * EnemyScale * 2.2f;

                    enemyShips[i].Vector0 = new Vector4(startEnemyPos + offset, 0);
                    enemyShips[i].Vector1 = new Vector4(facing, EnemyScale);

                    enemyShips[i].Visible = true;
                }

                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                cameraPos = RotateY(cameraPos, cameraLookAt, CamRotationSpeed * dt, 1f);
                camera.Position = cameraPos;
                camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);


                float t = Interpolation.SmoothStart(tick / 180f);
                // Only the leader's point is interpolated; each ship keeps its fixed formation
                // offset from it.
                Vector3 enemyPos = Vector3.Lerp(startEnemyPos, solarSystem.GatePosition, t);

                for (int i = 0; i < enemyShips.Length; i++)
                {
                    Vector3 offset = (formationOffsets[i].X * right + formationOffsets[i].Y * facing) * EnemyScale * 2.2f;

                    enemyShips[i].Vector0 = new Vector4(enemyPos + offset, 0);
                }

                if (tick >= 180f)
                {
                    foreach (IRenderable enemyShip in enemyShips)
                        enemyShip.Visible = false;

                    Machine.State = "ZoomToGate";
                }
            };
        }

        /// <summary>
        /// Moves the camera's pivot from the origin to the gate while shrinking its offset to 14
        /// units. Both the start and end offsets keep orbiting, and the Earth ships fly from planet
        /// to gate in a diagonal line.
        /// </summary>
        [State]
        private void ZoomToGate(StateInfo info)
        {
            Vector3 srcPos = new Vector3(), dstPos = new Vector3();
            Vector3 srcOff = new Vector3(), dstOff = new Vector3();
            Vector3 facing = new Vector3(), right = new Vector3();
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;

                 // The start pivot equals the SolarSystem look-at point, so srcOff equals the
                 // camera's last orbit position and the first frame does not jump.
                 srcPos = new Vector3(0, 0, 0);
                 dstPos = solarSystem.GatePosition;

                 srcOff = camera.Position - srcPos;
                 // Keeps the current direction but sets the length to 14; from the 25-unit orbit
                 // the camera distance shrinks from 25 to 14.
                 dstOff = Vector3.Normalize(srcOff) * 14;

                facing = Vector3.Normalize(solarSystem.GatePosition - solarSystem.TargetPlanetPosition);
                right = Vector3.Cross(facing, new Vector3(0, -1, 0));

                foreach (IRenderable earthShip in earthShips)
                    earthShip.Visible = true;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                float tt = tick / 180f;
                float t = Interpolation.SmoothBoth(tt);
                // The ships use SmoothStart while the camera uses SmoothBoth, both from the same
                // 0-to-1 fraction.
                float z = Interpolation.SmoothStart(tt);

                srcOff = RotateY(srcOff, new Vector3(), CamRotationSpeed * dt, 1f);
                dstOff = RotateY(dstOff, new Vector3(), CamRotationSpeed * dt, 1f);

                Vector3 pos = Vector3.Lerp(srcPos, dstPos, t);
                Vector3 off = Vector3.Lerp(srcOff, dstOff, t);

                camera.Position = pos + off;
                // Looking along the negated offset points the camera straight at the moving pivot.
                camera.Dir = -Vector3.Normalize(off);

                Vector3 shipPos = Vector3.Lerp(solarSystem.TargetPlanetPosition, solarSystem.GatePosition, z);

                for (int i = 0; i < earthShips.Length; i++)
                {

                    earthShips[i].Vector0 = new Vector4(shipPos, 0f);
                    earthShips[i].Vector1 = new Vector4(facing, EnemyScale);

                    // Each following ship sits 0.24 further back along facing and about 0.2
                    // further along right, so ship 2 is 0.48 behind and 0.4 to the side of ship 0.
                    shipPos += -0.24f * facing + 0.19999999f * right;

                    earthShips[i].Vector2 = new Vector4(0f, 1f, 0.6f, 0f);
                }

                if (tick >= 180f)
                {

                    foreach (IRenderable earthShip in earthShips)
                        earthShip.Visible = false;

                    Machine.State = "Gate";
                }
            };
        }

        /// <summary>
        /// Holds the camera's current distance from the gate and keeps orbiting it for 120 units of
        /// dt.
        /// </summary>
        [State]
        private void Gate(StateInfo info)
        {
            Vector3 pos = new Vector3();
            Vector3 off = new Vector3();
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;

                 pos = solarSystem.GatePosition;
                 // The offset is taken from the camera's live position, so the move from
                 // ZoomToGate is seamless.
                 off = camera.Position - pos;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                off = RotateY(off, new Vector3(), CamRotationSpeed * dt, 1f);
                camera.Position = pos + off;
                camera.Dir = -Vector3.Normalize(off);

                if (tick >= 120f)
                {
                    Machine.State = "FadeOutGate";
                }
            };
        }

        /// <summary>
        /// Keeps orbiting the gate while linearly dimming the system and sky over 20 units, then
        /// loops back to FadeInEarth with the system body hidden.
        /// </summary>
        [State]
        private void FadeOutGate(StateInfo info)
        {
            Vector3 pos = new Vector3();
            Vector3 off = new Vector3();
            float tick = 0;

            info.OnBegin = delegate()
            {
                tick = 0;

                pos = solarSystem.GatePosition;
                off = camera.Position - pos;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;

                // Linear, unlike the eased fractions used elsewhere; at tick 10 both brightnesses
                // are 0.5.
                float v = tick / 20f;

                off = RotateY(off, new Vector3(), CamRotationSpeed * dt, 1f);
                camera.Position = pos + off;
                camera.Dir = -Vector3.Normalize(off);

                solarSystem.Brightness = 1-v;
                solarSystem.SkyBrightness = 1-v;

                if (tick >= 20)
                {
                    Machine.State = "FadeInEarth";

                    solarSystem.SystemVisible = false;
                }
            };
        }

        #endregion States
    }
}
