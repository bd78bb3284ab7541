/*
 * Turns raw device input into the game's abstract controller actions, with one implementation for
 * an Xbox-style gamepad, one for keyboard and mouse, and one that reports no input. Each frame
 * Poll reads the device, feeds a set of SinglePressButton trackers for menu actions, and sets a
 * locked flag instead when the control manager asks to pause. The action properties then read that
 * cached state and return false or a zero vector while locked. Firing, slow and shield buttons
 * come from PlayerSettings, fetched lazily. For the mouse, SetPlayerData must run before Movement
 * is read to turn the cursor into a steering vector, and Poll then manages pointer visibility,
 * clipping and recentering.
 */
using System;
using System.Linq;
using RenmeFen.Input;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Layers;
using DallaLio.Game;
using ProcyonPlatform;
using DallaLio.UI;

namespace Procyon.Input
{
    /// <summary>
    /// Reads one gamepad by index; D-pad and stick drive menus and movement, face buttons and
    /// triggers are mapped to actions through PlayerSettings.
    /// </summary>
    class GamepadController : Controller
    {
        /// <summary>
        /// Cache behind Settings; stays null until first read, and if the manager returns null the
        /// lookup is retried on every access.
        /// </summary>
        private PlayerSettings setInternal;
        Gamepad Gamepad;
        /// <summary>
        /// Snapshot taken by the last unpaused Poll; every property reads this rather than the live
        /// pad.
        /// </summary>
        GamepadState state;
        /// <summary>
        /// Set by Poll while the control manager is pausing and by Lock; the next Poll that is not
        /// pausing clears it.
        /// </summary>
        bool locked;

        public override bool IsGamepad { get { return true; } }
        public override bool UseCursor {  get { return false; } }
        public override bool AllowCursor { get { return false; } }

        private PlayerSettings Settings
        {
            get
            {
                if (setInternal == null)
                {
                    setInternal = PlayerSettingsManager.GetSettings(this);
                }
                return setInternal;
            }
        }

        private bool IsDPadPressed()
        {
            return state.AreAnyPressed(Buttons.DPadUp
                | Buttons.DPadDown | Buttons.DPadLeft | Buttons.DPadRight);
        }

        /// <summary>
        /// Forcing both motors to zero still calls the pad, so disabling rumble also stops a
        /// vibration already running instead of leaving it on.
        /// </summary>
        public override void SetVibration(float leftMotor, float rightMotor)
        {
            if (!ShouldRumble)
            {
                leftMotor = rightMotor = 0;
            }
            Gamepad.SetVibration(leftMotor, rightMotor);
        }

        /// <summary>
        /// Directional trackers, updated with true as the second argument, unlike the action
        /// trackers below.
        /// </summary>
        SinglePressButton up = new SinglePressButton();
        SinglePressButton left = new SinglePressButton();
        SinglePressButton right = new SinglePressButton();
        SinglePressButton down = new SinglePressButton();

        /// <summary>
        /// One tracker per menu action; the Menu properties read only their Pressed flag.
        /// </summary>
        SinglePressButton select = new SinglePressButton();
        SinglePressButton back = new SinglePressButton();
        SinglePressButton menuX = new SinglePressButton();
        SinglePressButton menuPgDn = new SinglePressButton();
        SinglePressButton menuPgUp = new SinglePressButton();
        SinglePressButton menuHome = new SinglePressButton();
        SinglePressButton menuEnd = new SinglePressButton();
        SinglePressButton pause = new SinglePressButton();

        int padIndex;

        /// <summary>
        /// The index is handed to Gamepad to choose which physical pad this controller reads.
        /// </summary>
        internal GamepadController(int padIndex)
        {
            Gamepad = new Gamepad(padIndex);
            this.padIndex = padIndex;
        }

        /// <summary>
        /// Buttons TryGetPressed may report, checked in this order, so A wins over later entries
        /// when several are held; D-pad, Start and the stick clicks are never reported.
        /// </summary>
        static XboxButton[] allowedTryGetPressedButtons = new XboxButton[]
		{
			XboxButton.A, XboxButton.B, XboxButton.X, XboxButton.Y,
			XboxButton.LeftShoulder, XboxButton.RightShoulder,
			XboxButton.LeftTrigger, XboxButton.RightTrigger
		};

        /// <summary>
        /// Uses the snapshot from the last Poll, so while paused it keeps reporting the connection
        /// state seen before the pause began.
        /// </summary>
        public override bool Disconnected
        {
            get
            {
                return !state.IsConnected;
            }
        }

        /// <summary>
        /// A disconnected pad requests a pause on its own, in addition to the shared control
        /// manager request.
        /// </summary>
        public override bool ShouldPause
        {
            get
            {
                return Disconnected || DallaLio.ProcyonContext.ControlManager.ShouldPause;
            }
        }

