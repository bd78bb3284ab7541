/*
 * Abstract base for every input device. It declares the gameplay and menu queries each device must
 * answer, and gives defaults for the optional parts. By default a controller has no in-game cursor
 * (alpha 0), ignores vibration, player data and cursor locking, reports no pressed key from
 * TryGetPressed, and names itself as the controller that last pressed MenuSelect. Rumble is on by
 * default and kept in a private flag that subclasses may override.
 */
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace Procyon.Input {
	abstract class Controller : IController {
		public const float SlowScale = 0.6f;

		public abstract bool IsGamepad { get; }

		public virtual bool ShouldRumble { get { return shouldRumble; } set { shouldRumble = value; } }
		public abstract bool UseCursor { get; }
		public abstract bool AllowCursor { get; }
		public virtual bool HasInGameCursor { get { return false; } }
		public virtual float InGameCursorAlpha { get { return 0; } }

		public abstract bool ShouldDebug { get; }
		public abstract bool ShouldPause { get; }
		public abstract bool Disconnected { get; }
		public abstract Vector2 Movement { get; }
		public abstract bool Pause { get; }
		public abstract bool FiringBullets { get; }
		public abstract bool FiringBeam { get; }
		public abstract bool FiringLightning { get; }
		public abstract bool Powerup { get; }
		public abstract bool Slow { get; }
		public abstract bool MenuLeft { get; }
		public abstract bool MenuRight { get; }
		public abstract bool MenuUp { get; }
		public abstract bool MenuDown { get; }
		public abstract bool MenuSelect { get; }
		public abstract bool MenuSelectNoSpace { get; }
		public abstract bool MenuBack { get; }
		public abstract bool MenuBackNoBackspace { get; }
		public abstract bool MenuX { get; }
		public abstract bool MenuHome { get; }
		public abstract bool MenuEnd { get; }
		public abstract bool MenuPageDown { get; }
		public abstract bool MenuPageUp { get; }

		/// <summary>
		/// Starts true, so rumble is enabled until someone turns it off.
		/// </summary>
		private bool shouldRumble = true;



		public virtual IController GetLastMenuSelectController () {
			// A single device is always its own selecting controller. The aggregate overrides this
			// to report which child pressed select.
			return this;
		}

		public virtual void SetPlayerData (Camera camera, Matrix viewProj, Vector3 position) { }

		public virtual void LockCursor (Matrix viewProj, Vector3 position) { }
		public abstract void Lock ();

		public virtual void SetVibration (float leftMotor, float rightMotor) { }
		public abstract void Poll (float dt);
		/// <summary>
		/// The null default means no pressed key to report.
		/// </summary>
		public virtual int? TryGetPressed () { return null; }

		protected Controller () {
			}
	}
}
