/*
 * Renderer contract the game draws through. It holds camera, background texture and texture range,
 * flare and letterbox settings, and owns the particle, lightning, beam, shockwave and GPU particle
 * subsystems. It reports adapters, multisample levels and display modes for device setup. It also
 * acts as a factory for quads, wireframe ships, shield meters, beams, solar systems and zoom
 * frames. Render, Clear and DrawScene draw each frame, and ResetSystems and UnloadAll clear its
 * state.
 */
using System.Collections.Generic;
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
	public interface IRenderer
	{
		Camera Camera { get; set; }
		Vector2 MinBackgroundTex { get; set; }
		Vector2 MaxBackgroundTex { get; set; }

		IParticleSystem ParticleSystem { get; }
		ILightningSystem LightningSystem { get; } 
		IBeamSystem BeamSystem { get; } 
		IShockwaveSystem ShockwaveSystem { get; }
		IGpuParticleSystem GpuParticles { get; }
		IGpuParticleSystem BackgroundParticleSystem { get; }

        Viewport LetterboxViewport { get; }
		int ScreenPercent { get; set; }

        ITexture BackgroundTexture { get; set; }

		bool HavePauseTexture { get; set; }

		void ResetSystems();
		void UnloadAll();
		void SetBackgroundParticleSize(BackgroundParticleSize size);
        void ResetRenderTarget();

		Vector2 FlareCenter { get; set; }
		Vector3 FlareColor { get; set; }
		Vector3 OuterColor { get; set; }
		Vector2 FlareSize { get; set; }

		/// <summary> Expose the concatenated view & projection </summary>
		Matrix ViewProj { get; }
		int QueueSize { get; }

		void DrawPauseTexture(float blurAmount, float brightness);

		void Render();
		void Clear(Color color);
		void DrawScene();

		string[] GetAdapters();
		/// <summary>
		/// Fills the caller's list with the multisample levels that the given adapter allows.
		/// </summary>
		void GetAllowedMultisample(int adapter, List<int> allowedMultisample);
		/// <summary> Get the list of valid screen resolutions for the selected device</summary>
		void GetDisplayModes(bool wantsFullscreen, int adapter, List<DisplayMode> outModes, out int curW, out int curH, out int curDisplayModeIndex);

		ILayerQuad CreateLayerQuad(string effect);
		IMenuItemDisplay CreateMenuItemDisplay();
		IRenderable CreateQuad(string material);
		/// <summary>
		/// Builds a wireframe from vertex positions and 16-bit indices into that vertex array.
		/// </summary>
		IRenderable CreateWireframeShip(Vector3[] verts, ushort[] indices);
        IShieldMeterRenderable CreateShieldMeter();
		IBeamRenderable CreateBeamAttack(int numDivisions);
		ISolarSystem CreateEvilSolarSystem();
		ISolarSystem CreateSolarSystem();
		IZoomFrameRenderable CreateZoomFrameRenderable();
	}
}