        /// <summary>
        /// Unlisted XboxButton values fall back to A, so a bad setting maps to the A button instead
        /// of failing.
        /// </summary>
        public Buttons ToButtons(XboxButton button)
        {
            switch(button)
            {
                case XboxButton.A: return RenmeFen.Input.Buttons.A;
                case XboxButton.B: return RenmeFen.Input.Buttons.B;
                case XboxButton.X: return RenmeFen.Input.Buttons.X;
                case XboxButton.Y: return RenmeFen.Input.Buttons.Y;

                case XboxButton.DPadUp: return RenmeFen.Input.Buttons.DPadUp;
                case XboxButton.DPadDown: return RenmeFen.Input.Buttons.DPadDown;
                case XboxButton.DPadLeft: return RenmeFen.Input.Buttons.DPadLeft;
                case XboxButton.DPadRight: return RenmeFen.Input.Buttons.DPadRight;

                case XboxButton.LeftShoulder: return RenmeFen.Input.Buttons.LeftShoulder;
                case XboxButton.RightShoulder: return RenmeFen.Input.Buttons.RightShoulder;

                case XboxButton.LeftTrigger: return RenmeFen.Input.Buttons.LeftTrigger;
                case XboxButton.RightTrigger: return RenmeFen.Input.Buttons.RightTrigger;

                case XboxButton.Back: return RenmeFen.Input.Buttons.Back;
                case XboxButton.Start: return RenmeFen.Input.Buttons.Start;

                case XboxButton.LeftThumbstick: return RenmeFen.Input.Buttons.LeftThumb;
                case XboxButton.RightThumbstick: return RenmeFen.Input.Buttons.RightThumb;

                default: return RenmeFen.Input.Buttons.A;
            }
        }

        /// <summary>
        /// While the control manager is pausing, the early return leaves state and every tracker at
        /// their last values and skips reading the pad.
        /// </summary>
        public override void Poll(float dt)
        {
            if (DallaLio.ProcyonContext.ControlManager.ShouldPause)
            {
                locked = true;
                return;
            }
            locked = false;

            state = Gamepad.GetState();

            // A direction counts when the left stick passes its threshold on that axis or the
            // matching D-pad button is held.
            up.Update(state.LeftThumbstick.Y > SlowScale
                || state.AreAllPressed(Buttons.DPadUp), true, dt);
            down.Update(state.LeftThumbstick.Y < -0.6f
                || state.AreAllPressed(Buttons.DPadDown), true, dt);
            right.Update(state.LeftThumbstick.X > SlowScale
                || state.AreAllPressed(Buttons.DPadRight), true, dt);
            left.Update((state.LeftThumbstick.X < -0.6f
                || state.AreAllPressed(Buttons.DPadLeft)), true, dt);
            // A and Start both select and B and Back both go back; Start also feeds the pause
            // tracker below, so one press can register as both.
            select.Update(state.AreAnyPressed(Buttons.A|Buttons.Start), false, dt);
            back.Update(state.AreAnyPressed(Buttons.B|Buttons.Back), false, dt);
            menuX.Update(state.AreAllPressed(Buttons.X), false, dt);
            menuPgDn.Update(state.AreAllPressed(Buttons.RightShoulder), false, dt);
            menuPgUp.Update(state.AreAllPressed(Buttons.LeftShoulder), false, dt);
            menuHome.Update(state.AreAllPressed(Buttons.LeftTrigger), false, dt);
            menuEnd.Update(state.AreAllPressed(Buttons.RightTrigger), false, dt);
            pause.Update(state.AreAllPressed(Buttons.Start), false, dt);
        }

        
        /// <summary>
        /// Stick speed is the squared deflection times 1.5, so the response is quadratic: full tilt
        /// gives 1.5 and half tilt gives 0.375, in the stick's direction.
        /// </summary>
        public override Vector2 Movement
        {
            get
            {
                if (!locked)
                {
                    Vector2 movement = new Vector2();
                    float speed = state.LeftThumbstick.LengthSquared() * 1.5f;
                    // Any stick deflection at all wins; the D-pad is only read when the stick
                    // reports exactly zero.
                    if (speed > 0)
                    {
                        movement = (Vector2.Normalize(state.LeftThumbstick) * speed);
                    }
                    else
                    {
                        // Each held D-pad direction adds a unit step, with Y positive upward;
                        // opposite directions cancel.
                        if (state.AreAnyPressed(RenmeFen.Input.Buttons.DPadDown))
                        {
                            movement.Y -= 1;
                        }
                        if (state.AreAnyPressed(RenmeFen.Input.Buttons.DPadUp))
                        {
                            movement.Y += 1;
                        }
                        if (state.AreAnyPressed(RenmeFen.Input.Buttons.DPadLeft))
                        {
                            movement.X -= 1;
                        }
                        if (state.AreAnyPressed(RenmeFen.Input.Buttons.DPadRight))
                        {
                            movement.X += 1;
                        }
                        // Only diagonals exceed length 1, e.g. up plus right gives (1, 1),
                        // normalized to about (0.707, 0.707) and then scaled to about (1.06,
                        // 1.06).
                        if (movement.LengthSquared() > 1)
                        {
                            movement.Normalize();
                        }
                        movement *= 1.5f;
                    }

                    // Slow mode scales both stick and D-pad movement by the base class's
                    // SlowScale.
                    if (Slow)
                    {
                        movement *= SlowScale;
                    }
                    return movement;
                }
                else
                {
                    return new Vector2();
                }
            }
        }

