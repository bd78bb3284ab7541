/*
 * Plays the scripted opening cutscene as a layer. A StateMachine steps through named states; each
 * [State] method sets up an OnBegin closure and an OnTick closure, and each state ends by
 * assigning the next state's name to machine.State. The states share the cameraPos and
 * cameraLookAt fields, which TickInternal copies into the renderer's camera every tick before the
 * solar system and the machine are ticked. They also share the models built in the constructor and
 * the current sound cue. Subtitles change through text.DisplayText, and voice lines go through
 * PlayAudio. A controller or mouse press jumps to Done, which hides everything, pops this layer
 * and pushes the title screen layers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DallaLio.Link;
using DallaLio.Layers;
using DallaLio.Math;
using DallaLio.Utility;
using DallaLio.UI.Menus;
using ProcyonPlatform.Math;


namespace DallaLio.UI
{
    public class GameIntro : Layer
    {
        /// <summary>
        /// Sizes the swarm model array and its parallel positions and speeds arrays, which are
        /// always indexed together.
        /// </summary>
        private const int AttackerCount = 80;
        /// <summary>
        /// Forward distance of the MainShip model in front of the camera (procyonOffset's Z). It is
        /// also the multiplier on the gate position when FadeToWire picks its camera target.
        /// </summary>
        private const float ProcyonDistance = 1.0f;
        private const float ProcyonScale = 0.25f;
        /// <summary>
        /// Added to procyonAngle per unit of dt in SetProcyon. It is also used as a plain 0.01
        /// factor for offsets along camera.Up, and for the per-tick drift of enemy wireframes in
        /// Attrition, ZoomOut and FadeEnemy.
        /// </summary>
        private const float ProcyonRotationSpeed = 0.01f;

        /// <summary>
        /// Every string assigned to State in this class matches the name of a [State] method below,
        /// so renaming a method means updating the strings that name it.
        /// </summary>
        private StateMachine machine;
        private IRenderer renderer;
        private ILoader content;
        private IFont font;
        /// <summary>
        /// Full-screen black cover. It is opaque at start, faded out and removed in FadeIn, and
        /// added back in FadeOut and Done.
        /// </summary>
        private ColorQuad quad;
        /// <summary>
        /// Dark strip behind the subtitles. It starts fully transparent and only gets alpha 0.4
        /// when EarthIntro shows the first line.
        /// </summary>
        private ColorQuad subtitleBackQuad;
        /// <summary>
        /// Planet overlay. FadeToWire drives its Vector0.X from 1 toward 0, and the overlay is
        /// hidden when that state ends.
        /// </summary>
        private IRenderable earthQuad;
        private ISolarSystem solarSystem;
        /// <summary>
        /// The single large ArmadaSplit model, which flies toward the planet in the three states
        /// after EarthIntro.
        /// </summary>
        private IRenderable attacker;
        /// <summary>
        /// Wireframe fleets. The states below only use the first five enemy slots and the first
        /// seven Earth slots; Done hides all ten.
        /// </summary>
        private IRenderable[] enemyShips = new IRenderable[10];
        private IRenderable[] earthShips = new IRenderable[10];
        private IRenderable[] smallAttackers = new IRenderable[AttackerCount];
        private IRenderable procyonRenderable;

        private Text text;
        /// <summary>
        /// Set by Done's OnBegin. It stops TickInternal from assigning Done again on later input.
        /// </summary>
        private bool done = false;

        private Camera camera = new Camera();
        /// <summary>
        /// Written by the states every tick; TickInternal turns it and cameraLookAt into the camera
        /// on the following tick.
        /// </summary>
        private Vector3 cameraPos = new Vector3(0, -10, -150);
        private Vector3 cameraLookAt = Vector3.Zero;
        /// <summary>
        /// Position of the large model, carried across the three states that move it.
        /// </summary>
        private Vector3 attackerPosition = Vector3.Zero;

        /// <summary>
        /// Per-model position and forward speed for the swarm, set in Swarm's OnBegin and advanced
        /// in Swarm and FadeToWire.
        /// </summary>
        private Vector3[] positions = new Vector3[AttackerCount];
        private float[] speeds = new float[AttackerCount];

        /// <summary>
        /// Last cue started by PlayAudio. Procyon and Waiting poll its IsPlaying to decide when to
        /// move on. Setting it to null keeps the next PlayAudio from stopping the cue that is still
        /// playing.
        /// </summary>
        private ICue cue;
        
        /// <summary>
        /// Base camera-space offset for the MainShip model: straight ahead by ProcyonDistance, with
        /// no sideways or vertical shift.
        /// </summary>
        private Vector3 procyonOffset = new Vector3(0, 0, ProcyonDistance);
        private float procyonAngle = 0;

        public override bool NeedsBackbuffer { get { return false; } }

        /// <summary>
        /// Creates every renderable and UI element up front, so the states only toggle visibility,
        /// transforms and shader vectors. The renderer, loader and font are kept for the layers
        /// pushed in Done.
        /// </summary>
        public GameIntro(IRenderer renderer, ILoader content, IFont font)
            : base(LayerOptions.TitleSafe, true, true)
        {
            // The solar system renderable is on from the start, but SystemVisible stays false
            // until FadeToWire turns the system layout on.
            solarSystem = renderer.CreateSolarSystem();
            solarSystem.Visible = true;
            solarSystem.SystemVisible = false;

            // 600 by 600 quad centered on the layer, opaque black, so the first frames are covered
            // until FadeIn fades it out.
            quad = new ColorQuad(renderer, content, 600, 600, 0);
            quad.OriginX = OriginX.Center;
            quad.OriginY = OriginY.Center;
            quad.Color = new Vector4(0, 0, 0, 1);
            AddElement(quad);

            attacker = content.Load<IRenderable>("Models/ArmadaSplit");
            // Uses a constant seed, so the model mix depends only on that seed. NextInt(3) picks a
            // model per slot; any value other than 0 or 1 falls to Raider.
            SmallRandom rand = new SmallRandom(383838);
            for (int i = 0; i < smallAttackers.Length; i++)
            {
                string model;
                switch (rand.NextInt(3))
                {
                    case 0: model = "Models/WaveShooter"; break;
                    case 1: model = "Models/PathShot"; break;
                    default: model = "Models/Raider"; break;
                }
                smallAttackers[i] = content.Load<IRenderable>(model);
            }

            earthQuad = renderer.CreateQuad("Materials/EarthQuad");
            earthQuad.Visible = true;
            // Vector1 packs the target planet's position together with a radius derived from
            // TargetPlanetRadius. Vector0.X starts at 1 and is driven down in FadeToWire.
            earthQuad.Vector1 = new Vector4(solarSystem.TargetPlanetPosition, solarSystem.TargetPlanetRadius / 0.88f);
            earthQuad.Vector0 = new Vector4(1, 0, 0, 0);

            // Both ship shapes have five vertices and four triangles fanned around vertex 0.
            // Vertex 0 sits at z = -1, and the other four lie in the z = 1 plane around it.
            enemyShips[0] = renderer.CreateWireframeShip(new Vector3[] {
                    new Vector3(0, 0, -1),
                    new Vector3(0, 2, 1),
                    new Vector3(8, 0, 1),
                    new Vector3(0, -2, 1),
                    new Vector3(-3, 0, 1),
                }, new ushort[] {
                    0, 1, 2,
                    0, 2, 3,
                    0, 3, 4,
                    0, 4, 1,
                });
            // Vector2 carries the ship color. This reddish value is restored in Attrition and
            // Mission after a white flash.
            enemyShips[0].Vector2 = new Vector4(1f, 0.6f, 0.6f, 0);

            earthShips[0] = renderer.CreateWireframeShip(new Vector3[] {
                    new Vector3(0, 0, -1),
                    new Vector3(3, 0, 1),
                    new Vector3(-5, 2, 1),
                    new Vector3(-3, 0, 1),
                    new Vector3(-5, -2, 1),
                }, new ushort[] {
                    0, 1, 2,
                    0, 2, 3,
                    0, 3, 4,
                    0, 4, 1,
                });
            // Green-cyan Earth color. Mission resets ship 0 to it, because Attrition leaves each
            // destroyed Earth ship white.
            earthShips[0].Vector2 = new Vector4(0, 1f, 0.6f, 0);

            // The loops start at 0, so slot 0 is also replaced by a copy, and all ten entries end
            // up as copies of the template built above.
            for (int i = 0; i < enemyShips.Length; i++)
                enemyShips[i] = enemyShips[0].Copy();
            for (int i = 0; i < earthShips.Length; i++)
                earthShips[i] = earthShips[0].Copy();

            this.renderer = renderer;
            this.content = content;
            this.font = font;
            // Starts in WaitForPrepared. Every other state is reached only through State
            // assignments in the state methods and in TickInternal.
            machine = new StateMachine(this, "WaitForPrepared");
            text = new Text(renderer, font, 200, 5.5f);
            // The strip is 1.2 times the text's full height. Both strip and text are anchored at
            // bottom center, with the strip offset by 0.1 of that height so the text fits inside
            // it.
            subtitleBackQuad = new ColorQuad(renderer, content, 600, text.FullScale * 1.2f, 0);
            AddElement(subtitleBackQuad);
            AddElement(text);
            subtitleBackQuad.OriginX = OriginX.Center;
            subtitleBackQuad.OriginY = OriginY.Bottom;
            subtitleBackQuad.Position = new Vector2(0, text.FullScale * 0.1f);
            subtitleBackQuad.Color = new Vector4(0);
            text.OriginX = OriginX.Center;
            text.OriginY = OriginY.Bottom;
            text.Position = Vector2.Zero;
            text.Color = Colors.Subtitle;
            // MainShip model for the Procyon and ProcyonOut states; it stays hidden until
            // Procyon's OnBegin.
            procyonRenderable = content.Load<IRenderable>("Models/MainShip");
        }

        /// <summary>
        /// Runs the base teardown and then clears the renderer's background texture.
        /// </summary>
        public override void End()
        {
            base.End();
            renderer.BackgroundTexture = null;
        }

        /// <summary>
        /// Rebuilds the camera from cameraPos and cameraLookAt before running the current state.
        /// Values a state writes during this tick therefore reach the renderer on the next tick.
        /// </summary>
        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);

            camera.Position = cameraPos;
            // Up is negative Y. The orientation frames built in the states use the same (0, -1, 0)
            // vector as their reference.
            camera.Up = new Vector3(0, -1, 0);
            camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);
            camera.ZNear = 0.005f;
            camera.ZFar = 6000f;
            camera.HorizontalFov = (float)(System.Math.PI / 3);
            renderer.Camera = camera;

            // A non-null FindController result or a mouse press skips the rest of the intro. The
            // done flag keeps this from reassigning Done once Done has begun.
            if (!done && (ProcyonContext.ControlManager.FindController() != null || ProcyonContext.ControlManager.MousePressed))
                machine.State = "Done";

            // The solar system is ticked with the camera just set, before the state logic moves
            // cameraPos again.
            solarSystem.Tick(camera, dt);

            machine.Tick(dt);
        }

        [State]
        void Nothing(StateInfo info) { }

        /// <summary>
        /// Asks the music system to prepare the intro track once. It then polls each tick and
        /// starts playback and FadeIn only after IsPrepared turns true, so the visuals wait on the
        /// music.
        /// </summary>
        [State]
        void WaitForPrepared(StateInfo info)
        {
            info.OnBegin = () =>
            {
                ProcyonContext.Music.Prepare("Intro");
            };
            info.OnTick = dt =>
            {
                if (ProcyonContext.Music.IsPrepared)
                {
                    ProcyonContext.Music.Play("Intro");
                    machine.State = "FadeIn";
                }
            };
        }

        /// <summary>
        /// Places the camera just off the target planet and fades the black cover out over 45 units
        /// of dt. The cover's alpha is 1 - SmoothBoth(t / 45), and the cover is removed once t
        /// reaches 45.
        /// </summary>
        [State]
        void FadeIn(StateInfo info)
        {
            const int Ticks = 45;
            float t = 0;

            info.OnBegin = () =>
            {
                // Both points are derived from TargetPlanetPosition. The camera sits at 0.96 of
                // the planet's position vector, moved 0.3 along -Y, and looks at a point just
                // beside the planet.
                cameraLookAt = solarSystem.TargetPlanetPosition + new Vector3(.12f, -.5f, -0.01f);
                cameraPos = solarSystem.TargetPlanetPosition * .96f + new Vector3(0, -.3f, 0);
            };
            info.OnTick = dt =>
            {
                // t is still 0 only until the first dt is added, so a full garbage collection runs
                // on the first tick, before any fade progress.
                if (t == 0)
                {
                    GC.Collect();
                }

                t += dt;
                quad.Color = new Vector4(0, 0, 0, 1 - Interpolation.SmoothBoth(t / Ticks));

                if (t >= Ticks)
                {
                    // The cover is removed rather than left transparent; FadeOut and Done add it
                    // back later.
                    RemoveElement(quad);
                    machine.State = "EarthIntro";
                }
            };
        }

        /// <summary>
        /// Pans the look target from where FadeIn left it to a point just beside the planet over
        /// 480 units, while the first two subtitles appear. The camera position does not move in
        /// this state.
        /// </summary>
        [State]
        void EarthIntro(StateInfo info)
        {
            const int Ticks = 480;
            float t = 0;

            Vector3 targetLookAt = Vector3.Zero;
            Vector3 initialLookAt = Vector3.Zero;

            info.OnBegin = () =>
            {
                initialLookAt = cameraLookAt;
                targetLookAt = solarSystem.TargetPlanetPosition + new Vector3(.12f, -.01f, -0.01f);
            };
            info.OnTick = dt =>
            {
                // prevSec and sec are the whole parts of t before and after this step, so each
                // check below fires once, on the tick where t first reaches that whole value. For
                // example, t going from 289.7 to 290.3 gives prevSec 289 and sec 290, which fires
                // the 290 check.
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                cameraLookAt = Vector3.Lerp(initialLookAt, targetLookAt, Interpolation.SmoothBoth(t / Ticks));

                if (prevSec != sec && sec == 290)
                {
                    PlayAudio("F-0-01");
                    // The backing strip becomes visible here, at 0.4 alpha, and nothing in this
                    // class makes it transparent again.
                    subtitleBackQuad.Color = new Vector4(0, 0, 0, 0.4f);
                    text.DisplayText = "Pilot, some of this you'll know, and some of it you won't.";
                }
                if (prevSec != sec && sec == 410)
                {
                    text.DisplayText = "Three years ago, 2143, humanity finally found out that we're not alone.";
                }
                if (t >= Ticks)
                {
                    // Snaps to the exact target, so the next state starts from it however far the
                    // eased value got on the final tick.
                    cameraLookAt = targetLookAt;
                    machine.State = "Attacker";
                }
            };
        }

        /// <summary>
        /// Applies the scale first, then a half-turn about X, then CreateWorld to place and orient
        /// the model at position with the given forward and up vectors. It is used with scale 0.001
        /// for the large model and for every swarm model.
        /// </summary>
        Matrix AttackerTransform(float scale, Vector3 position, Vector3 forward, Vector3 up)
        {
            return Matrix.Multiply(Matrix.Multiply(Matrix.CreateScale(scale), Matrix.CreateRotationX(MathHelper.Pi)), Matrix.CreateWorld(position, forward, up));
        }

        /// <summary>
        /// Brings in the large model just beside the camera and slowly flies it toward the planet
        /// for 320 units. The third voice line and subtitle start at 260.
        /// </summary>
        [State]
        void Attacker(StateInfo info)
        {
            const int Ticks = 320;
            float t = 0;

            Vector3 direction = Vector3.Zero;

            info.OnBegin = () =>
            {
                // The start point is cameraPos moved 0.01 along camera.Up and 0.02 against
                // camera.Right. direction points from there to the planet and stays fixed for the
                // whole flight.
                attackerPosition = cameraPos + ProcyonRotationSpeed * camera.Up - .02f * camera.Right;
                direction = Vector3.Normalize(solarSystem.TargetPlanetPosition - attackerPosition);
                attacker.Visible = true;
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 260)
                {
                    PlayAudio("F-0-02");
                    text.DisplayText = "'Course, we also found out the others are very well armed.";
                }

                // Builds a frame around the flight direction: right is (0, -1, 0) crossed with it,
                // and up is perpendicular to both. The model's forward is direction turned -90
                // degrees about up, and its up is rolled -30 degrees about direction.
                Vector3 right = Vector3.Cross(new Vector3(0, -1, 0), direction);
                Vector3 up = Vector3.Cross(direction, right);
                Vector3 attackerDirection = Vector3.Transform(direction, Matrix.CreateFromAxisAngle(up, MathHelper.Pi * -0.5f));
                up = Vector3.Transform(up, Matrix.CreateFromAxisAngle(direction, MathHelper.ToRadians(-30)));

                // Advances 0.0001 per unit of dt along direction. With dt = 1 over 320 units, that
                // is 0.032 in total.
                attackerPosition += direction * 0.0001f * dt;
                attacker.Transform = AttackerTransform(.001f, attackerPosition, attackerDirection, up);

                if (t >= Ticks)
                    machine.State = "Swarm";
            };
        }

        /// <summary>
        /// Spawns the swarm around the camera and flies it along with the large model for 260
        /// units.
        /// </summary>
        [State]
        void Swarm(StateInfo info)
        {
            const int Ticks = 260;
            float t = 0;

            Vector3 direction = Vector3.Zero;
            SmallRandom rand = new SmallRandom(10101010);

            info.OnBegin = () =>
            {
                // up here is the same small camera-space offset used for the large model's start
                // point, not a unit vector.
                Vector3 up = camera.Up * ProcyonRotationSpeed - .02f * camera.Right;
                // Uses the same expression as the previous state's OnBegin, so as long as the
                // camera has not moved, the swarm flies parallel to the large model.
                direction = Vector3.Normalize(solarSystem.TargetPlanetPosition - (cameraPos + ProcyonRotationSpeed * camera.Up - .02f * camera.Right));
                for (int i = 0; i < smallAttackers.Length; i++)
                {
                    smallAttackers[i].Visible = true;
                    // Each model starts at cameraPos plus that offset, scaled by 0.75 to 0.9 and
                    // spun by -60 to 60 degrees about the view direction. It is then pushed back
                    // 0.01 to 0.09 along the flight line, so the swarm begins spread around and
                    // behind the large model's start.
                    positions[i] = cameraPos + Vector3.Transform(up * rand.NextFloat(0.75f, 0.9f), Matrix.CreateFromAxisAngle(camera.Dir, MathHelper.ToRadians(rand.NextFloat(-60, 60))));
                    positions[i] -= direction * rand.NextFloat(.01f, .09f);
                    // Speeds of 0.0003 to 0.0004 per unit are three to four times the large
                    // model's 0.0001, so the swarm overtakes it.
                    speeds[i] = rand.NextFloat(0.0003f, 0.0004f);
                }
            };
            info.OnTick = dt =>
            {
                t += dt;

                // Same frame as in the previous state. Every swarm model shares the large model's
                // orientation; only positions differ.
                Vector3 right = Vector3.Cross(new Vector3(0, -1, 0), direction);
                Vector3 up = Vector3.Cross(direction, right);
                Vector3 attackerDirection = Vector3.Transform(direction, Matrix.CreateFromAxisAngle(up, MathHelper.Pi * -0.5f));
                up = Vector3.Transform(up, Matrix.CreateFromAxisAngle(direction, MathHelper.ToRadians(-30)));

                attackerPosition += direction * 0.0001f * dt;
                attacker.Transform = AttackerTransform(.001f, attackerPosition, attackerDirection, up);

                for (int i = 0; i < smallAttackers.Length; i++)
                {
                    positions[i] += direction * speeds[i] * dt;
                    smallAttackers[i].Transform = AttackerTransform(0.001f, positions[i], attackerDirection, up);
                }

                if (t >= Ticks)
                    machine.State = "FadeToWire";
            };
        }

        /// <summary>
        /// Keeps the large model and the swarm moving while the camera pulls back to a view of the
        /// whole system. The planet overlay fades and system brightness rises over the first half;
        /// the camera move takes the full 250 units.
        /// </summary>
        [State]
        void FadeToWire(StateInfo info)
        {
            const int Ticks = 250;
            float t = 0;

            Vector3 direction = Vector3.Zero;
            SmallRandom rand = new SmallRandom(10101010);

            Vector3 originalCamPos = Vector3.Zero;
            Vector3 targetPos = Vector3.Zero;
            Vector3 originalLookAt = Vector3.Zero;
            Vector3 targetLookAt = Vector3.Zero;

            info.OnBegin = () =>
            {
                // The solar system layout stays visible from here until FadeEnemy and Done change
                // it.
                solarSystem.SystemVisible = true;
                direction = Vector3.Normalize(solarSystem.TargetPlanetPosition - (cameraPos + ProcyonRotationSpeed * camera.Up - .02f * camera.Right));
                originalCamPos = cameraPos;
                // The camera target is the gate position mirrored through the origin and scaled by
                // ProcyonDistance, then moved 14 along -Y. The look target is the midpoint between
                // planet and gate.
                targetPos = - solarSystem.GatePosition * ProcyonDistance + new Vector3(0, -14f, 0);
                originalLookAt = cameraLookAt;
                targetLookAt = (solarSystem.TargetPlanetPosition + solarSystem.GatePosition) * 0.5f;
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 20)
                {
                    PlayAudio("F-0-03");
                    text.DisplayText = "Turns out there's a wormhole gate hidden in our asteroid belt.";
                }
                if (prevSec != sec && sec == 180)
                {
                    text.DisplayText = "The enemy emerged from it and attacked without warning.";
                }

                Vector3 right = Vector3.Cross(new Vector3(0, -1, 0), direction);
                Vector3 up = Vector3.Cross(direction, right);
                Vector3 attackerDirection = Vector3.Transform(direction, Matrix.CreateFromAxisAngle(up, MathHelper.Pi * -0.5f));
                up = Vector3.Transform(up, Matrix.CreateFromAxisAngle(direction, MathHelper.ToRadians(-30)));

                attackerPosition += direction * 0.0001f * dt;
                attacker.Transform = AttackerTransform(.001f, attackerPosition, attackerDirection, up);

                for (int i = 0; i < smallAttackers.Length; i++)
                {
                    positions[i] += direction * speeds[i] * dt;
                    smallAttackers[i].Transform = AttackerTransform(0.001f, positions[i], attackerDirection, up);
                }

                // The first eased value runs twice as fast as zoomT. At t = 125 its argument is 2
                // * 125 / 250 = 1, while zoomT's argument is only 0.5.
                float attackerT = Interpolation.SmoothBoth((2f * t) / Ticks);
                float zoomT = Interpolation.SmoothBoth(t / Ticks);

                // The overlay's X and the system brightness are driven by the same eased value in
                // opposite directions, so one fades as the other rises.
                earthQuad.Vector0 = new Vector4(1 - attackerT, 0, 0, 0);
                solarSystem.Brightness = attackerT;

                // Both lerps start from values captured in OnBegin, so each tick's camera depends
                // only on t, not on the previous tick.
                cameraPos = Vector3.Lerp(originalCamPos, targetPos, zoomT);
                cameraLookAt = Vector3.Lerp(originalLookAt, targetLookAt, zoomT);

                if (t >= Ticks)
                {
                    // Everything from the earlier scene is hidden here, and none of it is shown
                    // again in later states.
                    attacker.Visible = false;
                    foreach (var r in smallAttackers)
                        r.Visible = false;
                    earthQuad.Visible = false;
                    machine.State = "Arrival";
                }
            };
        }

        /// <summary>
        /// Scales the offset from origin by distanceScale, rotates it about the Y axis through
        /// origin by angle in radians, and adds origin back; with scale 1 this is a pure orbit
        /// step. For example, position (4, 1, 0), origin (2, 1, 0), scale 0.5 and angle 0 give (3,
        /// 1, 0).
        /// </summary>
        Vector3 RotateY(Vector3 position, Vector3 origin, float angle, float distanceScale)
        {
            Vector3 posDiff = (position - origin);
            posDiff *= distanceScale;
            posDiff = Vector3.Transform(posDiff, Matrix.CreateRotationY(angle));
            return posDiff + origin;
        }

        /// <summary>
        /// Enemy wireframes leave the gate in a V and cross most of the way to the planet over 300
        /// units while the camera eases into an orbit. Earth's wireframes then appear one by one
        /// near the planet, and the enemy ones are hidden one by one.
        /// </summary>
        [State]
        void Arrival(StateInfo info)
        {
            const int Ticks = 300;
            float t = 0;

            Vector3 facing = Vector3.Zero;
            Vector3 camPos = Vector3.Zero;
            float angle = 0;

            float enemySpeed = 0;
            float earthDistance = 0;

            info.OnBegin = () =>
            {
                camPos = this.cameraPos;

                facing = Vector3.Normalize(solarSystem.TargetPlanetPosition - solarSystem.GatePosition);
                Vector3 right = Vector3.Cross(new Vector3(0, -1, 0), facing);

                earthDistance = (solarSystem.TargetPlanetPosition - solarSystem.GatePosition).Length();
                // Chosen so that 300 units of motion cover 0.9 of the gate-to-planet distance. For
                // a distance of 100, enemySpeed is 0.3 and 300 * 0.3 = 90.
                enemySpeed = (earthDistance / 300) * 0.9f;

                // x runs -0.4, -0.2, 0, 0.2, 0.4 across the five ships. Each ship is moved right
                // by x and back from the gate by |x|, so the middle ship leads a V.
                for (int i = 0; i < 5; i++)
                {
                    float x = i / 4.0f;
                    x = x * 2 - 1;
                    x *= .4f;
                    enemyShips[i].Visible = true;
                    enemyShips[i].Vector0 = new Vector4(solarSystem.GatePosition - facing * System.Math.Abs(x) + right * x, 0);
                    // Vector1 holds the ship's heading in XYZ, with 0.1 in W.
                    enemyShips[i].Vector1 = new Vector4(facing, .1f);
                }
                // Seven Earth ships with x from -0.6 to 0.6 in steps of 0.2, placed at planet +
                // facing * (|x| - 1). The middle one sits a full unit toward the gate and the
                // outer ones 0.4, so this V points at the enemy. They face -facing and stay hidden
                // until their times below.
                for (int i = 0; i < 7; i++)
                {
                    float x = i / 6.0f;
                    x = x * 2 - 1;
                    x *= .6f;
                    earthShips[i].Vector0 = new Vector4(solarSystem.TargetPlanetPosition + facing * (System.Math.Abs(x) - 1) + right * x, 0);
                    earthShips[i].Vector1 = new Vector4(-facing, .1f);
                }
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 110)
                {
                    PlayAudio("F-0-04");
                    text.DisplayText = "But we're humans! We're remarkably good at fighting and we fought back,";
                }

                // The orbit's angular speed eases from 0 to 0.001 per unit over the first 180
                // units, and angle accumulates it. The same eased value shrinks the orbit radius
                // from the start distance to 0.7 of it.
                float progress = t / 180;
                float eased = Interpolation.SmoothBoth(progress);
                float speed = MathHelper.Lerp(0.0f, 0.001f, eased);
                angle += speed * dt;
                // Always rotates the camPos captured in OnBegin by the total angle, so the orbit
                // does not build up error from repeated small rotations.
                cameraPos = RotateY(camPos, cameraLookAt, angle, MathHelper.Lerp(1, 0.7f, eased));


                for (int j = 0; j < 5; j++)
                    enemyShips[j].Vector0 += new Vector4(facing * enemySpeed * dt, 0);

                // Earth ships appear every 4 units from 246 to 270 in a mixed order. Enemy ships
                // are then hidden every 5 units from 275 to 295, so all five are gone before
                // Defend begins at 300.
                if (prevSec != sec && sec == 246)
                    earthShips[4].Visible = true;
                if (prevSec != sec && sec == 250)
                    earthShips[0].Visible = true;
                if (prevSec != sec && sec == 254)
                    earthShips[3].Visible = true;
                if (prevSec != sec && sec == 258)
                    earthShips[6].Visible = true;
                if (prevSec != sec && sec == 262)
                    earthShips[1].Visible = true;
                if (prevSec != sec && sec == 266)
                    earthShips[2].Visible = true;
                if (prevSec != sec && sec == 270)
                    earthShips[5].Visible = true;

                if (prevSec != sec && sec == 275)
                    enemyShips[0].Visible = false;
                if (prevSec != sec && sec == 280)
                    enemyShips[3].Visible = false;
                if (prevSec != sec && sec == 285)
                    enemyShips[4].Visible = false;
                if (prevSec != sec && sec == 290)
                    enemyShips[1].Visible = false;
                if (prevSec != sec && sec == 295)
                    enemyShips[2].Visible = false;

                if (t >= Ticks)
                {
                    machine.State = "Defend";
                }
            };
        }

        /// <summary>
        /// Moves the Earth formation toward the gate by 0.7 of the gate-to-planet distance over 170
        /// units, while the camera follows ship 3, the middle of the V.
        /// </summary>
        [State]
        void Defend(StateInfo info)
        {
            const int Ticks = 170;
            float t = 0;

            Vector3 facing = Vector3.Zero;
            float earthDistance = 0;
            float prevDistance = 0;
            float distance = 0;
            Vector3 dir = Vector3.Zero;
            Vector3 origLookAt = Vector3.Zero;

            info.OnBegin = () =>
            {
                // dir is the camera's offset from its look target. It is kept and slowly rotated
                // so the camera keeps its bearing relative to the ship as it follows.
                dir = cameraPos - cameraLookAt;
                origLookAt = cameraLookAt;
                facing = -Vector3.Normalize(solarSystem.TargetPlanetPosition - solarSystem.GatePosition);
                earthDistance = (solarSystem.TargetPlanetPosition - solarSystem.GatePosition).Length();
                earthDistance *= .7f;
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 45)
                {
                    text.DisplayText = "pressing their forces back through the gate which we've held ever since.";
                }

                float progress = t / 170.0f;
                float eased = Interpolation.SmoothBoth(progress);
                // Ships move by the change in eased distance each tick, so their total
                // displacement equals the final distance. For a gap of 100, earthDistance is 70,
                // and the steps add up to 70 once eased reaches 1.
                distance = MathHelper.Lerp(0, earthDistance, eased);
                float dis = distance - prevDistance;
                prevDistance = distance;

                for (int j = 0; j < 7; j++)
                    earthShips[j].Vector0 += new Vector4(facing * dis, 0);

                // Ship 3 has x = 0 in the formation, so it is the middle of the V and serves as
                // the follow target.
                Vector3 shipPosition = new Vector3(earthShips[3].Vector0.X, earthShips[3].Vector0.Y, earthShips[3].Vector0.Z);

                cameraLookAt = Vector3.Lerp(origLookAt, shipPosition, eased);
                dir = RotateY(dir, Vector3.Zero, 0.001f * dt, 1);
                // The camera's offset shrinks to half its starting length as eased goes to 1.
                cameraPos = cameraLookAt + dir * MathHelper.Lerp(1, 0.5f, eased);

                if (t >= Ticks)
                    machine.State = "Attrition";
            };
        }

        /// <summary>
        /// Replays a scripted exchange from three tables, reading one entry every 8 units of dt.
        /// Enemy ships reappear at the gate, and ships of both sides flash white and vanish. After
        /// the last entry, the next 8-unit step moves on to ZoomOut.
        /// </summary>
        [State]
        void Attrition(StateInfo info)
        {
            // All three tables have 66 entries indexed by which. -1 means nothing happens on that
            // step; any other value is a ship index, 0 to 4 for enemies and 0 to 6 for Earth.
            int[] enemyAppearTimings =
            {
                -1, -1, -1, -1, 2, 3, 0, 4, 1, -1, -1, -1, -1, -1, -1, -1, 
                -1, -1, -1, -1, -1, -1, -1, -1, 3, 0, 1, 4, 2, -1, -1, -1, 
                -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, 4, 1, 0, 2, 
                3, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
                -1, -1,
            };
            int[] enemyDeathTimings =
            {
                -1, -1, -1, -1, -1, -1, -1, -1, -1, 4, -1, 2, -1, 1, -1, 0,
	            -1, 3, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, 1, -1, 0,
	            -1, 3, 2, -1, -1, 4, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
	            -1, -1, -1, 3, -1, -1, 0, 1, -1, 4, -1, -1, -1, -1, -1, -1,
	            -1, -1,
            };
            // Each of the seven Earth ships is named exactly once here, so none are left visible
            // when this state ends.
            int[] earthDeathTimings =
            {
                -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
	            6, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
	            0, -1, -1, 5, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
	            -1, -1, 1, -1, -1, 4, -1, -1, -1, -1, 2, -1, -1, -1, 3, -1,
	            -1, -1,

            };

            // which is the shared table index and tick counts within the current 8-unit step.
            // enemyNext and earthNext remember the ship flashed on the last step so it can be
            // hidden 2 units later; -1 means none is pending.
            int which = 0;
            float tick = 0;
            int enemyNext = -1;
            int earthNext = -1;
            float totalTick = 0;
            // A local array, separate from the swarm positions field: the five V slots at the gate
            // where enemy ships are put back when they reappear.
            Vector3[] positions = new Vector3[5];
            Vector3 facing = Vector3.Zero;

            info.OnBegin = () =>
            {
                facing = Vector3.Normalize(solarSystem.TargetPlanetPosition - solarSystem.GatePosition);
                Vector3 right = Vector3.Cross(new Vector3(0, -1, 0), facing);
                for (int i = 0; i < 5; i++)
                {
                    float x = i / 4.0f;
                    x = x * 2 - 1;
                    x *= .4f;
                    // Same V as in Arrival: middle ship at the gate, outer ships moved sideways by
                    // x and back by |x|.
                    positions[i] = solarSystem.GatePosition + facing * -System.Math.Abs(x) + right * x;
                    enemyShips[i].Vector0 = new Vector4(positions[i], 0);
                }
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)totalTick;
                totalTick += dt;
                int sec = (int)totalTick;

                // The subtitles use totalTick, which never resets, while tick wraps every 8 units.
                if (prevSec != sec && sec == 122)
                {
                    PlayAudio("F-0-05");
                    text.DisplayText = "Unfortunately, we're humans. We're remarkably bad at resource management, ";
                }
                if (prevSec != sec && sec == 320)
                {
                    text.DisplayText = "and our forces have finally weakened enough";
                }
                if (prevSec != sec && sec == 420)
                {
                    text.DisplayText = "for some of those bastards to slip through.";
                }

                cameraPos = RotateY(cameraPos, cameraLookAt, 0.001f * dt, 1);

                for (int i = 0; i < 5; i++)
                    enemyShips[i].Vector0 += new Vector4(facing * ProcyonRotationSpeed * dt, 0);

                int prevTick = (int)tick;
                tick += dt;
                int newTick = (int)tick;

                // Two units into each step, the ships flashed at the start of that step are
                // hidden, so a white flash lasts about 2 units.
                if (prevTick != newTick && newTick == 2)
                {
                    if (enemyNext != -1)
                    {
                        enemyShips[enemyNext].Visible = false;
                        enemyNext = -1;
                    }
                    if (earthNext != -1)
                    {
                        earthShips[earthNext].Visible = false;
                        earthNext = -1;
                    }
                }

                if (prevTick != newTick && newTick == 8)
                {
                    // Subtracting 8 instead of zeroing keeps the fractional remainder, so steps
                    // stay 8 units apart. Entries 0 to 65 run at totals of about 8 through 528,
                    // and the step at 536 finds which equal to the length and switches state.
                    tick -= 8;
                    // All three tables have the same length, so this one check guards the reads
                    // from each of them.
                    if (which == enemyAppearTimings.Length)
                    {
                        machine.State = "ZoomOut";
                    }
                    else
                    {
                        if (enemyAppearTimings[which] != -1)
                        {
                            // A reappearing ship is put back on its slot and given the enemy color
                            // again, since an earlier flash may have left it white.
                            enemyShips[enemyAppearTimings[which]].Vector0 = new Vector4(positions[enemyAppearTimings[which]], 0);
                            enemyShips[enemyAppearTimings[which]].Visible = true;
                            enemyShips[enemyAppearTimings[which]].Vector2 = new Vector4(1f, 0.6f, 0.6f, 0);
                        }

                        if (enemyDeathTimings[which] != -1)
                        {
                            enemyNext = enemyDeathTimings[which];
                            // White marks the ship as hit; the step-2 check hides it. Earth ships
                            // flashed here are never given their color back in this state.
                            enemyShips[enemyNext].Vector2 = new Vector4(1f, 1f, 1f, 0);
                        }

                        if (earthDeathTimings[which] != -1)
                        {
                            earthNext = earthDeathTimings[which];
                            earthShips[earthNext].Vector2 = new Vector4(1f, 1f, 1f, 0);
                        }
                        which++;
                    }
                }
            };
        }

        /// <summary>
        /// Stops the previous cue at once before starting the named one, so a new voice line cuts
        /// off the one held in the field. The new cue then replaces it in the field.
        /// </summary>
        void PlayAudio(string name)
        {
            if (cue != null)
                ProcyonContext.SoundEffects.StopCueImmediate(cue);
            cue = ProcyonContext.SoundEffects.PlayAsCue(name);
        }

        /// <summary>
        /// Stops the current cue with StopCue rather than the immediate variant and leaves the
        /// field set. Done calls it when the intro finishes or is skipped.
        /// </summary>
        void StopAudio()
        {
            if (cue != null)
                ProcyonContext.SoundEffects.StopCue(cue);
        }

        /// <summary>
        /// Pulls the camera back to a wide view around the origin over 260 units while enemy ship 2
        /// keeps moving toward the planet. Two voice lines start at 30 and 210.
        /// </summary>
        [State]
        void ZoomOut(StateInfo info)
        {
            const int Ticks = 260;
            float t = 0;

            Vector3 origPos = Vector3.Zero;
            Vector3 targPos = Vector3.Zero;
            Vector3 origLook = Vector3.Zero;
            Vector3 targLook = Vector3.Zero;
            Vector3 facing = Vector3.Zero;

            info.OnBegin = () =>
            {
                origPos = cameraPos;
                targPos = new Vector3(0, -50, 60);
                origLook = cameraLookAt;
                targLook = Vector3.Zero;
                facing = Vector3.Normalize(solarSystem.TargetPlanetPosition - solarSystem.GatePosition);
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 30)
                {
                    PlayAudio("F-0-06");
                    text.DisplayText = "They're on their way to Earth and we're running out of time.";
                }
                if (prevSec != sec && sec == 210)
                {
                    PlayAudio("F-0-07");
                    text.DisplayText = "That's where you come in, pilot.";
                }

                // After the Attrition tables, ship 2 is the only enemy still visible, so it is the
                // only one moved here and in FadeEnemy.
                enemyShips[2].Vector0 += new Vector4(facing * ProcyonRotationSpeed * dt, 0);

                float i = Interpolation.SmoothBoth(t / Ticks);

                // The target point itself orbits the look target each tick, so the lerp closes on
                // a moving point. The camera ends on that orbit rather than at the literal (0,
                // -50, 60).
                targPos = RotateY(targPos, targLook, 0.001f * dt, 1);
                cameraPos = Vector3.Lerp(origPos, targPos, i);
                cameraLookAt = Vector3.Lerp(origLook, targLook, i);

                if (t >= Ticks)
                {
                    machine.State = "FadeEnemy";
                }
            };
        }

        /// <summary>
        /// Over 60 units, fades ship 2's color toward zero and dims the solar system to zero with
        /// SmoothStart easing, then hides the ship.
        /// </summary>
        [State]
        void FadeEnemy(StateInfo info)
        {
            const int Ticks = 60;
            float t = 0;

            Vector3 facing = Vector3.Zero;

            info.OnBegin = () =>
            {
                facing = Vector3.Normalize(solarSystem.TargetPlanetPosition - solarSystem.GatePosition);
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 40)
                {
                    text.DisplayText = "We need someone of your caliber to";
                }

                float i = Interpolation.SmoothStart(t / Ticks);

                enemyShips[2].Vector0 += new Vector4(facing * ProcyonRotationSpeed * dt, 0);
                // Scaling the whole color vector by 1 - i blends it toward all zeros as i goes to
                // 1.
                enemyShips[2].Vector2 = new Vector4(1f, 0.6f, 0.6f, 0) * (1f - i);
                cameraPos = RotateY(cameraPos, cameraLookAt, 0.001f * dt, 1);
                solarSystem.Brightness = 1 - i;

                if (t >= Ticks)
                {
                    enemyShips[2].Visible = false;
                    machine.State = "Procyon";
                }
            };
        }

        /// <summary>
        /// Places the MainShip model in camera space: offset.X along camera.Right, Y along
        /// camera.Up and Z along camera.Dir from cameraPos, after a 0.25 scale and a half-turn
        /// about Z and then Y. With procyonOffset alone, the model sits 1 unit straight ahead. Both
        /// callers use it before changing cameraPos, so it matches the camera set this tick.
        /// </summary>
        void SetProcyon(Vector3 offset, float dt)
        {
            procyonAngle += ProcyonRotationSpeed * dt;
            Vector3 camDir = camera.Dir, camRight = camera.Right, camUp = camera.Up;
            Matrix scale = Matrix.CreateScale(ProcyonScale);
            Matrix rotate = Matrix.Multiply(Matrix.CreateRotationZ(MathHelper.Pi), Matrix.CreateRotationY(MathHelper.Pi));
            Matrix translate = Matrix.CreateTranslation(cameraPos + (offset.X) * camRight + (offset.Y) * camUp + (offset.Z) * camDir);
            procyonRenderable.Transform = Matrix.Multiply(Matrix.Multiply(scale, rotate), translate);
        }

        /// <summary>
        /// Shows the MainShip model sliding in and keeps the subtitles going while the cue started
        /// in ZoomOut plays. The state ends when that cue stops, not at Ticks, so a subtitle only
        /// shows if the cue is still playing at its time. Ticks only sets the length of the slide.
        /// </summary>
        [State]
        void Procyon(StateInfo info)
        {
            float t = 0;
            const int Ticks = 45;

            info.OnBegin = () =>
            {
                SetProcyon(procyonOffset, 0);
                procyonRenderable.Visible = true;
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 30)
                {
                    text.DisplayText = "fly our experimental and completely-untested fighter,";
                }
                if (prevSec != sec && sec == 190)
                {
                    text.DisplayText = "the Procyon.";
                }
                if (prevSec != sec && sec == 260)
                {
                    text.DisplayText = "Through years of occasionally-lethal research on alien technology";
                }
                if (prevSec != sec && sec == 455)
                {
                    text.DisplayText = "we've given it more firepower than most fleets";
                }
                if (prevSec != sec && sec == 530)
                {
                    text.DisplayText = "and shields that can block any energy weapon.";
                }
                if (prevSec != sec && sec == 650)
                {
                    text.DisplayText = "It's very light and very maneuverable,";
                }
                if (prevSec != sec && sec == 750)
                {
                    text.DisplayText = "though that's mostly due to our failure to budget for the heavy armor plating.";
                }
                if (prevSec != sec && sec == 930)
                {
                    text.DisplayText = "It's a good ship";
                }
                if (prevSec != sec && sec == 990)
                {
                    text.DisplayText = "as long as you don't get hit by anything bigger than a fist.";
                }

                float i = t / Ticks;
                // SmoothEnd(-1, 0, i) gives the slide amount, with i reaching 1 at t = 45. It goes
                // into all three components through new Vector3(value) and is added to the base
                // offset.
                SetProcyon(procyonOffset + new Vector3(Interpolation.SmoothEnd(-1, 0, i)), dt);
                
                cameraPos = RotateY(cameraPos, cameraLookAt, 0.001f * dt, 1);

                // Clearing cue means ProcyonOut's PlayAudio has nothing to stop.
                if (cue != null && !cue.IsPlaying)
                {
                    machine.State = "ProcyonOut";
                    cue = null;
                }
            };
        }

        /// <summary>
        /// Over 60 units, slides the MainShip model away, draws the camera in to 4 units from the
        /// look target while the target moves to the planet, and brings solar system brightness
        /// back up.
        /// </summary>
        [State]
        void ProcyonOut(StateInfo info)
        {
            const int Ticks = 60;
            float t = 0;
            Vector3 origDiff = Vector3.Zero;
            Vector3 origLookAt = Vector3.Zero;
            Vector3 targLookAt = Vector3.Zero;

            info.OnBegin = () =>
            {
                SetProcyon(procyonOffset, 0);
                procyonRenderable.Visible = true;
                origDiff = cameraPos - cameraLookAt;
                origLookAt = cameraLookAt;
                targLookAt = solarSystem.TargetPlanetPosition;
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 10)
                {
                    PlayAudio("F-0-11");
                    text.DisplayText = "Now, your mission:";
                }

                // The slide uses t / 45 and the camera uses t / 60, so the model finishes its move
                // before the camera does.
                float i = Interpolation.SmoothEnd(t / 45.0f);
                SetProcyon(procyonOffset + new Vector3(MathHelper.Lerp(0, -1, i)), dt);
                i = Interpolation.SmoothBoth(t / 60.0f);

                origDiff = RotateY(origDiff, Vector3.Zero, 0.001f, 1);
                // The factor goes from 1 to 4 / |origDiff|, and a Y rotation with scale 1 keeps
                // the length, so the end distance is 4. For example, a 20-unit offset ends scaled
                // by 0.2. This uses the look target from before the next line updates it.
                cameraPos = cameraLookAt + origDiff * MathHelper.Lerp(1, 4 / origDiff.Length(), i);
                cameraLookAt = Vector3.Lerp(origLookAt, targLookAt, i);
                i = Interpolation.SmoothEnd(t / 60.0f);
                solarSystem.Brightness = i;

                if (t >= Ticks)
                {
                    procyonRenderable.Visible = false;
                    machine.State = "Mission";
                }
            };
        }

        /// <summary>
        /// Shows one Earth ship at the planet and one enemy a unit toward the gate. The enemy
        /// flashes white at 100 and vanishes at 102, and the state hands over at 200 through its
        /// own check.
        /// </summary>
        [State]
        void Mission(StateInfo info)
        {
            const int Ticks = 200;
            float t = 0;

            info.OnBegin = () =>
            {
                Vector3 facing = Vector3.Normalize(solarSystem.TargetPlanetPosition - solarSystem.GatePosition);

                earthShips[0].Visible = true;
                earthShips[0].Vector2 = new Vector4(0, 1f, 0.6f, 0);
                earthShips[0].Vector0 = new Vector4(solarSystem.TargetPlanetPosition, 0);

                enemyShips[0].Visible = true;
                enemyShips[0].Vector0 = new Vector4(solarSystem.TargetPlanetPosition - facing, 0);
                enemyShips[0].Vector2 = new Vector4(1f, 0.6f, 0.6f, 0);
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 40)
                {
                    PlayAudio("F-0-12");
                    text.DisplayText = "Single-handedly repel the entire incoming alien fleet,";
                }
                if (prevSec != sec && sec == 100)
                {
                    enemyShips[0].Vector2 = new Vector4(1, 1, 1, 1);
                }
                if (prevSec != sec && sec == 102)
                {
                    enemyShips[0].Visible = false;
                }
                if (prevSec != sec && sec == 200)
                {
                    machine.State = "ToWormhole";
                }
                cameraPos = RotateY(cameraPos, cameraLookAt, 0.001f * dt, 1);
            };
        }

        /// <summary>
        /// Moves Earth ship 0 from the planet to the gate over 170 units, with the camera following
        /// it and its offset growing to four times the start.
        /// </summary>
        [State]
        void ToWormhole(StateInfo info)
        {
            const int Ticks = 170;
            float t = 0;

            Vector3 diff = Vector3.Zero;
            Vector3 facing = Vector3.Zero;
            Vector3 shipPosition = Vector3.Zero;

            info.OnBegin = () =>
            {
                facing = -Vector3.Normalize(solarSystem.TargetPlanetPosition - solarSystem.GatePosition);
                diff = cameraPos - cameraLookAt;

                earthShips[0].Visible = true;
                earthShips[0].Vector2 = new Vector4(0, 1f, 0.6f, 0);

                shipPosition = solarSystem.TargetPlanetPosition;
                earthShips[0].Vector0 = new Vector4(shipPosition, 0);
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 1)
                {
                    PlayAudio("F-0-13");
                    text.DisplayText = "Fly through the wormhole gate to the other side";
                }
                if (prevSec != sec && sec == 90)
                {
                    text.DisplayText = "(from which no human has ever returned),";
                }

                float i = Interpolation.SmoothBoth(t / Ticks);
                shipPosition = Vector3.Lerp(solarSystem.TargetPlanetPosition, solarSystem.GatePosition, i);

                // diff orbits the origin about Y each tick and keeps its length; only the Lerp
                // factor below changes the camera distance.
                diff = RotateY(diff, Vector3.Zero, 0.001f * dt, 1);

                cameraLookAt = shipPosition;
                cameraPos = cameraLookAt + diff * MathHelper.Lerp(1, 4, i);
                earthShips[0].Vector0 = new Vector4(shipPosition, 0);

                if (t >= Ticks)
                {
                    earthShips[0].Visible = false;
                    machine.State = "FinalZoomOut";
                }
            };
        }

        /// <summary>
        /// Same pull-back scheme as ZoomOut, toward an orbiting point near (0, -30, -80) around the
        /// origin, while the last mission lines play.
        /// </summary>
        [State]
        void FinalZoomOut(StateInfo info)
        {
            const int Ticks = 250;
            float t = 0;

            Vector3 origPos = Vector3.Zero;
            Vector3 targPos = Vector3.Zero;
            Vector3 origLook = Vector3.Zero;
            Vector3 targLook = Vector3.Zero;

            info.OnBegin = () =>
            {
                origPos = cameraPos;
                targPos = new Vector3(0, -30, -80);
                origLook = cameraLookAt;
                targLook = Vector3.Zero;
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 45)
                {
                    PlayAudio("F-0-14");
                    text.DisplayText = "and then locate and destroy their base of operations,";
                }
                if (prevSec != sec && sec == 155)
                {
                    text.DisplayText = "ending this conflict once and for all.";
                }

                float i = Interpolation.SmoothBoth(t / Ticks);

                targPos = RotateY(targPos, targLook, 0.001f * dt, 1);
                cameraPos = Vector3.Lerp(origPos, targPos, i);
                cameraLookAt = Vector3.Lerp(origLook, targLook, i);

                if (t >= Ticks)
                {
                    machine.State = "Waiting";
                }
            };
        }

        /// <summary>
        /// Chains the remaining two voice lines. Each time the current cue stops, the next name and
        /// subtitle are dequeued together, so the two queues must stay the same length and order.
        /// </summary>
        [State]
        void Waiting(StateInfo info)
        {
            float t = 0;
            bool tallOrdered = false;
            // Starts at float.MinValue, so the delayed line cannot show until the first dequeue
            // resets the count to 0. It then appears 50 units after F-0-15 starts, if the state is
            // still running.
            float tallOrderTick = float.MinValue;
            Queue<string> cues = new Queue<string>(new string[]
            {
                "F-0-15",
                "F-0-16",
            });
            Queue<string> subs = new Queue<string>(new string[]
            {
                "It's a tall order,",
                "So good luck. We're counting on you."
            });

            info.OnTick = dt =>
            {
                t += dt;
                tallOrderTick += dt;

                if (!tallOrdered && tallOrderTick >= 50)
                {
                    tallOrdered = true;
                    text.DisplayText = "but there is a phenomenally slim chance that you will succeed.";
                }

                // Entered with FinalZoomOut's cue still set; each time a cue stops, one entry is
                // consumed.
                if (cue != null && !cue.IsPlaying)
                {
                    tallOrderTick = 0;

                    string name = cues.Dequeue();
                    PlayAudio(name);
                    name = subs.Dequeue();
                    text.DisplayText = name;
                    
                    // After the second entry no names remain, so the state moves on at once and
                    // skips this tick's orbit. cue is cleared, so FadeOut's PlayAudio leaves
                    // F-0-16 playing.
                    if (cues.Count == 0)
                    {
                        machine.State = "Waiting2";
                        cue = null;
                        return;
                    }
                }

                cameraPos = RotateY(cameraPos, cameraLookAt, 0.001f * dt, 1);
            };
        }

        /// <summary>
        /// Keeps orbiting for 90 units, then starts FadeOut.
        /// </summary>
        [State]
        void Waiting2(StateInfo info)
        {
            float t = 0;

            info.OnTick = dt =>
            {
                t += dt;

                cameraPos = RotateY(cameraPos, cameraLookAt, 0.001f * dt, 1);

                if (t >= 90)
                {
                    machine.State = "FadeOut";
                }
            };
        }

        /// <summary>
        /// Re-adds the black cover and fades it in from t = 85 to 205; the final voice line starts
        /// at 65.
        /// </summary>
        [State]
        void FadeOut(StateInfo info)
        {
            float t = 0;

            info.OnBegin = () =>
            {
                AddElement(quad);
            };
            info.OnTick = dt =>
            {
                int prevSec = (int)t;
                t += dt;
                int sec = (int)t;

                if (prevSec != sec && sec == 65)
                {
                    PlayAudio("F-0-17");
                    text.DisplayText = "Make us proud.";
                }

                // The argument is negative until t = 85, reaches 0.5 at t = 145 and reaches 1 at t
                // = 205, when the state ends.
                quad.Color = new Vector4(0, 0, 0, Interpolation.SmoothBoth((t - 85) / 120));

                cameraPos = RotateY(cameraPos, cameraLookAt, 0.001f * dt, 1);

                if (t >= 85 + 120)
                {
                    machine.State = "Done";
                }
            };
        }

        /// <summary>
        /// Reached at the end of FadeOut or from TickInternal on input. Hides every renderable,
        /// stops the voice cue and covers the screen. After 10 units it pops this layer, pushes the
        /// starfield, title and start screen layers, and starts the theme music.
        /// </summary>
        [State]
        void Done(StateInfo info)
        {
            float t = 0;
            const int Ticks = 10;

            info.OnBegin = () =>
            {
                // Set before anything else so TickInternal stops assigning Done on further input.
                done = true;

                StopAudio();
                quad.Color = new Vector4(0, 0, 0, 1);
                AddElement(quad);
                procyonRenderable.Visible = false;
                earthQuad.Visible = false;
                foreach (var r in enemyShips)
                    r.Visible = false;
                foreach (var r in earthShips)
                    r.Visible = false;
                attacker.Visible = false;
                foreach (var r in smallAttackers)
                    r.Visible = false;
                solarSystem.Visible = false;
            };
            info.OnTick = dt =>
            {
                t += dt;
                if (t >= Ticks)
                {
                    LayerManager.Pop();
                    LayerManager.Push(new Starfield(renderer, content));
                    LayerManager.Push(new TitleLayer(renderer, content, TitlePosition.Center, "Procyon"));
                    LayerManager.Push(new StartScreen(renderer, content, font));
                    
                    ProcyonContext.Music.Play("Theme");
                }
            };
        }

        /// <summary>
        /// The 3D scene is drawn first, and the base layer drawing runs after it.
        /// </summary>
        protected override void DrawInternal()
        {
            renderer.DrawScene();
            base.DrawInternal();
        }
    }
}
