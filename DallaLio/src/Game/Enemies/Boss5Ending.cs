/*
 * Plays the scripted ending after the fifth boss. The camera watches the enemy planet flare and
 * vanish, follows the ships home through two solar systems and lands them near Earth, while timed
 * narration subtitles play on top. Start builds both solar systems, the planet quads, one or two
 * wireframe ships and the subtitle queue, pushes the subtitle and skip layers and enters the first
 * state; from then on the owner calls Tick each update. Each [State] method installs
 * OnBegin/OnTick callbacks and names the next state on the shared StateMachine, while camera,
 * look-at and ship positions live in fields carried from state to state. The narration runs on its
 * own stopwatch clock and ends the sequence by switching to Blackscreen when its null entry comes
 * due, whatever visual state is active; the skip callback switches to Skipped instead, and
 * Complete reports when the ending is over.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using Matrix = ProcyonPlatform.Math.Matrix;
using Vector2 = ProcyonPlatform.Math.Vector2;
using Vector3 = ProcyonPlatform.Math.Vector3;
using Vector4 = ProcyonPlatform.Math.Vector4;

namespace DallaLio.Game.Enemies
{
    /// <summary>
    /// Owns the ending's renderables, camera and state machine; it is built with the boss it
    /// belongs to and uses that boss's Level for the font, audio cues and pausing.
    /// </summary>
    internal class Boss5Ending
    {
        #region

        /// <summary>
        /// Angle in radians added per unit of dt whenever the camera or its offset orbits about the
        /// Y axis through RotateY; for example 180 units of dt add 0.18 radians.
        /// </summary>
        private const float CamRotationSpeed = 0.001f;
        /// <summary>
        /// Distance the camera backs away from the evil planet per unit of dt in FadeToPlanet and
        /// the PlanetZoomOut states.
        /// </summary>
        private const float PlanetPanOutSpeed = 0.0001f;
        /// <summary>
        /// Base duration unit of the sequence: most states end after a multiple of it in
        /// accumulated dt, e.g. ZoomOutTicks*5 = 300 for the two gate flights.
        /// </summary>
        private const int ZoomOutTicks = 60;
        /// <summary>
        /// Distance per unit of dt that the player ships fly in PlanetExplode3; over its 180 units
        /// each ship covers 72.
        /// </summary>
        private const float playerSpeed = 0.4f;
        /// <summary>
        /// Written into the w component of each wireframe ship's Vector1 during the gate flights.
        /// </summary>
        private const float EnemyScale = 0.08f;
        /// <summary>
        /// Distance per unit of dt that the landing ships move toward Earth in Arrival and PanAway.
        /// </summary>
        private const float arrivalSpeed = 0.0002f;

        #endregion

        #region Fields

        /// <summary>
        /// Quads at the two target planets; Start loads the planet position into xyz of Vector1
        /// with a radius-derived value in w, and the states drive the x component of Vector0.
        /// </summary>
        private IRenderable evilPlanetQuad;
        private IRenderable earthQuad;

        /// <summary>
        /// Our system and the evil system, created anew in Start and ticked with the camera on
        /// every Tick.
        /// </summary>
        private ISolarSystem evilSystem;
        private ISolarSystem ourSystem;

        /// <summary>
        /// One wireframe ship per player, shown only during the gate flights; their placement and
        /// scale go through Vector0 and Vector1 rather than Transform.
        /// </summary>
        private IRenderable[] earthShips;
        /// <summary>
        /// Subtitle and skip layers; Start pushes sub first and skip on top, and the end states pop
        /// both only while skip is still on top.
        /// </summary>
        private Boss5Sub sub;
        private Boss5Skip skip;

        /// <summary>
        /// Runs the [State] methods below by their names; it stays in the empty Nothing state until
        /// Start switches to FadeToPlanet.
        /// </summary>
        private StateMachine machine;
        private IRenderer renderer;
        private ILoader content;
        /// <summary>
        /// Player ship models shown after the explosion and again when landing; player2Ship's
        /// Transform is updated in single-player as well, but it is made visible only when
        /// multiplayer is set.
        /// </summary>
        private IRenderable player1Ship;
        private IRenderable player2Ship;
        private Boss5 boss;

        /// <summary>
        /// Voice cue of the narration; it stays null until StartSubs runs, which is why the skip
        /// callback checks it before stopping it.
        /// </summary>
        private ICue cue;
        private Boolean multiplayer;

        /// <summary>
        /// Flight direction, position and orientation of each player ship in PlanetExplode3; the
        /// position advances each tick and the transform is rebuilt as rotation followed by
        /// translation.
        /// </summary>
        private Vector3 player1Dir;
        private Vector3 player2Dir;
        private Vector3 player1Pos;
        private Vector3 player2Pos;
        private Matrix player1Rot;
        private Matrix player2Rot;

        /// <summary>
        /// Becomes true when the ending is finished: on entering Skipped, or when Blackscreen is
        /// left after its delayed change to Nothing.
        /// </summary>
        public Boolean Complete{ get; private set; }

        #endregion

        #region Camera Fields

        /// <summary>
        /// Single camera handed to the renderer in every Tick; the states move it by setting
        /// Position and Dir directly.
        /// </summary>
        private Camera camera = new Camera();

        /// <summary>
        /// Orbit position and look-at target carried between states: each orbiting state continues
        /// from where the previous one left them, so the states only work when run in their fixed
        /// order.
        /// </summary>
        private Vector3 cameraPos = new Vector3(0, -7.5f, -20f);
        private Vector3 cameraLookAt = new Vector3();

        #endregion

        #region Ending Text Queue

        /// <summary>
        /// One narration entry with the stopwatch time, in seconds, at which it is due; a null text
        /// marks the end of the narration.
        /// </summary>
        private class Subtitle
        {
            public float time;
            public string text;
        }

        /// <summary>
        /// Narration entries in the order they were added; TestSub looks only at the head, so
        /// entries must be added in ascending time or a later one waits behind an earlier-queued,
        /// later-timed entry.
        /// </summary>
        Queue<Subtitle> subs = new Queue<Subtitle>();
        /// <summary>
        /// Subtitle clock, started by StartSubs together with the voice cue so text and audio share
        /// a starting point.
        /// </summary>
        Stopwatch watch = new Stopwatch();

        /// <summary>
        /// Queues one narration entry; null text queues the entry that ends the sequence.
        /// </summary>
        private void AddSub(float t, string s)
        {
            Subtitle subtitle = new Subtitle();
            subtitle.time = t;
            subtitle.text = s;

            subs.Enqueue(subtitle);
        }

        /// <summary>
        /// Starts the subtitle clock and the voice cue, picking the two-pilot recording when
        /// multiplayer is set; ZoomToEvilSystem calls it once, on entry in multiplayer or when its
        /// timer first crosses 50 in single-player.
        /// </summary>
        private void StartSubs()
        {
            watch.Start();
            if (multiplayer)
            {
                // The returned cue is kept so the skip callback can stop it.
                cue = boss.Level.PlayAsCue("F-6-2");
            }
            else
            {
                cue = boss.Level.PlayAsCue("F-6");
            }
        }

        /// <summary>
        /// Called from every Tick; handles at most one due entry per call, so two entries due at
        /// the same moment appear on consecutive ticks.
        /// </summary>
        private void TestSub()
        {
            // Nothing happens before StartSubs has started the stopwatch, or once the queue is
            // empty.
            if (subs.Count > 0 && watch.IsRunning)
            {
                Subtitle subtitle = subs.Peek();

                // Elapsed milliseconds are turned into seconds to compare with the entry time;
                // e.g. the 1.374 entry appears on the first Tick after at least 1374 ms have
                // passed.
                if (watch.ElapsedMilliseconds / 1000f >= subtitle.time)
                {
                    if (subtitle.text != null)
                    {
                        this.sub.SetSubtitle(subtitle.text);
                    }
                    else
                    {
                        // The null terminator ends the ending from whatever visual state is
                        // active, so the length of the narration, not the camera sequence, decides
                        // when the normal ending stops.
                        machine.State = "Blackscreen";
                    }
                    // An entry leaves the queue only once handled, so one that is not yet due
                    // stays at the head for the next call.
                    subs.Dequeue();
                }
            }
        }

        #endregion

        #region Arrival Fields

        /// <summary>
        /// Landing positions of the two player ships and their shared heading toward Earth, set in
        /// Arrival and advanced in both Arrival and PanAway.
        /// </summary>
        private Vector3 arrivalPosition = new Vector3();
        private Vector3 arrivalPosition2 = new Vector3();
        private Vector3 arrivalDirection = new Vector3();

        #endregion

        #region Class

        /// <summary>
        /// Loads only the planet quads and player ship models and sets up the camera; the solar
        /// systems, wireframe ships, layers and narration are built later by Start.
        /// </summary>
        public Boss5Ending(IRenderer renderer, ILoader content, Boss5 boss)
        {
            this.renderer = renderer;
            this.content = content;
            this.boss = boss;
            // The machine begins in the empty Nothing state, so the sequence does not move until
            // Start changes it.
            machine = new StateMachine(this, "Nothing");

            earthQuad = renderer.CreateQuad("Materials/EarthQuad");
            evilPlanetQuad = renderer.CreateQuad("Materials/EvilPlanetQuad");

            // Same camera setup that Tick reapplies each tick: up vector (0, -1, 0), a very near
            // clipping plane and a 60-degree horizontal field of view.
            camera.Up = new Vector3(0, -1, 0);
            camera.ZNear = 0.005f;
            camera.ZFar = 6000;
            camera.HorizontalFov = MathHelper.PiOver3;

            player1Ship = content.Load<IRenderable>("Models/MainShip");
            player2Ship = content.Load<IRenderable>("Models/MainShip2");
        }

        /// <summary>
        /// Rotates position about a vertical axis through origin by angle radians and scales its
        /// distance from origin by distanceScale; every call here passes 1, so only the direction
        /// around origin changes and the orbit radius is kept. With a zero origin it rotates an
        /// offset vector on its own.
        /// </summary>
        private Vector3 RotateY(Vector3 position, Vector3 origin, float angle, float distanceScale)
        {
            var relative = (position - origin)*distanceScale;
            relative = Vector3.Transform(relative, Matrix.CreateRotationY(angle));
            return relative + origin;
        }

        /// <summary>
        /// Builds everything the sequence needs and switches to FadeToPlanet; it must run before
        /// Tick, which ticks the solar systems created here.
        /// </summary>
        public void Start(Boolean multiplayer)
        {
            this.multiplayer = multiplayer;

            ourSystem = renderer.CreateSolarSystem();
            this.evilSystem = renderer.CreateEvilSolarSystem();

            // Vector1 holds the planet position in xyz and the planet radius divided by 0.88 in w;
            // Vector0.x starts at 0 for Earth and 1 for the evil planet, and later states change
            // it.
            earthQuad.Vector1 = new Vector4(ourSystem.TargetPlanetPosition, ourSystem.TargetPlanetRadius/0.88f);
            earthQuad.Vector0 = new Vector4(0, 0, 0, 0);

            evilPlanetQuad.Vector1 = new Vector4(evilSystem.TargetPlanetPosition, evilSystem.TargetPlanetRadius/0.88f);
            evilPlanetQuad.Vector0 = new Vector4(1, 0, 0, 0);

            // Two ships in multiplayer and one otherwise; every later loop runs over this array's
            // length, so the formation size follows the player count.
            earthShips = new IRenderable[multiplayer ? 2 : 1];
            // Five vertices and four triangles that all share vertex 0, the only vertex at z = -1,
            // so the triangles meet at that point.
            earthShips[0] = renderer.CreateWireframeShip(
                new Vector3[]
                    {
                        new Vector3(0, 0, -1),
                        new Vector3(3, 0, 1),
                        new Vector3(-5, 2, 1),
                        new Vector3(-3, 0, 1),
                        new Vector3(-5, -2, 1),
                    },
                new ushort[]
                    {
                        0, 1, 2,
                        0, 2, 3,
                        0, 3, 4,
                        0, 4, 1,
                    });
            // The flight states write this same Vector2 value again on every tick.
            earthShips[0].Vector2 = new Vector4(0, 1, 0.6f, 0);
            for (int i = 1; i < earthShips.Length; i++)
            {
                earthShips[i] = earthShips[0].Copy();
            }


            // The skip layer gets Player 1's controller and the callback below, which moves the
            // machine to Skipped.
            sub = new Boss5Sub(renderer, content, boss.Level.Font, PlayerManager.Player1.Controller);
            skip = new Boss5Skip(renderer, boss.Level.Font, PlayerManager.Player1.Controller,
                                 () =>
                                     {
                                         // The guard keeps a skip from acting once an end state
                                         // has been entered, so neither end state is entered twice
                                         // and the cue is stopped only by the first skip.
                                         if (machine.State != "Blackscreen" && machine.State != "Skipped")
                                         {
                                             // The voice cue starts only with the narration.
                                             if (cue != null) boss.Level.StopCue(cue);
                                             machine.State = "Skipped";
                                         }
                                     });

            // sub goes on before skip so skip is on top; Blackscreen and Skipped rely on that
            // order when they test Top and pop twice.
            LayerManager.Push(sub);
            LayerManager.Push(skip);
            // Pausing is turned off for the ending; nothing in this class turns it back on.
            boss.Level.CanPause = false;

            // The two scripts differ in wording and timing, each going with the cue StartSubs
            // picks for the same multiplayer flag; both end with a null entry that switches to
            // Blackscreen.
            if (multiplayer)
            {
#region Multiplayer Dialog

                AddSub(0.000f, "Wow, pilots!");
                AddSub(1.374f, "You really took my advice to blow up whatever you could to heart.");
                AddSub(4.190f, "I'm impressed!");
                AddSub(5.498f, "Our scientists say you must have destroyed some sort of large reservoir of antimatter,");
                AddSub(8.890f, "but I say who cares,");
                AddSub(10.486f, "because you just became the first human beings to destroy a planet!");
                AddSub(14.077f, "And, sure, you probably caused the extinction of billions of species");
                AddSub(16.826f, "from which we could have gained an untold wealth of scientific knowledge,");
                AddSub(19.487f, "but this is victory, and that's all that matters to me.");
                AddSub(23.255f, "When you get back, pilots, we're going to throw you a party.");
                AddSub(25.805f, "Well, alright, we're already throwing a party");
                AddSub(27.246f, "but I'm sure we'll save you some champagne or cheese or something.");
                AddSub(29.995f, "So good job! We'll see you when you get home.");
                AddSub(33.697f, "You're cleared to land.");
                AddSub(35.293f, "Command out.");
                AddSub(36.380f, null);

#endregion
            }
            else
            {
#region Singleplayer Dialog

                AddSub(0.000f, "Wow, pilot!");
                AddSub(1.150f, "You really took my advice to blow up whatever you could to heart.");
                AddSub(4.058f, "I'm impressed!");
                AddSub(5.425f, "Our scientists say you must have destroyed some sort of large reservoir of antimatter,");
                AddSub(8.659f, "but I say who cares,");
                AddSub(10.243f, "because you just became the first human being to destroy a planet!");
                AddSub(13.889f, "And, sure, you probably caused the extinction of billions of species");
                AddSub(16.558f, "from which we could have gained an untold wealth of scientific knowledge,");
                AddSub(19.032f, "but this is victory, and that's all that matters to me.");
                AddSub(22.765f, "When you get back, pilot, we're going to throw you a party.");
                AddSub(25.326f, "Well, alright, we're already throwing a party");
                AddSub(26.824f, "but I'm sure we'll save you some champagne or cheese or something.");
                AddSub(29.710f, "So good job, pilot! We'll see you when you get home.");
                AddSub(33.204f, "You're cleared to land.");
                AddSub(34.561f, "Command out.");
                AddSub(35.591f, null);

#endregion
            }

            // Enters the first visual state; the narration only starts later, in ZoomToEvilSystem.
            machine.State = "FadeToPlanet";
        }

        /// <summary>
        /// Advances the ending by dt: reapplies the camera settings and hands the camera to the
        /// renderer, checks the narration, runs the active state, then ticks both solar systems
        /// with the camera where the state left it this tick.
        /// </summary>
        public void Tick(float dt)
        {
            camera.Up = new Vector3(0, -1, 0);
            camera.ZNear = 0.005f;
            camera.ZFar = 6000;
            camera.HorizontalFov = MathHelper.PiOver3;
            renderer.Camera = camera;

            // The narration is checked before the state runs, so a due null entry sets
            // machine.State before machine.Tick is called.
            TestSub();

            machine.Tick(dt);

            // Both systems are ticked every time, even while hidden, and only after the state has
            // placed the camera.
            ourSystem.Tick(camera, dt);
            evilSystem.Tick(camera, dt);
        }

        #endregion

        #region States

        /// <summary>
        /// Empty state used before Start and after the end states' delayed change; it leaves the
        /// camera and systems as they were.
        /// </summary>
        [State]
        private void Nothing(StateInfo info)
        {
        }

        /// <summary>
        /// First state: starts next to the evil planet with only the planet showing, fades the
        /// flare and outer colors from (8, 8, 8) to black over 60 units and backs the camera away.
        /// </summary>
        [State]
        private void FadeToPlanet(StateInfo info)
        {
            float tick = 0;
            info.OnBegin = () =>
                               {
                                   evilSystem.Visible = true;
                                   // The system itself is hidden and at brightness 0 so only the
                                   // planet and its quad show; ZoomToEvilSystem shows the system
                                   // and raises its brightness later.
                                   evilSystem.SystemVisible = false;
                                   evilSystem.Brightness = 0;
                                   evilPlanetQuad.Visible = true;
                                   evilPlanetQuad.Vector0 = new Vector4(1);
                                   // Scaling the planet position by 0.955 places the camera on the
                                   // line from the world origin to the planet, 4.5% of that
                                   // distance short of the planet.
                                   camera.Position = evilSystem.TargetPlanetPosition*0.955f;
                               };
            info.OnTick = dt =>
                              {
                                  tick += dt;

                                  // v comes from tick/60, which is 0 on entry and 1 when the state
                                  // ends.
                                  var v = Interpolation.SmoothStart(tick/ZoomOutTicks);
                                  renderer.FlareColor = Vector3.Lerp(new Vector3(8, 8, 8), new Vector3(0, 0, 0), v);
                                  renderer.OuterColor = Vector3.Lerp(new Vector3(8, 8, 8), new Vector3(0, 0, 0), v);

                                  var lookAt = evilSystem.TargetPlanetPosition;
                                  // The direction is recomputed before each step, so the camera
                                  // keeps facing the planet and moves straight away from it by
                                  // PlanetPanOutSpeed*dt per tick.
                                  camera.Dir = Vector3.Normalize(lookAt - camera.Position);
                                  camera.Position -= camera.Dir*PlanetPanOutSpeed*dt;

                                  if (tick >= ZoomOutTicks)
                                  {
                                      machine.State = "PlanetZoomOut1";
                                  }
                              };
        }

        /// <summary>
        /// Keeps backing away from the planet for another 60 units with no cut and no effect
        /// change.
        /// </summary>
        [State]
        private void PlanetZoomOut1(StateInfo info)
        {
            float tick = 0;
            info.OnTick = dt =>
                              {
                                  tick += dt;

                                  var lookAt = evilSystem.TargetPlanetPosition;
                                  camera.Dir = Vector3.Normalize(lookAt - camera.Position);
                                  camera.Position -= camera.Dir*PlanetPanOutSpeed*dt;

                                  if (tick >= ZoomOutTicks)
                                  {
                                      machine.State = "PlanetZoomOut2";
                                  }
                              };
        }

        [State]
        private void PlanetZoomOut2(StateInfo info)
        {
            float tick = 0;
            // Cuts the camera to 91% of the planet position, farther from the planet than the
            // 95.5% start, so the zoom-out goes in jumps between states.
            info.OnBegin = () => { camera.Position = evilSystem.TargetPlanetPosition*0.91f; };
            info.OnTick = dt =>
                              {
                                  tick += dt;

                                  var lookAt = evilSystem.TargetPlanetPosition;
                                  camera.Dir = Vector3.Normalize(lookAt - camera.Position);
                                  camera.Position -= camera.Dir*PlanetPanOutSpeed*dt;

                                  if (tick >= ZoomOutTicks)
                                  {
                                      machine.State = "PlanetZoomOut3";
                                  }
                              };
        }

        [State]
        private void PlanetZoomOut3(StateInfo info)
        {
            float tick = 0;
            // Cuts to 80% of the planet position, and this state lasts twice as long, 120 units,
            // before the explosion.
            info.OnBegin = () => { camera.Position = evilSystem.TargetPlanetPosition*0.8f; };
            info.OnTick = dt =>
                              {
                                  tick += dt;

                                  var lookAt = evilSystem.TargetPlanetPosition;
                                  camera.Dir = Vector3.Normalize(lookAt - camera.Position);
                                  camera.Position -= camera.Dir*PlanetPanOutSpeed*dt;

                                  if (tick >= ZoomOutTicks*2)
                                  {
                                      machine.State = "PlanetExplode";
                                  }
                              };
        }

        /// <summary>
        /// Grows a flare at the screen centre over 120 units, driven by SmoothEnd of tick/120:
        /// color from black to (1, 2, 3) and size from (0.4, 0.1) to (2, 0.2). The camera is not
        /// moved here.
        /// </summary>
        [State]
        private void PlanetExplode(StateInfo info)
        {
            float tick = 0;
            info.OnTick = dt =>
                              {
                                  tick += dt;
                                  var v = Interpolation.SmoothEnd(tick/120);
                                  renderer.FlareCenter = new Vector2();
                                  renderer.FlareColor = Vector3.Lerp(new Vector3(0, 0, 0), new Vector3(1, 2, 3), v);
                                  renderer.FlareSize = Vector2.Lerp(new Vector2(0.4f, 0.1f), new Vector2(2, 0.2f), v);

                                  if (tick >= 120)
                                  {
                                      machine.State = "PlanetExplode2";
                                  }
                              };
        }

        /// <summary>
        /// Over 30 units brightens the flare to (8, 7, 6), fills the outer color from black to the
        /// same value and reshapes the size from (2, 0.2) to (1, 0.5); each start value is
        /// PlanetExplode's target value.
        /// </summary>
        [State]
        private void PlanetExplode2(StateInfo info)
        {
            float tick = 0;
            info.OnTick = dt =>
                              {
                                  tick += dt;

                                  // ZoomOutTicks/2 is integer division, giving 30, the same value
                                  // as the tick >= 30 test below.
                                  var v = Interpolation.SmoothStart(tick/(ZoomOutTicks/2));
                                  renderer.FlareColor = Vector3.Lerp(new Vector3(1, 2, 3), new Vector3(8, 7, 6), v);
                                  renderer.OuterColor = Vector3.Lerp(new Vector3(0, 0, 0), new Vector3(8, 7, 6), v);
                                  renderer.FlareSize = Vector2.Lerp(new Vector2(2, 0.2f), new Vector2(1, 0.5f), v);

                                  // From tick 30 on, the switch to PlanetExplode3 is requested
                                  // with a delay of 10 instead of made at once.
                                  if (tick >= 30)
                                      machine.DelayedChange("PlanetExplode3", 10);
                              };
        }

        /// <summary>
        /// The planet is gone: its quad is hidden, the player ships appear ahead of the camera and
        /// fly off for 180 units while the flare fades from (8, 7, 6) to black.
        /// </summary>
        [State]
        private void PlanetExplode3(StateInfo info)
        {
            float tick = 0;
            info.OnBegin = () =>
                               {
                                   evilPlanetQuad.Visible = false;

                                   player1Dir = Vector3.Normalize(camera.Dir + new Vector3(-1, -1, -1));
                                   player2Dir = Vector3.Normalize(camera.Dir + new Vector3(-1, 1, -1));

                                   player1Ship.Visible = true;
                                   if (multiplayer)
                                   {
                                       player2Ship.Visible = true;
                                   }
                                   // Each rotation is a roll about Z followed by a small turn of
                                   // pi/32 about Y; the ship's -Z axis transformed by the same
                                   // rotation becomes its flight direction, so each ship flies the
                                   // way it points.
                                   player1Rot = Matrix.CreateRotationZ(6.91149855f)*
                                                Matrix.CreateRotationY(MathHelper.PiOver4*0.125f);
                                   player2Rot = Matrix.CreateRotationZ(-MathHelper.Pi*1.2f)*
                                                Matrix.CreateRotationY(MathHelper.PiOver4*0.125f);

                                   player1Dir = Vector3.TransformNormal(new Vector3(0, 0, -1), player1Rot);
                                   player2Dir = Vector3.TransformNormal(new Vector3(0, 0, -1), player2Rot);

                                   // The ships start 52 and 58 units ahead of the camera along its
                                   // view direction, with small Y offsets in opposite directions.
                                   player1Pos = camera.Position + camera.Dir*52 + new Vector3(0, -1, 0);
                                   player2Pos = camera.Position + camera.Dir*58f + new Vector3(0, 0.5f, 0);

                                   // Setting the transforms here places the ships before the first
                                   // OnTick runs.
                                   player1Ship.Transform = player1Rot*Matrix.CreateTranslation(player1Pos);
                                   player2Ship.Transform = player2Rot*Matrix.CreateTranslation(player2Pos);
                               };
            info.OnTick = dt =>
                              {
                                  tick += dt;

                                  var v = Interpolation.SmoothStart(tick/ZoomOutTicks);
                                  renderer.FlareColor = Vector3.Lerp(new Vector3(8, 7, 6), new Vector3(0, 0, 0), v);
                                  // The outer color aims past black at (-3, -2, -1) and is clamped
                                  // at zero, so each channel hits zero before v = 1: red at v =
                                  // 8/11 ≈ 0.73, green at 7/9 ≈ 0.78, blue at 6/7 ≈ 0.86.
                                  renderer.OuterColor = Vector3.Max(new Vector3(0, 0, 0),
                                                                    Vector3.Lerp(new Vector3(8, 7, 6),
                                                                                 new Vector3(-3, -2, -1), v));
                                  renderer.FlareSize = new Vector2(1f, 1);

                                  // Both positions advance even in single-player; player2Ship
                                  // simply stays invisible there.
                                  player1Pos += player1Dir*playerSpeed*dt;
                                  player2Pos += player2Dir*playerSpeed*dt;

                                  player1Ship.Transform = player1Rot*Matrix.CreateTranslation(player1Pos);
                                  player2Ship.Transform = player2Rot*Matrix.CreateTranslation(player2Pos);

                                  // Both ships are hidden when the state ends at 180, before the
                                  // view moves to the whole system.
                                  if (tick >= ZoomOutTicks*3)
                                  {
                                      player1Ship.Visible = false;
                                      player2Ship.Visible = false;
                                      machine.State = "ZoomToEvilSystem";
                                  }
                              };
        }

        /// <summary>
        /// Pulls back from the planet's former position to an orbit view of the evil system over
        /// 180 units, fading the system in and starting the narration.
        /// </summary>
        [State]
        private void ZoomToEvilSystem(StateInfo info)
        {
            float t = 0;
            Vector3 originalCamPos = new Vector3();
            Vector3 originalLookAt = new Vector3();

            info.OnBegin = () =>
                               {
                                   t = 0;
                                   // The orbit point starts at the fixed (0, -15, -20) and then
                                   // circles the planet position; the camera blends from where
                                   // PlanetExplode3 left it toward that moving point.
                                   cameraPos = new Vector3(0, -15f, -20f);
                                   evilSystem.SystemVisible = true;
                                   originalCamPos = camera.Position;
                                   originalLookAt = evilSystem.TargetPlanetPosition;
                                   // Multiplayer starts the narration on entry; single-player
                                   // waits until t first passes 50 below.
                                   if (multiplayer)
                                   {
                                       StartSubs();
                                   }
                               };
            info.OnTick = dt =>
                              {
                                  // Comparing whole-number parts before and after adding dt
                                  // catches the one tick on which t crosses 50, so StartSubs runs
                                  // once even with fractional dt; e.g. t going from 49.6 to 50.3
                                  // gives 49 then 50.
                                  int oldTick = (int) t;
                                  t += dt;
                                  int newTick = (int) t;

                                  if (!multiplayer && oldTick < 50 && newTick >= 50)
                                  {
                                      StartSubs();
                                  }

                                  // fadeProgress runs at double rate, so its argument reaches 1 at t = 90,
                                  // halfway through this 180-tick state.
                                  var fadeProgress = Interpolation.SmoothBoth(2*t/180);
                                  var v = Interpolation.SmoothBoth(t/180);

                                  // The Earth quad's Vector0.x falls as the evil system's
                                  // brightness rises, the two always summing to 1.
                                  earthQuad.Vector0 = new Vector4(1 - fadeProgress, 0, 0, 0);
                                  evilSystem.Brightness = fadeProgress;

                                  cameraLookAt = evilSystem.TargetPlanetPosition;
                                  // cameraPos orbits the planet by CamRotationSpeed*dt each tick,
                                  // and v, from t/180, weights the blend of the real camera from
                                  // its start toward that orbit point.
                                  cameraPos = RotateY(cameraPos, cameraLookAt, CamRotationSpeed*dt, 1f);

                                  var pos = Vector3.Lerp(originalCamPos, cameraPos, v);
                                  var lookAt = Vector3.Lerp(originalLookAt, cameraLookAt, v);
                                  camera.Position = pos;
                                  camera.Dir = Vector3.Normalize(lookAt - pos);

                                  if (t >= 3*ZoomOutTicks)
                                  {
                                      machine.State = "FadeOutEvilOrbit";
                                  }
                              };
        }

        /// <summary>
        /// Follows the ships from the destroyed planet's position to the evil system's gate over
        /// 300 units: the target orbit brightness blinks and then fades, the camera closes to half
        /// its distance while circling, and the wireframe ships fly in formation at the followed
        /// point.
        /// </summary>
        [State]
        private void FadeOutEvilOrbit(StateInfo info)
        {
            float tick = 0;
            Vector3 facing = new Vector3();
            Vector3 right = new Vector3();
            Vector3 cameraOffset = new Vector3();
            float initialZoom = 0;
            float targetZoom = 0;
            info.OnBegin = () =>
                               {
                                   facing = Vector3.Normalize(evilSystem.GatePosition -
                                                              evilSystem.TargetPlanetPosition);
                                   // right is perpendicular to both the flight direction and the
                                   // world Y axis and spreads the ships sideways.
                                   right = Vector3.Cross(facing, new Vector3(0, -1, 0));
                                   // The offset from the look-at point is split into a unit
                                   // direction that keeps rotating and a length eased from its
                                   // start value to half of it.
                                   cameraOffset = cameraPos - cameraLookAt;
                                   initialZoom = (cameraPos - cameraLookAt).Length();
                                   targetZoom = initialZoom*0.5f;
                                   cameraOffset.Normalize();
                                   foreach (var ship in earthShips)
                                   {
                                       ship.Visible = true;
                                   }
                               };
            info.OnTick = dt =>
                              {
                                  // Only the unit offset is rotated, about the zero vector; the
                                  // radius is applied separately below.
                                  cameraOffset = RotateY(cameraOffset, new Vector3(), CamRotationSpeed*dt, 1);

                                  tick += dt;

                                  var wholeTick = (int) tick;
                                  // For the first 32 units the brightness toggles every 4 whole
                                  // ticks, off for 0-3 and on for 4-7, giving four blinks; after
                                  // that it is 1 - SmoothStart(tick/120), whose argument is
                                  // already 32/120 ≈ 0.27 when that branch begins.
                                  if (tick < 32)
                                  {
                                      if (wholeTick%8 < 4)
                                      {
                                          evilSystem.TargetOrbitBrightness = 0;
                                      }
                                      else
                                      {
                                          evilSystem.TargetOrbitBrightness = 1;
                                      }
                                  } else{
                                      evilSystem.TargetOrbitBrightness = 1 - Interpolation.SmoothStart(tick/120);
                                  }
                                  // v2 uses tick/300, the same 300 as the ZoomOutTicks*5 exit
                                  // test, so the flight and the zoom span the whole state.
                                  var v2 = Interpolation.SmoothBoth(tick/300);
                                  var moveAhead = Vector3.Lerp(evilSystem.TargetPlanetPosition, evilSystem.GatePosition, v2);

                                  cameraLookAt = moveAhead;
                                  // The camera sits at the followed point plus the rotating unit
                                  // offset times a length eased from initialZoom to targetZoom.
                                  cameraPos = moveAhead + cameraOffset*Interpolation.SmoothBoth(initialZoom, targetZoom, v2);
                                  camera.Position = cameraPos;
                                  camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

                                  // Ship 0 sits on the followed point and each later ship 0.24
                                  // back along facing and 0.2 along right; moveAhead is changed
                                  // only after the camera has used it.
                                  for (int i = 0; i < earthShips.Length; i++)
                                  {
                                      earthShips[i].Vector0 = new Vector4(moveAhead, 0);
                                      earthShips[i].Vector1 = new Vector4(facing, EnemyScale);
                                      moveAhead += -0.24f*facing + 0.19999999f*right;
                                      earthShips[i].Vector2 = new Vector4(0, 1, 0.6f, 0);
                                  }

                                  // The ships are hidden on leaving; EvilSystem does not touch
                                  // them.
                                  if (tick >= ZoomOutTicks*5)
                                  {
                                      foreach (var ship in earthShips)
                                      {
                                          ship.Visible = false;
                                      }
                                      machine.State = "EvilSystem";
                                  }
                              };
        }

        /// <summary>
        /// Holds an orbit for 180 units, rotating cameraPos around cameraLookAt, the followed point
        /// FadeOutEvilOrbit last set.
        /// </summary>
        [State]
        private void EvilSystem(StateInfo info)
        {
            float tick = 0;
            info.OnTick = dt =>
                              {
                                  cameraPos = RotateY(cameraPos, cameraLookAt, CamRotationSpeed*dt, 1f);

                                  camera.Position = cameraPos;
                                  camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

                                  tick += dt;

                                  if (tick >= ZoomOutTicks*3)
                                  {
                                      machine.State = "FadeOutEvilSystem";
                                  }
                              };
        }

        /// <summary>
        /// Over 60 units halves the camera's distance to cameraLookAt while orbiting, and fades the
        /// evil system's sky and brightness out together.
        /// </summary>
        [State]
        private void FadeOutEvilSystem(StateInfo info)
        {
            float tick = 0;
            Vector3 camOff = new Vector3();
            float origDist = 0;
            float targetDist = 0;

            info.OnBegin = () =>
                               {
                                   camOff = cameraPos - cameraLookAt;
                                   origDist = camOff.Length();
                                   targetDist = origDist/2;
                                   camOff.Normalize();
                                   evilSystem.GateMinBrightness = 1;
                               };
            info.OnTick = dt =>
                              {
                                  tick += dt;
                                  camOff = RotateY(camOff, new Vector3(), CamRotationSpeed*dt, 1);
                                  // dist eases from origDist to half of it by v2 from tick/60
                                  // while the unit direction keeps rotating, so the camera spirals
                                  // inward.
                                  var v2 = Interpolation.SmoothBoth(tick/ZoomOutTicks);
                                  var dist = MathHelper.Lerp(origDist, targetDist, v2);
                                  cameraPos = cameraLookAt + camOff*dist;
                                  camera.Position = cameraPos;
                                  camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);
                                  evilSystem.SkyBrightness = 1 - v2;
                                  evilSystem.Brightness = 1 - v2;
                                  if (tick >= ZoomOutTicks)
                                  {
                                      machine.State = "FadeInOurSystem";
                                  }
                              };
        }

        /// <summary>
        /// Swaps the evil system for ours and, over 60 units, moves the camera out to four times
        /// its starting distance around our gate while fading our sky and system in.
        /// </summary>
        [State]
        private void FadeInOurSystem(StateInfo info)
        {
            Vector3 camOff = new Vector3();
            float origDist = 0;
            float targetDist = 0;
            float tick = 0;
            info.OnBegin = () =>
                               {
                                   evilSystem.Visible = false;
                                   ourSystem.GateMinBrightness = 1;
                                   ourSystem.Visible = true;
                                   ourSystem.SystemVisible = true;

                                   // The direction and starting distance come from cameraPos
                                   // measured from the world origin; cameraLookAt is then replaced
                                   // by our gate position, which the camera circles from here on.
                                   camOff = cameraLookAt = cameraPos;
                                   origDist = camOff.Length();
                                   targetDist = origDist*4;
                                   camOff.Normalize();
                                   cameraLookAt = ourSystem.GatePosition;
                               };
            info.OnTick = dt =>
                              {
                                  tick += dt;
                                  camOff = RotateY(camOff, new Vector3(), CamRotationSpeed*dt, 1);
                                  var v2 = Interpolation.SmoothBoth(tick/ZoomOutTicks);
                                  // The distance grows from origDist to four times it as v2 rises,
                                  // so the camera spirals outward around the gate.
                                  var dist = MathHelper.Lerp(origDist, targetDist, v2);
                                  cameraPos = cameraLookAt + camOff*dist;
                                  camera.Position = cameraPos;
                                  camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);
                                  ourSystem.SkyBrightness = v2;
                                  ourSystem.Brightness = v2;

                                  if (tick >= ZoomOutTicks)
                                  {
                                      machine.State = "ReturnToEarth";
                                  }
                              };
        }

        /// <summary>
        /// Mirrors FadeOutEvilOrbit in our system: the followed point and ship formation move from
        /// our gate to Earth's position over 300 units while the camera closes to half its
        /// distance, with no orbit-brightness blinking.
        /// </summary>
        [State]
        private void ReturnToEarth(StateInfo info)
        {
            float tick = 0;
            Vector3 cameraOffset = new Vector3();
            Vector3 facing = new Vector3();
            Vector3 right = new Vector3();
            float initialZoom = 0;
            float targetZoom = 0;
            info.OnBegin = () =>
                               {
                                   // Here facing points from gate to planet, the reverse of the
                                   // evil system flight, so the formation trails back toward the
                                   // gate.
                                   facing = Vector3.Normalize(ourSystem.TargetPlanetPosition - ourSystem.GatePosition);
                                   right = Vector3.Cross(facing, new Vector3(0, -1, 0));
                                   cameraOffset = cameraPos - cameraLookAt;
                                   initialZoom = (cameraPos - cameraLookAt).Length();
                                   targetZoom = initialZoom*0.5f;
                                   cameraOffset.Normalize();
                                   foreach (var ship in earthShips)
                                   {
                                       ship.Visible = true;
                                   }
                               };
            info.OnTick = dt =>
                              {
                                  cameraOffset = RotateY(cameraOffset, new Vector3(), CamRotationSpeed*dt, 1);

                                  tick += dt;
                                  var v2 = Interpolation.SmoothBoth(tick/300);
                                  var moveAhead = Vector3.Lerp(ourSystem.GatePosition, ourSystem.TargetPlanetPosition,
                                                               v2);


                                  cameraLookAt = moveAhead;
                                  cameraPos = moveAhead + cameraOffset*Interpolation.SmoothBoth(initialZoom, targetZoom, v2);
                                  camera.Position = cameraPos;
                                  camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

                                  for (int i = 0; i < earthShips.Length; i++)
                                  {
                                      earthShips[i].Vector0 = new Vector4(moveAhead, 0);
                                      earthShips[i].Vector1 = new Vector4(facing, EnemyScale);
                                      moveAhead += -0.24f*facing + 0.19999999f*right;
                                      earthShips[i].Vector2 = new Vector4(0, 1, 0.6f, 0);
                                  }

                                  if (tick >= ZoomOutTicks*5)
                                  {
                                      foreach (var ship in earthShips)
                                      {
                                          ship.Visible = false;
                                      }
                                      machine.State = "OurSystem";
                                  }
                              };
        }

        /// <summary>
        /// Holds an orbit around the last followed point for 180 units before the zoom to Earth.
        /// </summary>
        [State]
        private void OurSystem(StateInfo info)
        {
            float tick = 0;
            info.OnTick = dt =>
                              {
                                  cameraPos = RotateY(cameraPos, cameraLookAt, CamRotationSpeed*dt, 1f);

                                  camera.Position = cameraPos;
                                  camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

                                  tick += dt;
                                  if (tick >= ZoomOutTicks*3)
                                  {
                                      machine.State = "ZoomToEarth";
                                  }
                              };
        }

        /// <summary>
        /// Moves the camera over 250 units from the orbit to a point near Earth, turns the view to
        /// a point just off Earth's centre and trades the system's brightness for the Earth quad.
        /// </summary>
        [State]
        private void ZoomToEarth(StateInfo info)
        {
            float t = 0;
            Vector3 originalCamPos = new Vector3();
            Vector3 targetPos = new Vector3();
            Vector3 originalLookAt = new Vector3();
            Vector3 targetLookAt = new Vector3();
            info.OnBegin = () =>
                               {
                                   originalCamPos = cameraPos;
                                   // The target is 96% of Earth's position shifted -0.3 on Y, and
                                   // the look-at target is slightly offset from Earth's centre.
                                   targetPos = ourSystem.TargetPlanetPosition*0.96f + new Vector3(0, -0.3f, 0);
                                   originalLookAt = cameraLookAt;
                                   targetLookAt = ourSystem.TargetPlanetPosition + new Vector3(0.12f, -0.01f, -0.01f);
                                   earthQuad.Visible = true;
                                   earthQuad.Vector0 = new Vector4(0, 0, 0, 0);
                               };
            info.OnTick = dt =>
                              {
                                  t += dt;

                                  // The start point keeps orbiting while the blend runs, so the
                                  // blend begins from a moving point that continues OurSystem's
                                  // orbit until v hands over to targetPos.
                                  originalCamPos = RotateY(originalCamPos, originalLookAt, CamRotationSpeed*dt, 1);

                                  var v2 = Interpolation.MapSmoothBothOut(0.75f, 1, 0, 1, t/250);
                                  var v = Interpolation.SmoothBoth(t/250);

                                  // v2 drives the Earth quad's Vector0.x and 1 - v2 the system
                                  // brightness, so the two always sum to 1.
                                  earthQuad.Vector0 = new Vector4(v2, 0, 0, 0);
                                  ourSystem.Brightness = 1 - v2;

                                  cameraPos = Vector3.Lerp(originalCamPos, targetPos, v);
                                  cameraLookAt = Vector3.Lerp(originalLookAt, targetLookAt, v);
                                  camera.Position = cameraPos;
                                  camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

                                  // From t = 250 the change to Arrival is requested with a delay
                                  // of ZoomOutTicks.
                                  if (t >= 250)
                                  {
                                      machine.DelayedChange("Arrival", ZoomOutTicks);
                                  }
                              };
        }

        /// <summary>
        /// Builds a ship's world matrix from a fixed reorientation (-90° about Z, then +90° about
        /// Y), a uniform scale, a 180° flip about X and finally CreateWorld from position, forward
        /// and up; the factors apply left to right, as in the rotation-then-translation products
        /// used for the ships in PlanetExplode3.
        /// </summary>
        private Matrix ArrivalTransform(float scale, Vector3 position, Vector3 forward, Vector3 up)
        {
            return ((Matrix.CreateRotationZ(-MathHelper.PiOver2))*
                    (Matrix.CreateRotationY(MathHelper.PiOver2)))*
                   Matrix.CreateScale(scale)*Matrix.CreateRotationX(MathHelper.Pi)*
                   Matrix.CreateWorld(position, forward, up);
        }

        /// <summary>
        /// Shows the player ships just in front of the camera and moves them toward Earth at
        /// arrivalSpeed for 300 units, with the camera left where ZoomToEarth put it.
        /// </summary>
        [State]
        private void Arrival(StateInfo info)
        {
            float t = 0;
            info.OnBegin = () =>
                               {
                                   // Start positions are small offsets built from the camera's Up,
                                   // Right and Dir axes; the second ship is offset from the first
                                   // by +0.01 Up, -0.015 Dir and -0.01 Right.
                                   arrivalPosition = cameraPos + camera.Up*0.015f - camera.Right*0.02f;
                                   arrivalPosition2 = arrivalPosition + camera.Up*0.01f - camera.Dir*0.015f - camera.Right*0.01f;
                                   // Both ships share this heading, computed once from the first
                                   // ship's start toward Earth's centre.
                                   arrivalDirection = (Vector3.Normalize(ourSystem.TargetPlanetPosition - arrivalPosition));
                                   player1Ship.Visible = true;
                                   if (multiplayer)
                                   {
                                       player2Ship.Visible = true;
                                   }
                               };
            info.OnTick = dt =>
                              {
                                  t += dt;

                                  // A frame is rebuilt each tick from the heading: up is the cross
                                  // product of world -Y and the heading, side completes the set,
                                  // forward is the heading turned -90° about side, and side is
                                  // then rolled -30° about the heading before it is passed as the
                                  // up vector.
                                  Vector3 up = Vector3.Cross(new Vector3(0, -1, 0), arrivalDirection);
                                  Vector3 side = Vector3.Cross(arrivalDirection, up);
                                  Vector3 forward = Vector3.Transform(arrivalDirection,
                                                                      Matrix.CreateFromAxisAngle(side, -MathHelper.Pi/2));
                                  side = Vector3.Transform(side,
                                                           Matrix.CreateFromAxisAngle(arrivalDirection,
                                                                                      MathHelper.ToRadians(-30f)));

                                  // Both ships move by the same step, so their spacing stays
                                  // fixed.
                                  arrivalPosition += arrivalDirection*arrivalSpeed*dt;
                                  arrivalPosition2 += arrivalDirection*arrivalSpeed*dt;

                                  player1Ship.Transform = ArrivalTransform(0.01f, arrivalPosition, forward, side);
                                  player2Ship.Transform = ArrivalTransform(0.01f, arrivalPosition2, forward, side);


                                  if (t >= ZoomOutTicks*5)
                                  {
                                      machine.State = "PanAway";
                                  }
                              };
        }

        /// <summary>
        /// Keeps the ships moving toward Earth while the view turns over 480 units toward a point
        /// 0.49 lower on Y than ZoomToEarth's look-at target; it has no exit of its own and runs
        /// until the narration's final entry or a skip changes the state.
        /// </summary>
        [State]
        private void PanAway(StateInfo info)
        {
            Vector3 targetLookAt = new Vector3();
            Vector3 initialLookAt = new Vector3();
            float t = 0;
            info.OnBegin = () =>
                               {
                                   initialLookAt = cameraLookAt;
                                   targetLookAt = ourSystem.TargetPlanetPosition + new Vector3(0.12f, -0.5f, -0.01f);
                               };
            info.OnTick = dt =>
                              {
                                  t += dt;

                                  Vector3 up = Vector3.Cross(new Vector3(0, -1, 0), arrivalDirection);
                                  Vector3 side = Vector3.Cross(arrivalDirection, up);
                                  Vector3 forward = Vector3.Transform(arrivalDirection,
                                                                      Matrix.CreateFromAxisAngle(side, -MathHelper.Pi/2));

                                  cameraLookAt = Vector3.Lerp(initialLookAt, targetLookAt,
                                                              Interpolation.SmoothBoth(t/(ZoomOutTicks*8)));
                                  // Only the view direction changes; the camera position stays
                                  // where ZoomToEarth left it.
                                  camera.Dir = Vector3.Normalize(cameraLookAt - camera.Position);

                                  arrivalPosition += arrivalDirection*arrivalSpeed*dt;
                                  arrivalPosition2 += arrivalDirection*arrivalSpeed*dt;
                                  player1Ship.Transform = ArrivalTransform(0.01f, arrivalPosition, forward, side);
                                  player2Ship.Transform = ArrivalTransform(0.01f, arrivalPosition2, forward, side);
                              };
        }

        /// <summary>
        /// Normal end, reached from TestSub: hides our system, requests a change to Nothing 180
        /// units later and removes the layers; Complete is set only when this state is left.
        /// </summary>
        [State]
        private void Blackscreen(StateInfo info)
        {
            info.OnBegin = () =>
                               {
                                   ourSystem.Visible = false;
                                   ourSystem.SkyBrightness = 0;

                                   machine.DelayedChange("Nothing", ZoomOutTicks*3);
                                   // The two pops remove skip and then sub, relying on the push
                                   // order in Start; if another layer is on top, neither is
                                   // popped.
                                   if (LayerManager.Top() == skip)
                                   {
                                       LayerManager.Pop();
                                       LayerManager.Pop();
                                   }
                               };
            info.OnEnd = () => { Complete = true; };
        }

        /// <summary>
        /// End reached through the skip callback: the same cleanup as Blackscreen, but Complete is
        /// set at once on entry instead of when the state is left.
        /// </summary>
        [State]
        private void Skipped(StateInfo info)
        {
            info.OnBegin = () =>
                               {
                                   ourSystem.Visible = false;
                                   ourSystem.SkyBrightness = 0;

                                   machine.DelayedChange("Nothing", ZoomOutTicks*3);
                                   if (LayerManager.Top() == skip)
                                   {
                                       LayerManager.Pop();
                                       LayerManager.Pop();
                                   }
                                   Complete = true;
                               };
        }
        #endregion
    }
}