        /// <summary>
        /// Used to detect any button press; Back is checked before the allowed list and the result
        /// is the XboxButton value as an int, or null when nothing listed is held. It does not
        /// check locked.
        /// </summary>
        public override int? TryGetPressed()
        {
            if (state.AreAnyPressed(Buttons.Back))
            {
                return (int)XboxButton.Back;
            }
            foreach (XboxButton button in allowedTryGetPressedButtons)
            {
                if (state.AreAnyPressed(ToButtons(button)))
                {
                    return (int)button;
                }
            }
            return null;
        }

        public override bool ShouldDebug
        {
            get { return false; }
        }



        public override bool Pause
        {
            // ShouldPause is read even while locked, so a pause request still gets through when
            // other input is blocked.
            get { return ShouldPause || (!locked && pause.Pressed); }
        }
        public override bool FiringBullets
        {
            // Held state, not a single press: true on every frame the configured button is down.
            get { return !locked && state.AreAnyPressed(ToButtons(Settings.XboxBulletButton)); }
        }
        public override bool FiringBeam
        {
            get { return !locked && state.AreAnyPressed(ToButtons(Settings.XboxBeamButton)); }
        }

        public override bool FiringLightning
        {
            get { return !locked && state.AreAnyPressed(ToButtons(Settings.XboxLightningButton)); }
        }
        public override bool Slow
        {
            // The only action that checks for null settings, returning false instead of
            // dereferencing them.
            get { return !locked && Settings != null && state.AreAnyPressed(ToButtons(Settings.XboxSlowButton)); }
        }
        public override bool Powerup
        {
            get { return !locked && state.AreAnyPressed(ToButtons(Settings.XboxShieldButton)); }
        }

        public override bool MenuLeft
        {
            get { return !locked && left.Pressed; }
        }
        public override bool MenuRight
        {
            get { return !locked && right.Pressed; }
        }
        public override bool MenuUp
        {
            get { return !locked && up.Pressed; }
        }
        public override bool MenuDown
        {
            get { return !locked && down.Pressed; }
        }
        public override bool MenuSelect
        {
            get { return !locked && select.Pressed; }
        }
        /// <summary>
        /// The gamepad has no separate space key, so this reads the same tracker as MenuSelect.
        /// </summary>
        public override bool MenuSelectNoSpace
        {
            get { return !locked && select.Pressed; }
        }
        public override bool MenuBack
        {
            get { return !locked && back.Pressed; }
        }
        /// <summary>
        /// Reads the same tracker as MenuBack, since no button here plays the role of backspace.
        /// </summary>
        public override bool MenuBackNoBackspace
        {
            get { return !locked && back.Pressed; }
        }
        public override bool MenuX
        {
            get { return !locked && menuX.Pressed; }
        }
        public override bool MenuPageDown
        {
            get { return !locked && menuPgDn.Pressed; }
        }
        public override bool MenuPageUp
        {
            get { return !locked && menuPgUp.Pressed; }
        }
        public override bool MenuHome
        {
            get { return !locked && menuHome.Pressed; }
        }
        public override bool MenuEnd
        {
            get { return !locked && menuEnd.Pressed; }
        }


        /// <summary>
        /// Blocks input only until the next Poll that is not pausing resets locked.
        /// </summary>
        public override void Lock()
        {
            locked = true;
        }
    }

    /// <summary>
    /// Keyboard and mouse input; the mouse either steers the ship toward an on-screen cursor or
    /// acts as relative motion around the viewport centre, depending on Settings.MouseType.
    /// </summary>
    class KeyboardMouseController : Controller
    {
        /// <summary>
        /// Divisors for mouse pixel offsets, indexed by Settings.MouseSensitivity, so valid indices
        /// are 0 to 4; a higher index divides by less and gives more movement per pixel.
        /// </summary>
        float[] sensitivities = new float[] { 30, 20, 15, 12, 7 };


        /// <summary>
        /// Opacity of the in-game cursor; SetPlayerData raises it with distance from the ship and
        /// LockCursor sets it to zero.
        /// </summary>
        float cursorAlpha = 1;

        SinglePressButton up = new SinglePressButton();
        SinglePressButton left = new SinglePressButton();
        SinglePressButton right = new SinglePressButton();
        SinglePressButton down = new SinglePressButton();

