/*
 * Merges several controllers into one. Most button queries are true if any child reports true,
 * Disconnected is true only when every child is disconnected, and Movement takes each axis from
 * whichever child pushes it furthest. The child array is copied from the list once, in the
 * constructor. Lock, Poll and ShouldRumble are forwarded to every child. Reading MenuSelect also
 * remembers which child pressed it, so menus can later ask which device made the choice.
 */
using System;
using System.Collections.Generic;
using ProcyonPlatform.Math;
using DallaLio.Link;

namespace Procyon.Input {
	class AggregateController : Controller {
		Controller[] controllers;
		Controller prevMenuSelect;

		public override IController GetLastMenuSelectController() {
			// Falls back to the first child until some MenuSelect read returns true, so it needs
			// at least one controller.
			return this.prevMenuSelect != null ? this.prevMenuSelect : this.controllers[0];
		}

		public override bool ShouldRumble {
			get { return base.ShouldRumble; }
			// The base flag is stored as well, so the getter reports the last value set.
			set { base.ShouldRumble = value; foreach (var c in controllers) { c.ShouldRumble = value; } }
		}

		public override bool UseCursor { get { foreach (var c in controllers) { if (c.UseCursor) return true; } return false; } }
		public override bool AllowCursor { get { foreach (var c in controllers) { if (c.AllowCursor) return true; } return false; } }

		public AggregateController (List<Controller> controllers) {
			// ToArray copies the list, so controllers added to the list later are not seen by this
			// instance.
			this.controllers = controllers.ToArray ();
			}

		/// <summary>
		/// A disconnected gamepad does not count, so an unplugged pad does not switch the game into
		/// gamepad mode.
		/// </summary>
		public override bool IsGamepad { get { foreach (var c in controllers) { if (c.IsGamepad && !c.Disconnected) return true; } return false; } }
		public override bool ShouldDebug { get { foreach (var c in controllers) { if (c.ShouldDebug) return true; } return false; } }
		public override bool Disconnected {
			get {
				// Starting from Length > 0 makes an empty aggregate report connected rather than
				// disconnected.
				bool allDisconnected = controllers.Length > 0;
				foreach (var c in controllers) {
					allDisconnected &= c.Disconnected;
				}

				return allDisconnected;
			}
		}
		public override bool ShouldPause {
			get { foreach (var c in controllers) { if (c.ShouldPause) return true; } return false; }
		}
		public override Vector2 Movement {
			get {
				float x = 0;
				float y = 0;
				foreach (var c in controllers) {
					// The strict comparison keeps the earlier child on ties. Example: (0.3, -0.8)
					// and (-0.5, 0.2) combine to (-0.5, -0.8), keeping sign and magnitude.
					if (Math.Abs (x) < Math.Abs (c.Movement.X)) {
						x = c.Movement.X;
					}
					if (Math.Abs (y) < Math.Abs (c.Movement.Y)) {
						y = c.Movement.Y;
					}
				}

				return new Vector2 (x, y);
			}
		}
		public override bool FiringBeam { get { foreach (var c in controllers) { if (c.FiringBeam) return true; } return false; } }
		public override bool Powerup { get { foreach (var c in controllers) { if (c.Powerup) return true; } return false; } }
		public override bool FiringBullets { get { foreach (var c in controllers) { if (c.FiringBullets) return true; } return false; } }
		public override bool FiringLightning { get { foreach (var c in controllers) { if (c.FiringLightning) return true; } return false; } }
		/// <summary>
		/// Pause from a disconnected gamepad is ignored. Non-gamepad children are always checked.
		/// </summary>
		public override bool Pause { get { foreach (var c in controllers) { if (!c.IsGamepad || !c.Disconnected) { if (c.Pause) return true; } } return false; } }
		public override bool Slow { get { foreach (var c in controllers) { if (c.Slow) return true; } return false; } }

		bool MenuDirectional (bool inp) {
			return inp;
		}
		public override bool MenuLeft { get { foreach (var c in controllers) { if (c.MenuLeft) return MenuDirectional(true); } return false; } }
		public override bool MenuRight { get { foreach (var c in controllers) { if (c.MenuRight) return MenuDirectional(true); } return false; } }
		public override bool MenuUp { get { foreach (var c in controllers) { if (c.MenuUp) return MenuDirectional(true); } return false; } }
		public override bool MenuDown { get { foreach (var c in controllers) { if (c.MenuDown) return MenuDirectional(true); } return false; } }

		/// <summary>
		/// The getter has a side effect: the first child, in array order, that reports select
		/// becomes the one returned by GetLastMenuSelectController.
		/// </summary>
		public override bool MenuSelect { get { foreach (var c in controllers) { if (c.MenuSelect) { prevMenuSelect = c; return true; } } return false; } }
		public override bool MenuSelectNoSpace { get { foreach (var c in controllers) { if (c.MenuSelectNoSpace) return true; } return false; } }
		public override bool MenuBack { get { foreach (var c in controllers) { if (c.MenuBack) return true; } return false; } }
		public override bool MenuBackNoBackspace { get { foreach (var c in controllers) { if (c.MenuBackNoBackspace) return true; } return false; } }
		public override bool MenuX { get { foreach (var c in controllers) { if (c.MenuX) return true; } return false; } }
		public override bool MenuHome { get { foreach (var c in controllers) { if (c.MenuHome) return true; } return false; } }
		public override bool MenuEnd { get { foreach (var c in controllers) { if (c.MenuEnd) return true; } return false; } }
		public override bool MenuPageDown { get { foreach (var c in controllers) { if (c.MenuPageDown) return true; } return false; } }
		public override bool MenuPageUp { get { foreach (var c in controllers) { if (c.MenuPageUp) return true; } return false; } }

		public override void Lock () {
			foreach (var c in controllers) { c.Lock (); }
		}
		public override void Poll (float dt) {
			foreach (var c in controllers) { c.Poll (dt); }
		}
	}
}
