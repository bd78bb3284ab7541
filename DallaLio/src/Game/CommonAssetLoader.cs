/*
 * Requests the assets shared across the game from an ILoader in three stages, and the result of
 * every call is discarded. The constructor loads effects, background and interface textures, both
 * player ship models and the level screenshots. LoadIntro loads what the intro scene uses.
 * StartLoading switches the loader to its common set and queues meters, models and collision hulls
 * through Enqueue instead of Load.
 */
using DallaLio.Assets;
using DallaLio.Link;
using DallaLio.Utility;

namespace DallaLio.Game
{
	public class CommonAssetLoader
	{
		private ILoader content;
		private IRenderer renderer;

		/// <summary>
		/// All of these loads are issued in order inside the constructor, before any other method
		/// of this class can run.
		/// </summary>
		public CommonAssetLoader (IRenderer renderer, ILoader content)
		{
			this.renderer = renderer;
			this.content = content;

			// Effects come first: shading techniques under Techniques/, then bloom and blur passes
			// under PostProcess/, then effects named without a folder.
			content.Load<IEffect>("Techniques/BackBoss5Glow");
			content.Load<IEffect>("Techniques/BackBoss5Metal");
			content.Load<IEffect>("Techniques/BackColor");
			content.Load<IEffect>("Techniques/BackColoredMetal");
			content.Load<IEffect>("Techniques/BackColoredMetalFog");
			content.Load<IEffect>("Techniques/BackColorFog");
			content.Load<IEffect>("Techniques/BackLava");
			content.Load<IEffect>("Techniques/BackLavaTerrain");
			content.Load<IEffect>("Techniques/BackGlow");
			content.Load<IEffect>("Techniques/BackGlowNormFog");
			content.Load<IEffect>("Techniques/BackLerpTex");
			content.Load<IEffect>("Techniques/BackZPulse");
			content.Load<IEffect>("Techniques/City");
			content.Load<IEffect>("Techniques/CityLight");
			content.Load<IEffect>("Techniques/PulseGlow");
			content.Load<IEffect>("Techniques/TriPlanarBlend");
			content.Load<IEffect>("Techniques/XYPlanar");
			content.Load<IEffect>("Techniques/XZPlanar");
			content.Load<IEffect>("Techniques/AsteroidBelt");
			content.Load<IEffect>("Techniques/BackLightmapColor");
			content.Load<IEffect>("Techniques/BackLightmapCubeColor");
			content.Load<IEffect>("Techniques/BackLightmapTexColor");
			content.Load<IEffect>("Techniques/BackRiver");
			content.Load<IEffect>("Techniques/Beam");
			content.Load<IEffect>("Techniques/BlueGlow");
			content.Load<IEffect>("Techniques/Cube");
			content.Load<IEffect>("Techniques/CubeMap");
			content.Load<IEffect>("Techniques/GreenGlow");
			content.Load<IEffect>("Techniques/Grid");
			content.Load<IEffect>("Techniques/OrangeGlow");
			content.Load<IEffect>("Techniques/Orbit");
			content.Load<IEffect>("Techniques/Planet");
			content.Load<IEffect>("Techniques/PlayerCockpit");
			content.Load<IEffect>("Techniques/PurpleGlow");
			content.Load<IEffect>("Techniques/Quad3");
			content.Load<IEffect>("Techniques/Shield");
			content.Load<IEffect>("Techniques/ShieldMeter");
			content.Load<IEffect>("Techniques/TriPlanarCookTorrance");
			content.Load<IEffect>("Techniques/TriPlanarReflect");
			content.Load<IEffect>("Techniques/TriPlanarReflectColor");
			content.Load<IEffect>("Techniques/Tutorial");
			content.Load<IEffect>("Techniques/WireframeShip");
			content.Load<IEffect>("Techniques/ZoomFrame");
			content.Load<IEffect>("PostProcess/BloomLow");
			content.Load<IEffect>("PostProcess/BloomMedium");
			content.Load<IEffect>("PostProcess/BloomHigh");
			content.Load<IEffect>("PostProcess/SimpleBlur");
			content.Load<IEffect>("Background");
			content.Load<IEffect>("ColorQuadShader");
			content.Load<IEffect>("EnemyBeams");
			content.Load<IEffect>("FontEffect");
			content.Load<IEffect>("GamerPictureShader");
			content.Load<IEffect>("GpuParticles");
			content.Load<IEffect>("LerpTexture");
			content.Load<IEffect>("Lightning");
			content.Load<IEffect>("MeterEffect");
			content.Load<IEffect>("Particles");
			content.Load<IEffect>("Pause");
			content.Load<IEffect>("Shockwave");
			content.Load<IEffect>("SoftQuadShader");

			content.Load<ITexture>("Textures/MilkyWay");
			content.Load<ITexture>("Textures/EvilSpace");
			content.Load<ITexture>("Textures/StarfieldNew.Diffuse");
			content.Load<ITexture>("Textures/EnemyHull-2D.Normal");
			// Spinner, Player1Thumb and Player2Thumb are requested again further down with the
			// badges.
			content.Load<ITexture>("Spinner");
			content.Load<ITexture>("Player1Thumb");
			content.Load<ITexture>("Player2Thumb");

			// Loads both player ship models, followed by screenshots for levels 1 to 5.
			content.Load<IRenderable>("Models/MainShip");
			content.Load<IRenderable>("Models/MainShip2");
			content.Load<ITexture>("Level1Screenshot");
			content.Load<ITexture>("Level2Screenshot");
			content.Load<ITexture>("Level3Screenshot");
			content.Load<ITexture>("Level4Screenshot");
			content.Load<ITexture>("Level5Screenshot");

			//menus
			content.Load<ITexture>("Textures/MenuBack");
			content.Load<ITexture>("Textures/GpuParticle");

			//badges
			content.Load<ITexture>("AButton");
			// Controller button, trigger, shoulder and thumbstick images, plus an empty gamer
			// picture.
			content.Load<ITexture>("BButton");
			content.Load<ITexture>("YButton");
			content.Load<ITexture>("XButton");
			content.Load<ITexture>("StartButton");
			content.Load<ITexture>("Spinner");
			content.Load<ITexture>("RightTrigger");
			content.Load<ITexture>("RightShoulder");
			content.Load<ITexture>("LeftShoulder");
			content.Load<ITexture>("LeftTrigger");
			content.Load<ITexture>("LeftThumbstick");
			content.Load<ITexture>("EmptyGamerPicture");
			content.Load<ITexture>("Player1Thumb");
			content.Load<ITexture>("Player2Thumb");
		}

