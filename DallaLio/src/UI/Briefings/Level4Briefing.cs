/*
 * Plays a scripted level briefing. The constructor loads a terrain background, a solar system, a
 * planet quad, a zoom frame and one wireframe ship per player, and queues a sound and timed
 * subtitles. A state machine keyed by the names of the [State] methods then runs a loop: orbit the
 * system, zoom into the target planet, fade the planet in and pan across it, zoom to the terrain,
 * fly the ship formation over the terrain, fade out, and fade the system back in. Each state keeps
 * its own tick counter, resets it in OnBegin, and switches by assigning Machine.State once the
 * counter passes a threshold. Every state writes to the one shared camera, which TickInternal
 * hands to the renderer each frame.
 */
using System;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;

namespace DallaLio.UI.Briefings
{
	class Level4Briefing : BriefingBase
	{
		ISolarSystem solarSystem;
		IRenderer renderer;

		IBackground terrain;

		IRenderable[] earthShips;

		IRenderable planetQuad;
		IZoomFrameRenderable zoomFrame;

		Camera camera = new Camera();
		/// <summary>
		/// This is the orbit's starting point, and FadeInSolarSystem resets to this same value, so
		/// change both together.
		/// </summary>
		Vector3 cameraPos = new Vector3(0, -7.5f, -20);
		/// <summary>
		/// This is the point the orbit circles and the camera faces; it stays at the origin.
		/// </summary>
		Vector3 cameraLookAt = new Vector3();

		public Level4Briefing(IRenderer renderer, ILoader content, IFont font, int playerCount)
			: base(renderer, content, font)
		{
			this.renderer = renderer;

			// Load textures.
			terrain = content.Load<IBackground>("Briefings/B4-Terrain");

			// Create the solar system.
			solarSystem = renderer.CreateEvilSolarSystem();
			solarSystem.Visible = true;
			solarSystem.SystemVisible = true;
			solarSystem.Brightness = 1;

			// Initialize the camera.
			camera.Up = new Vector3(0, -1, 0);
			camera.ZNear = 0.005f;
			camera.ZFar = 6000;
			camera.HorizontalFov = MathHelper.Pi / 3;

			// Create the Earth ships.
			earthShips = new IRenderable[playerCount];
			// The five vertices and four triangles form a fan around vertex 0, the single vertex
			// at z = -1.
			earthShips[0] = renderer.CreateWireframeShip(
				new Vector3[] {
					new Vector3(0, 0, -1),
					new Vector3( 3, 0,  1),
					new Vector3(-5, 2,  1),
					new Vector3(-3, 0,  1),
					new Vector3(-5, -2, 1) },
				new ushort[] {
					0, 1, 2,
					0, 2, 3,
					0, 3, 4,
					0, 4, 1 });
			// FadeInTerrain later scales this same vector by its fade value, so it ramps from zero
			// back up to this value.
			earthShips[0].Vector2 = new Vector4(0, 1, 0.6f, 0);

			// Create the planet quad(s).
			planetQuad = renderer.CreateQuad("Materials/EvilPlanetQuad");
			// The W component is the planet radius divided by 0.88, which is about 1.14 times the
			// radius.
			planetQuad.Vector1 = new Vector4(solarSystem.TargetPlanetPosition, solarSystem.TargetPlanetRadius / 0.88f);
			planetQuad.Vector0 = new Vector4(1, 0, 0, 0);

			// Create the zoom frame.
			zoomFrame = renderer.CreateZoomFrameRenderable();

			// Clone the Earth ships.
			for (int i = 1; i < earthShips.Length; i++)
				earthShips[i] = earthShips[0].Copy();

			// Initialize the state machine.
			Machine = new StateMachine(this, "SolarSystem");

			AddSound("F-4");

			AddSub(0, "Alright, our sensors indicate that you've arrived at one ugly mother of a planet.");
			AddSub(219, "And yes, to answer the question that I know you're thinking right now,");
			AddSub(389, "we CAN communicate with you through the wormhole gate.");
			AddSub(554, "Don't ask me how this transmitter works, I don't even know what it's called.");
			AddSub(742, "Now, we're going to optimistically assume that this is the enemy homeworld,");
			AddSub(917, "which means that somewhere down there is the base of their entire operation.");
			AddSub(1135, "Your job is simple:");
			AddSub(1218, "fly down there, find it, then break it.");
			AddSub(1421, "Command out.");
		}

