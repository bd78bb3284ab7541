using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;

namespace DallaLio.UI.Briefings
{
	/// <summary>
	/// Briefing for the final stage, a looping state machine over the enemy's solar system:
	/// SolarSystem, ZoomToPlanet, FadeInPlanet, Planet, FadeOutPlanet, FadeInSolarSystem, then back
	/// to SolarSystem. No ships are shown, so playerCount only keeps the call shape of the other
	/// briefings.
	/// </summary>
	class Level5Briefing : BriefingBase
	{
		ISolarSystem solarSystem;
		IRenderer renderer;

		IRenderable planetQuad;
		IZoomFrameRenderable zoomFrame;

		Camera camera = new Camera();
		Vector3 cameraPos = new Vector3(0, -7.5f, -20);
		Vector3 cameraLookAt = new Vector3();

		public Level5Briefing(IRenderer renderer, ILoader content, IFont font, int playerCount)
			: base(renderer, content, font)
		{
			this.renderer = renderer;

			solarSystem = renderer.CreateEvilSolarSystem();
			solarSystem.Visible = true;
			solarSystem.SystemVisible = true;
			solarSystem.Brightness = 1;

			camera.Up = new Vector3(0, -1, 0);
			camera.ZNear = 0.005f;
			camera.ZFar = 6000;
			camera.HorizontalFov = MathHelper.Pi / 3;

			planetQuad = renderer.CreateQuad("Materials/EvilPlanetQuad");
			// Same sizing as the other briefings: the quad is the planet radius / 0.88.
			planetQuad.Vector1 = new Vector4(solarSystem.TargetPlanetPosition, solarSystem.TargetPlanetRadius / 0.88f);
			planetQuad.Vector0 = new Vector4(1, 0, 0, 0);

			zoomFrame = renderer.CreateZoomFrameRenderable();

			Machine = new StateMachine(this, "SolarSystem");

			AddSound("F-5");

			AddSub(0, "Well, would you look at that. You actually found their base.");
			AddSub(190, "I'd tell you I never doubted you, but we record these briefings.");
			AddSub(370, "Everything you've shot down so far was built somewhere in there,");
			AddSub(530, "so expect them to be a little touchy about visitors.");
			AddSub(700, "At the heart of it is whatever's been running this whole invasion.");
			AddSub(890, "Break that, and this war is over.");
			AddSub(1000, "Come home in one piece afterwards, and the drinks are on me.");
			AddSub(1190, "Command out.");
		}

		/// <summary>
		/// Scales the offset from origin by distanceScale, then turns it about the Y axis through
		/// origin.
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

			// The camera is assigned before solarSystem.Tick, which uses it for this frame.
			renderer.Camera = camera;
			solarSystem.Tick(camera, dt);
		}

		protected override void DrawInternal()
		{
			renderer.DrawScene();
			base.DrawInternal();
		}

		/// <summary>
		/// Hides everything this briefing can show, whichever state it ends in.
		/// </summary>
		public override void CompleteInternal()
		{
			solarSystem.Visible = false;
			planetQuad.Visible = false;
			zoomFrame.Visible = false;
		}

		[State]
		void SolarSystem(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () => { tick = 0; };
			info.OnTick = (dt) =>
			{
				tick += dt;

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

				// The frame blinks for the first 20 ticks, off while tick mod 6 is below 2.
				if (tick < 20 && tick % 6 < 2)
				{
					zoomFrame.Color = new Vector4(0);
				}
				else
				{
					zoomFrame.Color = new Vector4(1);
				}

				// The system dims over ticks 20-40 and the frame grows over ticks 40-55.
				float colorLerp = Interpolation.SmoothStart((tick - 20) / 20f);
				float frameLerp = Interpolation.SmoothStart((tick - 40) / 15f);

				solarSystem.Brightness = 1 - colorLerp;
				solarSystem.SkyBrightness = 1 - colorLerp;

				zoomFrame.CenterLerp = frameLerp;
				zoomFrame.ScreenSize = MathHelper.Lerp(0.025f, 1, frameLerp);

				cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1.0f);
				camera.Position = cameraPos;
				camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

				if (tick >= 55) Machine.State = "FadeInPlanet";
			};
			info.OnEnd = () =>
			{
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
				// The camera sits at 94% of the planet's position and looks past it along +x,
				// as in the stage 4 briefing.
				Vector3 look = solarSystem.TargetPlanetPosition + new Vector3(0.62f, 0, 0);
				camera.Position = solarSystem.TargetPlanetPosition * 0.94f;
				camera.Dir = Vector3.Normalize(look - camera.Position);
				tick = 0;
				solarSystem.SystemVisible = false;
				planetQuad.Visible = true;
				planetQuad.Vector0 = new Vector4(0, 0, 0, 0);
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				float lerp = Interpolation.SmoothEnd(tick / 20.0f);
				planetQuad.Vector0 = new Vector4(lerp, 0, 0, 0);
				solarSystem.SkyBrightness = lerp;

				if (tick >= 20) Machine.State = "Planet";
			};
		}

		[State]
		void Planet(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () => { tick = 0; };
			info.OnTick = (dt) =>
			{
				tick += dt;

				// The view swings onto the planet over 240 ticks and holds for 60 more.
				float lerp = Interpolation.SmoothBoth(tick / 240.0f);
				Vector3 look = solarSystem.TargetPlanetPosition + Vector3.Lerp(
					new Vector3(0.62f, 0, 0), new Vector3(0.05f, 0, 0), lerp);
				camera.Dir = Vector3.Normalize(look - camera.Position);

				if (tick >= 300) Machine.State = "FadeOutPlanet";
			};
		}

		[State]
		void FadeOutPlanet(StateInfo info)
		{
			float tick = 0;
			info.OnBegin = () => { tick = 0; };
			info.OnTick = (dt) =>
			{
				tick += dt;

				float fade = 1.0f - Interpolation.SmoothStart(tick / 20.0f);
				planetQuad.Vector0 = new Vector4(fade, 0, 0, 0);
				solarSystem.SkyBrightness = fade;

				if (tick >= 20) Machine.State = "FadeInSolarSystem";
			};
			info.OnEnd = () =>
			{
				planetQuad.Visible = false;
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
				// Back to the starting orbit, so every loop replays the same path.
				cameraPos = new Vector3(0, -7.5f, -20);
			};
			info.OnTick = (dt) =>
			{
				tick += dt;

				float skyFade = Interpolation.SmoothEnd(tick / 20.0f);
				solarSystem.SkyBrightness = skyFade;
				solarSystem.Brightness = skyFade;
				cameraPos = RotateY(cameraPos, cameraLookAt, 0.002f * dt, 1.0f);
				camera.Position = cameraPos;
				camera.Dir = Vector3.Normalize(cameraLookAt - cameraPos);

				if (tick >= 20) Machine.State = "SolarSystem";
			};
		}
	}
}
