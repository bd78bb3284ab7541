/*
 * Owns the game's input devices: one keyboard-and-mouse controller plus gamepads 0 to 3, in that
 * order. It polls all of them each frame and can wrap them in an AggregateController. It also
 * tracks the left mouse button between polls, so MousePressed reports only the frame on which the
 * button goes down.
 */
using System;
using System.Collections.Generic;
using DallaLio.Link;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using RenmeFen.Input;

namespace Procyon.Input {
	class ControlManager : IControlManager, IDisposable {
		private KeyboardMouseController keyboardController;
		private KeyMouse keyMouse;

		private bool curPressed = false;
		private bool prevPressed = false;

		public bool ShouldPause { get; set; }
		List<Controller> controllers = new List<Controller> ();

		public ControlManager (KeyMouse keyMouse) {
			this.keyMouse = keyMouse;
			keyboardController = new KeyboardMouseController (this.keyMouse);
			controllers.Add (keyboardController);
			controllers.Add (new GamepadController (0));
			controllers.Add (new GamepadController (1));
			controllers.Add (new GamepadController (2));
			controllers.Add (new GamepadController (3));
		}

		public IController KeyboardController {
			get { return keyboardController; }
		}

		public IController GetAggregateController () {
			// A new wrapper is built on every call, so its remembered last MenuSelect controller
			// is not shared between calls.
			return new AggregateController (controllers);
		}

		public IController FindController() {
			foreach (Controller c in controllers) {
				// Checked in list order, so the keyboard wins over gamepads when several press
				// select at once. Returns null if none do.
				if (c.MenuSelect) {
					return c;
				}
			}
			return null;
		}

		public void Lock () {
			foreach (var controller in controllers) {
				controller.Lock ();
			}
		}
		public void Poll (float dt) {
			// Shifting the current state into the previous state before sampling gives one frame
			// of history. Poll must run once per frame for MousePressed to be correct.
			prevPressed = curPressed;
			curPressed = this.keyMouse.PressedKeyButtons[(int)KeyMouseButton.LeftMouse];
			foreach (var controller in controllers) {
				controller.Poll (dt);
			}
		}

		public void HideMouseUntilMove() {
			keyboardController.HideMouseUntilMove();
		}

		public bool MousePressed {
			get { return curPressed && !prevPressed; }
		}

		public Vector2 CursorPosition { get { return new Vector2 (keyMouse.MouseX, keyMouse.MouseY); } }

		public void Dispose () {
		}
	}
}