		/// <summary>
		/// Moves the point into origin-relative space, scales its distance, rotates it about the Y
		/// axis, then moves it back. With scale 1, (0,-7.5,-20) around the origin keeps y = -7.5
		/// and a horizontal radius of 20.
		/// </summary>
		Vector3 RotateY(Vector3 position, Vector3 origin, float angle, float distanceScale)
		{
			Vector3 relative = (position - origin) * distanceScale;
			relative = Vector3.Transform(relative, Matrix.CreateRotationY(angle));
			return relative + origin;
		}

		protected override void TickInternal(float dt)
		{
			base.TickInternal(dt);

			// The camera is assigned before solarSystem.Tick so that the solar system is updated
			// with this frame's camera.
			renderer.Camera = camera;
			solarSystem.Tick(camera, dt);
		}

		protected override void DrawInternal()
		{
			// The scene is drawn first so that the base class's drawing lands on top of it.
			renderer.DrawScene();
			base.DrawInternal();
		}

		public override void CompleteInternal()
		{
			solarSystem.Visible = false;

			foreach (var ship in earthShips)
				ship.Visible = false;

			planetQuad.Visible = false;
			terrain.Visible = false;
			zoomFrame.Visible = false;
		}

		[State]
		void SolarSystem(StateInfo info)
		{
			// Each state method gets its own tick variable, which its lambdas capture, so the
			// states' counters never interfere.
			float tick = 0;
			info.OnBegin = () => { tick = 0; };
			info.OnTick = (dt) =>
			{
				tick += dt;

				// The orbit angle per update is 0.002 * dt, so the orbit speed scales with dt.
				cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1.0f);
				camera.Position = cameraPos;
				camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

				if (tick >= 180) Machine.State = "ZoomToPlanet";
			};
		}

		[State]
		void ZoomToPlanet(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				tick = 0;

				zoomFrame.Visible = true;
				zoomFrame.ScreenSize = 0.025f;
				zoomFrame.Thickness = 0.01f;
				zoomFrame.Color = new Vector4(1, 1, 1, 1);
				zoomFrame.Center = solarSystem.TargetPlanetPosition;
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				// During ticks 0–20 the frame blinks: it is black when tick mod 6 < 2 (0–2, 6–8,
				// 12–14, 18–20) and white otherwise.
				if (tick >= 0 && tick < 20 && ((tick - 0) % 6 < 2))
				{
					// Black Manhattan
					zoomFrame.Color = new Vector4(0);
				}
				else
				{
					// White Manhattan
					zoomFrame.Color = new Vector4(1);
				}

				// The colorLerp input runs from 0 at tick 20 to 1 at tick 40, and the frameLerp
				// input from 0 at tick 40 to 1 at tick 55, so the system dims before the frame
				// grows.
				float colorLerp = Interpolation.SmoothStart((tick - 20) / 20f);
				float frameLerp = Interpolation.SmoothStart((tick - 40) / 15f);

				solarSystem.Brightness = 1 - colorLerp;
				solarSystem.SkyBrightness = 1 - colorLerp;

				zoomFrame.CenterLerp = frameLerp;

				// The frame grows from 0.025 to 1 of the screen as frameLerp goes from 0 to 1.
				zoomFrame.ScreenSize = MathHelper.Lerp(0.025f, 1, frameLerp);

				cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1.0f);
				camera.Position = cameraPos;
				camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

