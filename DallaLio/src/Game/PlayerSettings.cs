/*
 * Holds one player's options and key bindings as public fields with defaults. The four action-key
 * properties pick between a keyboard-only binding and a keyboard-and-mouse binding according to
 * MouseType.
 */
using DallaLio.Link;
using ProcyonPlatform;

namespace DallaLio.Game
{
    public class PlayerSettings
    {

        /// <summary>
        /// Loading resets LastSPPlayedLevel to 1 when the unlocked level is above this.
        /// </summary>
        public const int MaxAllowedLevel = 5;

        #region Fields

        public int ScreenSize = 100;
        public bool Rumble = true;
        public MouseType MouseType = MouseType.Cursor;
        public int MouseSensitivity = 2;

        // Controls
        public XboxButton XboxBulletButton = XboxButton.A;
        public XboxButton XboxBeamButton = XboxButton.X;
        public XboxButton XboxShieldButton = XboxButton.RightTrigger;
        public XboxButton XboxLightningButton = XboxButton.Y;
        public XboxButton XboxSlowButton = XboxButton.LeftTrigger;

        public KeyMouseButton UpKey = KeyMouseButton.Up;
        public KeyMouseButton DownKey = KeyMouseButton.Down;
        public KeyMouseButton LeftKey = KeyMouseButton.Left;
        public KeyMouseButton RightKey = KeyMouseButton.Right;
        public KeyMouseButton SlowKey = KeyMouseButton.LeftShift;

        /// <summary>
        /// Used when MouseType is None.
        /// </summary>
        public KeyMouseButton BulletKeyOnly = KeyMouseButton.A;
        public KeyMouseButton BeamKeyOnly = KeyMouseButton.S;
        public KeyMouseButton ShieldKeyOnly = KeyMouseButton.Space;
        public KeyMouseButton LightningKeyOnly = KeyMouseButton.Tab;

        /// <summary>
        /// Used for every MouseType other than None. Shield and Lightning default to the same keys
        /// as the keyboard-only set, so by default switching MouseType changes only the Bullet and
        /// Beam bindings.
        /// </summary>
        public KeyMouseButton BulletKeyMouse = KeyMouseButton.LeftMouse;
        public KeyMouseButton BeamKeyMouse = KeyMouseButton.RightMouse;
        public KeyMouseButton ShieldKeyMouse = KeyMouseButton.Space;
        public KeyMouseButton LightningKeyMouse = KeyMouseButton.Tab;

		/// <summary>
		/// Reads and writes whichever binding the current MouseType selects. For example, setting
		/// this while MouseType is Cursor changes BulletKeyMouse and leaves BulletKeyOnly as it
		/// was, so changing MouseType afterwards brings back the other stored key.
		/// </summary>
		public KeyMouseButton BulletKey
		{
			get 
			{
				if (MouseType == MouseType.None) { return BulletKeyOnly; }
				else { return BulletKeyMouse; }
			}
			set
			{
				if (MouseType == MouseType.None) { BulletKeyOnly = value; }
				else { BulletKeyMouse = value; }
			}
		}
		public KeyMouseButton BeamKey
		{
			get 
			{
				if (MouseType == MouseType.None) { return BeamKeyOnly; }
				else { return BeamKeyMouse; }
			}
			set
			{
				if (MouseType == MouseType.None) { BeamKeyOnly = value; }
				else { BeamKeyMouse = value; }
			}
		}
		public KeyMouseButton ShieldKey
		{
			get 
			{
				if (MouseType == MouseType.None) { return ShieldKeyOnly; }
				else { return ShieldKeyMouse; }
			}
			set
			{
				if (MouseType == MouseType.None) { ShieldKeyOnly = value; }
				else { ShieldKeyMouse = value; }
			}
		}
        public KeyMouseButton LightningKey
		{
			get 
			{
				if (MouseType == MouseType.None) { return LightningKeyOnly; }
				else { return LightningKeyMouse; }
			}
			set
			{
				if (MouseType == MouseType.None) { LightningKeyOnly = value; }
				else { LightningKeyMouse = value; }
			}
		}

        public bool RunTutorial = true;

        /// <summary>
        /// Saved to file; on load it also becomes LastSPPlayedLevel.
        /// </summary>
        public int UnlockedLevel = 1;
        public DifficultyLevel LastSPDifficulty = DifficultyLevel.Medium;
        public DifficultyLevel LastMPDifficulty = DifficultyLevel.Medium;
        // Last played level doesn't need to be saved, but is useful to have when
        // creating or joining MP sessions
        public int LastSPPlayedLevel = 1;
        /// <summary>
        /// Always 1 after loading from file.
        /// </summary>
        public int LastMPPlayedLevel = 1;

        #endregion

    }
}