        SinglePressButton select = new SinglePressButton();
        SinglePressButton back = new SinglePressButton();
        SinglePressButton backNoBsp = new SinglePressButton();
        SinglePressButton selectNoSp = new SinglePressButton();
        SinglePressButton menuX = new SinglePressButton();
        SinglePressButton menuPgDn = new SinglePressButton();
        SinglePressButton menuPgUp = new SinglePressButton();
        SinglePressButton menuHome = new SinglePressButton();
        SinglePressButton menuEnd = new SinglePressButton();
        SinglePressButton pause = new SinglePressButton();

        

        /// <summary>
        /// The KeyMouse instance is kept for polling keys, reading and moving the pointer, and
        /// setting visibility and clipping.
        /// </summary>
        public KeyboardMouseController(RenmeFen.Input.KeyMouse keyMouse)
        {
            this.keyMouse = keyMouse;
        }

        public override bool IsGamepad { get { return false; } }
        /// <summary>
        /// Menu-style pointer handling applies when no GameLayer is on the layer stack, or when the
        /// top layer is a menu.
        /// </summary>
        private bool UseMenuCursor()
        {
            if(!LayerManager.Contains(typeof(GameLayer)))
            {
                return true;
            }
            Layer top = LayerManager.Top();
            if((top as MenuBase) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set when a menu direction key is used; Poll clears it once the pointer moves more than 4
        /// pixels on either axis.
        /// </summary>
        bool mouseHiddenUntilMove;

        /// <summary>
        /// Set by SetPlayerData in cursor mode and cleared by Poll after it applies clipping, so it
        /// has to be set again each frame to stay on.
        /// </summary>
        bool gameMouse;
        /// <summary>
        /// Poll copies gameMouse into inGameCursor before clearing it, so this reflects the frame
        /// just finished.
        /// </summary>
        public override bool HasInGameCursor { get { return inGameCursor; } }
        public override float InGameCursorAlpha { get { return cursorAlpha; } }
        /// <summary>
        /// Adds two exclusions to UseMenuCursor: loading and intro screens, and menus driven by a
        /// plain gamepad controller, where the pointer stays hidden.
        /// </summary>
        public bool ShowMenuCursor()
        {
            if(!UseMenuCursor())
            {
                return false;
            }
            Layer top = LayerManager.Top();
            if (top is LoadingScreen || top is GameIntro)
            {
                return false;
            }
            MenuBase menu = top as MenuBase;
            if (menu != null && menu.Controller.IsGamepad && !(menu.Controller is AggregateController))
            {
                return false;
            }
            return true;
        }
        public void HideMouseUntilMove()
        {
            mouseHiddenUntilMove = true;
        }
        void SetMenuMouseVisibility(bool visible)
        {
            keyMouse.SetMouseVisible(visible);
        }

        PlayerSettings setInternal;

        /// <summary>
        /// Ship-relative steering vector computed by SetPlayerData and returned as-is by Movement
        /// in cursor mode.
        /// </summary>
        Vector2 mouseCursorDirection;

        /// <summary>
        /// Cursor mode: the ship moves toward the pointer instead of by keys and relative mouse
        /// motion.
        /// </summary>
        public override bool UseCursor
        {
            get { return Settings.MouseType == MouseType.Cursor; }
        }

        public override bool AllowCursor
        {
            get { return !mouseHiddenUntilMove; }
        }

        private PlayerSettings Settings
        {
            get
            {
                if (setInternal == null)
                {
                    setInternal = PlayerSettingsManager.GetSettings(this);
                }
                return setInternal;
            }
        }

        /// <summary>
        /// Pointer position seen at the last Poll, used to detect real movement; the MousePosition
        /// setter also overwrites it.
        /// </summary>
        int mouseX;
        int mouseY;

        RenmeFen.Input.KeyMouse keyMouse;
        private bool locked;

        /// <summary>
        /// Mouse buttons are only reported when the mouse is enabled, then Escape, then the first
        /// pressed key code from 8 to 254 in ascending order; the value is a KeyMouseButton index
        /// as an int, or null.
        /// </summary>
        public override int? TryGetPressed()
        {
            if(Settings.MouseType != MouseType.None)
            {
                if (keyMouse.PressedKeyButtons[(int)KeyMouseButton.LeftMouse])
                {
                    return (int)KeyMouseButton.LeftMouse;
                }
                if (keyMouse.PressedKeyButtons[(int)KeyMouseButton.RightMouse])
                {
                    return (int)KeyMouseButton.RightMouse;
                }
                if (keyMouse.PressedKeyButtons[(int)KeyMouseButton.MiddleMouse])
                {
                    return (int)KeyMouseButton.MiddleMouse;
                }
                if (keyMouse.PressedKeyButtons[(int)KeyMouseButton.XButton1])
                {
                    return (int)KeyMouseButton.XButton1;
                }
                if (keyMouse.PressedKeyButtons[(int)KeyMouseButton.XButton2])
                {
                    return (int)KeyMouseButton.XButton2;
                }
            }
            if (keyMouse.PressedKeyButtons[(int)KeyMouseButton.Escape])
            {
                return (int)KeyMouseButton.Escape;
            }
            for (int i = 8; i <= 254; i++)
            {
                if (keyMouse.PressedKeyButtons[i])
                {
                    return i;
                }
            }
            return null;
        }


        /// <summary>
        /// Maps the pointer into world space at the ship's depth and turns the offset from ship to
        /// that point into a steering vector; it runs only in cursor mode and marks the frame as
        /// using the game mouse.
        /// </summary>
        public override void SetPlayerData(DallaLio.Link.Camera camera, Matrix viewProj,
            Vector3 position)
        {
            if (UseCursor)
            {
                gameMouse = true;
                // Unprojecting the pointer at depth 0 through the inverse view-projection gives a
                // point on the ray from the camera through the cursor.
                Matrix invViewProj = Matrix.Invert(viewProj);
                Vector4 nearPoint = Vector4.Transform(
                    new Vector4(MousePosition, 0, 1), invViewProj);
                float depthToShip = position.Z - camera.Position.Z;
                // Perspective divide, so the homogeneous point becomes an ordinary world position.
                nearPoint /= nearPoint.W;
                Vector3 worldPos = new Vector3(nearPoint.X, nearPoint.Y, nearPoint.Z);
                worldPos -= camera.Position;
                // Scaling the camera-relative ray so that its Z is 1 and then by depthToShip puts the
                // point at the ship's depth, on the line from the camera through the cursor. This
                // divides by zero if the unprojected point sits at the camera's own depth.
                worldPos /= worldPos.Z;
                worldPos *= depthToShip;
                worldPos += camera.Position;
                Vector3 toCursor = worldPos - position;
                float length = toCursor.Length();
                // The steering vector is capped at MaxSpeed (1.6) but keeps its direction.
                if(length > MaxSpeed)
                {
                    toCursor *= MaxSpeed / length;
                }
                mouseCursorDirection = new Vector2(toCursor.X, toCursor.Y);
                // Alpha uses the uncapped distance: 0 up to 0.8 units, 1 from 3.0 units, and at
                // 1.9 units t is 0.5 so smoothstep gives 0.5, fading the cursor in as it moves
                // away from the ship.
                cursorAlpha = MathHelper.SmoothStep(0, 1,
                    MathHelper.Clamp((length-0.8f)/2.2f, 0, 1));
            }
        }

        /// <summary>
        /// Consecutive held calls needed for a key to reach full speed.
        /// </summary>
        const int FramesToMax = 15;

        int upFrames;
        int downFrames;
        int leftFrames;
        int rightFrames;

        bool inGameCursor;
        const float MaxKeySpeed = 1.5f;

        /// <summary>
        /// frames counts consecutive calls with the key held and resets on release; speed is
        /// smoothstep of frames/15 times 1.5, so the first held call gives about 0.019 and the
        /// fifteenth and later give 1.5. The count advances per call, so per read of Movement.
        /// </summary>
        float RampedSpeed(bool button, ref int frames)
        {
            if (button)
            {
                frames++;
            }
            else
            {
                frames = 0;
            }
            return MathHelper.SmoothStep(0, 1, MathHelper.Clamp(
                frames / (float)FramesToMax, 0, 1)) * MaxKeySpeed;
        }

        /// <summary>
        /// Cursor mode returns the vector from SetPlayerData; otherwise key ramps, slow scaling and
        /// relative mouse motion are summed and then capped.
        /// </summary>
        public override Vector2 Movement
        {
            get
            {
                if (!locked)
                {
                    if (UseCursor)
                    {
                        return mouseCursorDirection;
                    }
                    Vector2 movement = new Vector2();
                    //Boost smooth the movement.
                    movement.X = RampedSpeed(keyMouse.PressedKeyButtons[
                        (int)KeyMouseButton.VK_RIGHT], ref rightFrames)
                        - RampedSpeed(keyMouse.PressedKeyButtons[(int)KeyMouseButton.VK_LEFT], ref leftFrames);
                    // Y is positive upward, so up adds and down subtracts.
                    movement.Y = RampedSpeed(keyMouse.PressedKeyButtons[(int)KeyMouseButton.VK_UP],
                        ref upFrames)
                        - RampedSpeed(keyMouse.PressedKeyButtons[(int)KeyMouseButton.VK_DOWN], ref downFrames);
                    if (Slow)
                    {
                        movement *= SlowScale;
                    }
                    // Poll recenters the pointer in this mode, so its offset from the viewport
                    // centre is the motion since then; screen Y grows downward, hence the negated
                    // dy.
                    if (ShouldUseMouse())
                    {
                        float sensitivity = 1;
                        if (Settings != null)
                        {
                            // Example: with divisor 15, a 30-pixel move right adds 2 to X, which
                            // the length check below caps at 1.6.
                            sensitivity = sensitivities[Settings.MouseSensitivity];
                        }
                        int dx = keyMouse.MouseX
                            - DallaLio.ProcyonContext.Renderer.LetterboxViewport.Width / 2;
                        int dy = keyMouse.MouseY -
                            DallaLio.ProcyonContext.Renderer.LetterboxViewport.Height / 2;
                        movement += new Vector2(dx / sensitivity, -dy / sensitivity);
                    }
                    //Clamp to a speed of 1.6.
                    if (movement.LengthSquared() > 2.56f)
                    {
                        movement.Normalize();
                        movement *= MaxSpeed;
                    }
                    return movement;
                }
                else
                {
                    return new Vector2(0, 0);
                }
            }
        }

        /// <summary>
        /// True while the key or mouse button with this index is held, as of the last
        /// keyMouse.Poll.
        /// </summary>
        bool IsKeyMousePressed(KeyMouseButton b)
        {
            return keyMouse.PressedKeyButtons[(int)b];
        }

        public override bool ShouldDebug
        {
            get { return false; }
        }

        public override bool ShouldPause
        {
            get
            {
                return DallaLio.ProcyonContext.ControlManager.ShouldPause;
            }
        }
        /// <summary>
        /// A keyboard and mouse are treated as always present.
        /// </summary>
        public override bool Disconnected
        {
            get { return false; }
        }
        /// <summary>
        /// Relative mouse steering applies outside menu contexts whenever the mouse is not turned
        /// off in settings.
        /// </summary>
        bool ShouldUseMouse()
        {
            return !UseMenuCursor() && (Settings != null && Settings.MouseType != MouseType.None);
        }

        /// <summary>
        /// The gameMouse snapshot is taken before the pause check, and a pause returns before
        /// keyMouse.Poll, so keys and pointer are not refreshed while paused.
        /// </summary>
        public override void Poll(float dt)
        {
            inGameCursor = gameMouse;
            if (DallaLio.ProcyonContext.ControlManager.ShouldPause)
            {
                locked = true;
                return;
            }
            locked = false;
            keyMouse.Poll();

            // Movement of more than 4 pixels on either axis since the last Poll brings the pointer
            // back after keyboard navigation hid it.
            if (Math.Abs(mouseX - keyMouse.MouseX) > 4
                || Math.Abs(mouseY - keyMouse.MouseY) > 4)
            {
                mouseHiddenUntilMove = false;
            }
            mouseX = keyMouse.MouseX;
            mouseY = keyMouse.MouseY;
            // In relative mode the pointer is put back at the centre so that Movement's offset
            // from the centre measures the next frame's motion.
            if (ShouldUseMouse() && !UseCursor)
            {
                keyMouse.SetMousePos(ProcyonGame.Renderer.LetterboxedWidth / 2,
                    ProcyonGame.Renderer.LetterboxedHeight / 2);
            }
            // The OS pointer is hidden while the game draws its own cursor, and in menus whenever
            // ShowMenuCursor rejects it or keyboard navigation hid it.
            if (gameMouse)
            {
                keyMouse.SetMouseVisible(false);
            }
            else if (!ShowMenuCursor() || mouseHiddenUntilMove)
            {
                keyMouse.SetMouseVisible(false);
            }
            else
            {
                keyMouse.SetMouseVisible(true);
            }
            if (!UseMenuCursor() && !gameMouse)
            {
                keyMouse.SetClip(false, 0, 0, 0, 0);
            }
            else if (gameMouse)
            {
                keyMouse.SetClip(true, ProcyonGame.Renderer.LetterboxViewport.X,
                    ProcyonGame.Renderer.LetterboxViewport.Y, ProcyonGame.Renderer.LetterboxViewport.Width,
                    ProcyonGame.Renderer.LetterboxViewport.Height);
                gameMouse = false;
            }
            else
            {
                keyMouse.SetClip(false, 0, 0, 0, 0);
            }

            up.Update(IsKeyMousePressed(KeyMouseButton.VK_UP), true, dt);
            down.Update(IsKeyMousePressed(KeyMouseButton.VK_DOWN), true, dt);
            right.Update(IsKeyMousePressed(KeyMouseButton.VK_RIGHT), true, dt);
            left.Update(IsKeyMousePressed(KeyMouseButton.VK_LEFT), true, dt);
            // Select takes Enter or Space, while selectNoSp takes Enter only.
            select.Update(IsKeyMousePressed(KeyMouseButton.VK_RETURN)
                || IsKeyMousePressed(KeyMouseButton.VK_SPACE), false, dt);
            selectNoSp.Update(IsKeyMousePressed(KeyMouseButton.VK_RETURN), false, dt);
            // Back includes Backspace, Escape, the browser back key and the first extra mouse
            // button; backNoBsp is the same set without Backspace.
            back.Update(IsKeyMousePressed(KeyMouseButton.VK_BACKSPACE)
                || IsKeyMousePressed(KeyMouseButton.VK_ESCAPE)
                || IsKeyMousePressed(KeyMouseButton.VK_BROWSER_BACK)
                || IsKeyMousePressed(KeyMouseButton.VK_XBUTTON1),
                false, dt);
            backNoBsp.Update(IsKeyMousePressed(KeyMouseButton.VK_ESCAPE)
                || IsKeyMousePressed(KeyMouseButton.VK_BROWSER_BACK)
                || IsKeyMousePressed(KeyMouseButton.VK_XBUTTON1),
                false, dt);
            menuX.Update(IsKeyMousePressed(KeyMouseButton.VK_TAB), false, dt);
            menuPgDn.Update(IsKeyMousePressed(KeyMouseButton.VK_NEXT), false, dt);
            menuPgUp.Update(IsKeyMousePressed(KeyMouseButton.VK_PRIOR), false, dt);
            menuHome.Update(IsKeyMousePressed(KeyMouseButton.VK_HOME), false, dt);
            menuEnd.Update(IsKeyMousePressed(KeyMouseButton.VK_END), false, dt);
            // Escape also feeds the back trackers, so one press can register as both back and
            // pause.
            pause.Update(IsKeyMousePressed(KeyMouseButton.VK_ESCAPE), false, dt);
        }

        

        /// <summary>
        /// ShouldPause is read even while locked, so a pause request still gets through when other
        /// input is blocked.
        /// </summary>
        public override bool Pause
        {
            get
            {
                return ShouldPause || (!locked && pause.Pressed);
            }
        }
        /// <summary>
        /// Held state of the key configured in settings, true on every frame it is down.
        /// </summary>
        public override bool FiringBullets
        {
            get
            {
                return !locked && IsKeyMousePressed(Settings.BulletKey);
            }
        }
        public override bool FiringBeam
        {
            get
            {
                return !locked && IsKeyMousePressed(Settings.BeamKey);
            }
        }

        public override bool FiringLightning
        {
            get { return !locked && IsKeyMousePressed(Settings.LightningKey); }
        }

        public override bool Powerup
        {
            get
            {
                return !locked && IsKeyMousePressed(Settings.ShieldKey);
            }
        }
        public override bool Slow
        {
            get
            {
                return !locked && IsKeyMousePressed(Settings.SlowKey);
            }
        }

        /// <summary>
        /// Passes the value through and, when it is true, hides the pointer until it moves, so
        /// reading a Menu direction property has this side effect.
        /// </summary>
        bool MenuDirectional(bool inp)
        {
            if(inp)
            {
                HideMouseUntilMove();
            }
            return inp;
        }

        public override bool MenuLeft
        {
            get
            {
                return MenuDirectional(!locked && left.Pressed);
            }
        }
        public override bool MenuRight
        {
            get
            {
                return MenuDirectional(!locked && right.Pressed);
            }
        }
        public override bool MenuUp
        {
            get
            {
                return MenuDirectional(!locked && up.Pressed);
            }
        }
        public override bool MenuDown
        {
            get
            {
                return MenuDirectional(!locked && down.Pressed);
            }
        }
        public override bool MenuSelect
        {
            get
            {
                return !locked && select.Pressed;
            }
        }
        /// <summary>
        /// Enter only, unlike MenuSelect which also takes Space.
        /// </summary>
        public override bool MenuSelectNoSpace
        {
            get
            {
                return !locked && selectNoSp.Pressed;
            }
        }
        public override bool MenuBack
        {
            get
            {
                return !locked && back.Pressed;
            }
        }
        /// <summary>
        /// Escape, browser back or the first extra mouse button, but not Backspace.
        /// </summary>
        public override bool MenuBackNoBackspace
        {
            get
            {
                return !locked && backNoBsp.Pressed;
            }
        }
        public override bool MenuX
        {
            get
            {
                return !locked && menuX.Pressed;
            }
        }
        public override bool MenuPageDown
        {
            get
            {
                return !locked && menuPgDn.Pressed;
            }
        }
        public override bool MenuPageUp
        {
            get
            {
                return !locked && menuPgUp.Pressed;
            }
        }
        public override bool MenuHome
        {
            get
            {
                return !locked && menuHome.Pressed;
            }
        }
        public override bool MenuEnd
        {
            get
            {
                return !locked && menuEnd.Pressed;
            }
        }

        public override void Lock()
        {
            locked = true;
        }

        /// <summary>
        /// Upper bound on steering length for both keyboard and cursor movement; its square, 2.56,
        /// is the threshold Movement compares against.
        /// </summary>
        public const float MaxSpeed = 1.6f;

        /// <summary>
        /// In cursor mode, projects the ship's world position to normalized device coordinates and
        /// moves the pointer there, setting cursorAlpha to zero so the in-game cursor starts
        /// hidden.
        /// </summary>
        public override void LockCursor(Matrix viewProj, Vector3 position)
        {
            if (UseCursor)
            {
                Vector4 projected = Vector4.Transform(new Vector4(position, 1), viewProj);
                projected /= projected.W;
                MousePosition = new Vector2(projected.X, projected.Y);
                cursorAlpha = 0;
            }
        }

        /// <summary>
        /// Converts between pointer pixels and normalized device coordinates of the letterboxed
        /// viewport, with X from -1 at the left to 1 at the right and Y flipped so up is positive.
        /// </summary>
        public Vector2 MousePosition
        {
            get
            {
                Viewport vp = DallaLio.ProcyonContext.Renderer.LetterboxViewport;
                // Example: a 1280 by 720 viewport at the origin with the pointer at (960, 180)
                // gives (0.75, 0.25), then (0.5, -0.5), and after the flip (0.5, 0.5).
                Vector2 ndc = new Vector2(keyMouse.MouseX, keyMouse.MouseY);
                ndc.X -= vp.X;
                ndc.Y -= vp.Y;
                ndc.X /= vp.Width;
                ndc.Y /= vp.Height;
                ndc.X = ndc.X * 2 - 1;
                ndc.Y = ndc.Y * 2 - 1;
                ndc.Y = -ndc.Y;
                return ndc;
            }
            set
            {
                // Inverse of the getter: unflip Y, map -1..1 back to 0..1, then scale and offset
                // by the viewport to get pixels.
                Vector2 pixel = value;
                pixel.Y = -pixel.Y;
                pixel = pixel * 0.5f + new Vector2(0.5f);
                Viewport vp = DallaLio.ProcyonContext.Renderer.LetterboxViewport;
                pixel.X *= vp.Width;
                pixel.Y *= vp.Height;
                pixel.X += vp.X;
                pixel.Y += vp.Y;
                // Positions outside ±20000 pixels are ignored, leaving both the stored position
                // and the pointer unchanged.
                if (pixel.X > -20000 && pixel.X < 20000 &&
                    pixel.Y > -20000 && pixel.Y < 20000)
                {
                    // The unclamped position is stored for Poll's movement check, but the OS
                    // pointer is clamped to the viewport edges.
                    mouseX = (int)pixel.X;
                    mouseY = (int)pixel.Y;
                    int x = Math.Min(Math.Max(mouseX, vp.X), vp.X + vp.Width);
                    int y = Math.Min(Math.Max(mouseY, vp.Y), vp.Y + vp.Height);
                    keyMouse.SetMousePos(x, y);
                }
            }
        }
    }
    /// <summary>
    /// Reports no input at all: every action and menu property is false, movement is zero, and Lock
    /// and Poll do nothing.
    /// </summary>
    class NullController : Controller
    {
        public override bool UseCursor
        {
            get { return false; }
        }

        public override bool AllowCursor
        {
            get { return false; }
        }

        public override bool IsGamepad
        {
            get { return false; }
        }

        public override bool ShouldDebug
        {
            get { return false; }
        }
        public override bool ShouldPause
        {
            get { return false; }
        }
        public override bool Disconnected
        {
            get { return false; }
        }

        public override ProcyonPlatform.Math.Vector2 Movement
        {
            get { return new Vector2(); }
        }

        public override bool Pause
        {
            get { return false; }
        }

        public override bool FiringBullets
        {
            get { return false; }
        }

        public override bool FiringBeam
        {
            get { return false; }
        }

        public override bool FiringLightning
        {
            get { return false; }
        }

        public override bool Powerup
        {
            get { return false; }
        }

        public override bool Slow
        {
            get { return false; }
        }

        public override bool MenuLeft
        {
            get { return false; }
        }

        public override bool MenuRight
        {
            get { return false; }
        }

        public override bool MenuUp
        {
            get { return false; }
        }

        public override bool MenuDown
        {
            get { return false; }
        }

        public override bool MenuSelect
        {
            get { return false; }
        }

        public override bool MenuSelectNoSpace
        {
            get { return false; }
        }

        public override bool MenuBack
        {
            get { return false; }
        }

        public override bool MenuBackNoBackspace
        {
            get { return false; }
        }

        public override bool MenuX
        {
            get
            {
                return false;
            }
        }

        public override bool MenuHome
        {
            get
            {
                return false;
            }
        }

        public override bool MenuEnd
        {
            get
            {
                return false;
            }
        }

        public override bool MenuPageDown
        {
            get
            {
                return false;
            }
        }

        public override bool MenuPageUp
        {
            get
            {
                return false;
            }
        }
        public override void Lock()
        {
        }

        public override void Poll(float dt)
        {
        }
    }
}
