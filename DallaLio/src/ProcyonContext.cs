using System;
using DallaLio.Link;

namespace DallaLio
{
	/// <summary>
	/// The services the game code reaches from anywhere. The host derives from this class, fills
	/// the statics in its constructor and applies graphics settings through the abstract members;
	/// only one host instance exists.
	/// </summary>
	public abstract class ProcyonContext
	{
		private static ProcyonContext instance;

		public static IRenderer Renderer;
		public static ILoader Loader;
		public static ISoundEffects SoundEffects;
		public static IMusic Music;
		public static IControlManager ControlManager;
		public static IRumble Rumble;
		public static GraphicsSettings GraphicsSettings;

		/// <summary>
		/// Created with the host, before any asset or level work can be queued; the host disposes
		/// it.
		/// </summary>
		public static DallaLio.Game.ThreadPool ThreadPool;

		public static bool Portrait;
		public static bool AreAnyIntelGpu;
		public static bool DoAllSupportHdr;
		public static bool ShouldHaveExplosionSparks;
		public static bool HasFocus;
		public static bool ShouldExit;

		/// <summary>
		/// Seed of the running game; level generation seeds its generator with it, so a level
		/// plays out the same for the same seed.
		/// </summary>
		public static int RandomNumberSeed;

		/// <summary>
		/// Raised after UpdateGraphicsSettings has applied the settings.
		/// </summary>
		public static event Action OnGraphicsSettingsChanged;

		/// <summary>
		/// Raised by the host when it has reset the device on its own, outside
		/// UpdateGraphicsSettings.
		/// </summary>
		public static event Action OnGraphicsDeviceChanged;

		protected ProcyonContext()
		{
			instance = this;
			ThreadPool = new DallaLio.Game.ThreadPool();
		}

		/// <summary>
		/// Applies GraphicsSettings to the device, then tells the listeners.
		/// </summary>
		public static void UpdateGraphicsSettings()
		{
			instance.UpdateGraphicsSettingsInternal();

			if (OnGraphicsSettingsChanged != null)
			{
				OnGraphicsSettingsChanged();
			}
		}

		protected static void RaiseGraphicsDeviceChanged()
		{
			if (OnGraphicsDeviceChanged != null)
			{
				OnGraphicsDeviceChanged();
			}
		}

		/// <summary>
		/// The caller disposes the handler when it stops reading text.
		/// </summary>
		public static ITextInputHandler CreateTextInputHandler()
		{
			return instance.CreateTextInputHandlerInternal();
		}

		protected abstract void UpdateGraphicsSettingsInternal();
		protected abstract ITextInputHandler CreateTextInputHandlerInternal();
	}
}