		/// <summary>
		/// Loads the textures and models for the intro; MainShip was already requested by the
		/// constructor.
		/// </summary>
		public void LoadIntro()
		{
			content.Load<ITexture>("Textures/Earth");
			content.Load<ITexture>("Textures/EvilPlanet");
			content.Load<ITexture>("Textures/White");

			content.Load<IRenderable>("Models/ArmadaSplit");
			content.Load<IRenderable>("Models/WaveShooter");
			content.Load<IRenderable>("Models/PathShot");
			content.Load<IRenderable>("Models/Raider");
			content.Load<IRenderable>("Models/MainShip");
		}

		/// <summary>
		/// SetToCommon is called before any Enqueue, so every request below goes to the loader's
		/// common set. Unlike the constructor, these calls queue assets rather than loading them.
		/// </summary>
		public void StartLoading()
		{
			content.SetToCommon();
			content.Enqueue<IMeter>("BossMeter");
			content.Enqueue<IMeter>("Meter");

			//Models
			content.Enqueue<IRenderable>("Models/Arrow");
			content.Enqueue<IRenderable>("Models/ArrowLauncher");
			content.Enqueue<IRenderable>("Models/Beamer");
			content.Enqueue<IRenderable>("Models/Beamer-Spinning");
			content.Enqueue<IRenderable>("Models/FastBeamer");
			content.Enqueue<IRenderable>("Models/GeneralTurret");
			content.Enqueue<IRenderable>("Models/HomingShooter");
			content.Enqueue<IRenderable>("Models/Mine");
			content.Enqueue<IRenderable>("Models/PathShot");
			content.Enqueue<IRenderable>("Models/Raider");
			content.Enqueue<IRenderable>("Models/Shield");
			content.Enqueue<IRenderable>("Models/SpinShot-Body");
			content.Enqueue<IRenderable>("Models/SpinShot-FrontRing");
			content.Enqueue<IRenderable>("Models/SpinShot-BackRing");
			content.Enqueue<IRenderable>("Models/TriBeamer");
			content.Enqueue<IRenderable>("Models/WaveShooter");

			//Hulls
			content.Enqueue<CollisionTreeNode>("Collision/Arrow");
			content.Enqueue<LineTreeNode>("Collision/ArrowLauncher");
			content.Enqueue<CollisionTreeNode>("Collision/Beamer");
			content.Enqueue<CollisionTreeNode>("Collision/Beamer-Spinning");
			content.Enqueue<CollisionTreeNode>("Collision/FastBeamer");
			content.Enqueue<CollisionTreeNode>("Collision/HomingShooter");
			content.Enqueue<CollisionTreeNode>("Collision/Mine");
			content.Enqueue<CollisionTreeNode>("Collision/PathShot");
			content.Enqueue<LineTreeNode>("Collision/Raider");
			content.Enqueue<CollisionTreeNode>("Collision/SpinShot-Body");
			content.Enqueue<CollisionTreeNode>("Collision/SpinShot-FrontRing");
			content.Enqueue<CollisionTreeNode>("Collision/SpinShot-BackRing");
			content.Enqueue<LineTreeNode>("Collision/TriBeamer");
			content.Enqueue<LineTreeNode>("Collision/WaveShooter");
		}
	}
}