				if (tick >= 55) Machine.State = "FadeInPlanet";
			};
			info.OnEnd = () =>
			{
				// CenterLerp is reset here so that the next zoom starts from a zero center blend.
				zoomFrame.CenterLerp = 0;
				zoomFrame.Visible = false;
			};
		}

		[State]
		void FadeInPlanet(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				Vector3 look = solarSystem.TargetPlanetPosition + new Vector3(0.62f, 0, 0);
				// The camera sits at 94% of the planet's position vector, on the line from the
				// system origin to the planet, and looks 0.62 along +X from the planet's center.
				camera.Position = solarSystem.TargetPlanetPosition * 0.94f + new Vector3(0, 0, 0);
				camera.Dir = Vector3.Normalize(look - camera.Position);
				tick = 0;
				solarSystem.SystemVisible = false;
				planetQuad.Visible = true;
				// Vector0.x ramps from 0 to 1 over 20 ticks in OnTick.
				planetQuad.Vector0 = new Vector4(0, 0, 0, 0);
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				float lerp = Interpolation.SmoothEnd(tick / 20.0f);

				planetQuad.Vector0 = new Vector4(lerp, 0, 0, 0);
				solarSystem.SkyBrightness = lerp;

				if (tick >= 20)
					Machine.State = "Planet";
			};
		}

		[State]
		void Planet(StateInfo info)
		{
			float tick = 0;

			info.OnBegin = () =>
			{
				tick = 0;
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				// The pan takes 180 ticks, and the view then holds until tick 240.
				float lerp = Interpolation.SmoothBoth(tick / 180.0f);

				// The look offset slides from 0.62 to 0.10 on X; it starts where FadeInPlanet left
				// it, so the view does not jump.
				Vector3 look = solarSystem.TargetPlanetPosition + Vector3.Lerp(
					new Vector3(0.62f, 0, 0), new Vector3(0.10f, 0, 0),
					lerp);
				camera.Dir = Vector3.Normalize(look - camera.Position);

				if (tick >= 240) // 180 + 60
					Machine.State = "ZoomToTerrain";
			};
		}

		[State]
		void ZoomToTerrain(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				tick = 0;

				zoomFrame.Visible = true;
				zoomFrame.ScreenSize = 0.025f;
				zoomFrame.Thickness = 0.01f;
				zoomFrame.Color = new Vector4(1, 1, 1, 1);
				// This time the frame is centered 0.01 below the planet's center.
				zoomFrame.Center = solarSystem.TargetPlanetPosition + new Vector3(0, -0.01f, 0);
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				if (tick >= 0 && tick < 20 && ((tick - 0) % 6 < 2))
				{
					// Black Manhattan
					zoomFrame.Color = new Vector4(0);
				}
				else
				{
					// White Manhattan
					zoomFrame.Color = new Vector4(1);
				}

				// The sky fades over ticks 20–25; the planetLerp input is 0 at tick 15 and 1 at
				// tick 30, so the planet starts fading 5 ticks before the sky does.
				float colorLerp = Interpolation.SmoothStart((tick - 20) / 5f);
				float planetLerp = Interpolation.SmoothStart((tick - 20 + 5) / 15f);
				float frameLerp = Interpolation.SmoothStart((tick - 40) / 15f);

				solarSystem.SkyBrightness = 1 - colorLerp;
				planetQuad.Vector0 = new Vector4(1 - planetLerp, 0, 0, 0);

				zoomFrame.CenterLerp = frameLerp;

				zoomFrame.ScreenSize = MathHelper.Lerp(0.025f, 1, frameLerp);

				if (tick >= 55) Machine.State = "FadeInTerrain";
			};
			info.OnEnd = () =>
			{
				planetQuad.Visible = false;
				zoomFrame.Visible = false;
				zoomFrame.CenterLerp = 0;
				// The solar system is hidden here because from now on only the terrain and the
				// ships are drawn.
				solarSystem.Visible = false;
			};
		}

		[State]
		void FadeInTerrain(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				tick = 0;

				foreach (var ship in earthShips)
				{
					ship.Visible = true;
					// Vector2 is zeroed so the ships start hidden and ramp up with the terrain
					// fade.
					ship.Vector2 = new Vector4(0, 0, 0, 0);
				}

				terrain.Visible = true;
				terrain.SetVector0(new Vector4(0));
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				// Fade in the terrain.
				float fade = Interpolation.SmoothStart(tick / 20.0f);
				terrain.SetVector0(new Vector4(fade));

				// Move camera.
				var cameraDir = Vector3.Normalize(new Vector3(1, 1.5f, -1));
				float distance = 22.5f;
				// This focus point equals the start of the Terrain state's path, so the switch
				// does not jump.
				Vector3 position = new Vector3(-49, 3.5f, 15);
				// The camera sits 22.5 units back along cameraDir from the focus point and looks along
				// cameraDir.
				camera.Position = position - cameraDir * distance;
				camera.Dir = cameraDir;

				// Move queued ships into formation.
				Vector3 shipDir = new Vector3(1, 0, 0);
				// Ship 0 sits 3 below and 1 behind the focus, and each next ship is offset by
				// (-0.75, 0, 0.625); ship 2, for example, is at the focus plus (-1.5, -3, 0.25).
				Vector3 shipPos = position + new Vector3(0, -3, -1);
				for (int i = 0; i < earthShips.Length; i++)
				{
					earthShips[i].Vector0 = new Vector4(shipPos, 0);
					earthShips[i].Vector1 = new Vector4(shipDir, 0.25f);
					shipPos += new Vector3(-0.75f, 0, 0.625f);

					earthShips[i].Vector2 = new Vector4(0, 1, 0.6f, 0) * fade;
				}

				// Transition to terrain state.
				if (tick >= 20)
					Machine.State = "Terrain";
			};
		}

		[State]
		void Terrain(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				solarSystem.Visible = false;
				// Vector0 is set to full so the terrain shows at full strength when this state
				// starts.
				terrain.SetVector0(new Vector4(1));
				terrain.Visible = true;

				tick = 0;
				foreach (var ship in earthShips)
					ship.Visible = true;
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				// Move camera.
				var cameraDir = Vector3.Normalize(new Vector3(1, 1.5f, -1));
				float distance = 22.5f;
				// Over 300 ticks the focus eases from x = -49 to x = 40, and the ship formation
				// follows it.
				float fade = Interpolation.SmoothBoth(tick / 300.0f);
				Vector3 position = Vector3.Lerp(
					new Vector3(-49, 3.5f, 15),
					new Vector3(40, 3.5f, 15f),
					fade);
				camera.Position = position - cameraDir * distance;
				camera.Dir = cameraDir;

				// Move queued ships into formation.
				Vector3 shipDir = new Vector3(1, 0, 0);
				Vector3 shipPos = position + new Vector3(0, -3, -1);
				for (int i = 0; i < earthShips.Length; i++)
				{
					earthShips[i].Vector0 = new Vector4(shipPos, 0);
					earthShips[i].Vector1 = new Vector4(shipDir, 0.25f);
					shipPos += new Vector3(-0.75f, 0, 0.625f);
				}

				// Transition to the next state.
				if (tick >= 300)
					Machine.State = "FadeOutTerrain";
			};
		}

		[State]
		void FadeOutTerrain(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				tick = 0;
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				// This is the reverse of the FadeInTerrain ramp: it goes from 1 to 0 over 20
				// ticks.
				float fade = 1.0f - Interpolation.SmoothStart(tick / 20.0f);
				terrain.SetVector0(new Vector4(fade));

				if (tick >= 20)
					Machine.State = "FadeInSolarSystem";
			};
			info.OnEnd = () =>
			{
				// The terrain and ships are hidden only after the fade, so they stay drawn while
				// fading out.
				terrain.Visible = false;

				foreach (var ship in earthShips)
					ship.Visible = false;
			};
		}

		[State]
		void FadeInSolarSystem(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () =>
			{
				tick = 0;
				solarSystem.SystemVisible = true;
				// The orbit restarts from the constructor's camera position, so every loop begins
				// from the same view.
				cameraPos = new Vector3(0, -7.5f, -20);
				solarSystem.Visible = true;
			};
			info.OnTick = (dt) =>
			{
				tick += dt;
				float skyFade = Interpolation.SmoothEnd(tick / 20.0f);
				solarSystem.SkyBrightness = skyFade;
				// Brightness and sky brightness both rise from 0 to 1 over 20 ticks, undoing the
				// dimming done in ZoomToPlanet.
				solarSystem.Brightness = skyFade;
				cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1.0f);
				camera.Position = cameraPos;
				camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

				if (tick >= 20)
					Machine.State = "SolarSystem";
			};
		}
	}
}
