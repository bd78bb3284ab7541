/*
 * Keeps one player's input for the current frame. Update copies the fire buttons and movement from
 * a controller and remembers that controller. ReplaceMovement and ClearMovement overwrite only the
 * movement, and it stays that way until the next Update.
 */
using ProcyonPlatform;
using ProcyonPlatform.Math;
using DallaLio.Link;

namespace DallaLio.Game
{
    /// <summary>
    /// Contains information about the other player in a coop game (the main view controls the camera)
    /// </summary>
    public class PlayerInput
    {
        /// <summary>
        /// Each mask is a single distinct bit, so several can be combined in one ushort with
        /// bitwise OR.
        /// </summary>
        public const ushort BulletFlag = 0x100;
        public const ushort BeamFlag = 0x200;
        public const ushort PowerupFlag = 0x400;
        public const ushort LightningFlag = 0x800;
        public const ushort PlayerDied = 0x2000;

        public float MovementX { get; private set; }
        public float MovementY { get; private set; }
        public bool FireBullets { get; private set; }
        public bool FireBeam { get; private set; }
        public bool Powerup { get; private set; }
        public bool FireLightning { get; private set; }

        public IController Controller { get; private set; }

        #region Interface
        /// <summary>
        /// Replace the current movement
        /// </summary>
        /// <param name="v"></param>
        public void ReplaceMovement(Vector2 v)
        {
            MovementX = v.X;
            MovementY = v.Y;
        }

        /// <summary>
        /// Clear the current movement
        /// </summary>
        public void ClearMovement()
        {
            MovementX = 0.0f;
            MovementY = 0.0f;
        }
        #endregion

        public void Update(IController controller)
        {
            Controller = controller;

            FireBullets = controller.FiringBullets;
            FireBeam = controller.FiringBeam;
            Powerup = controller.Powerup;
            FireLightning = controller.FiringLightning;
            MovementX = controller.Movement.X;
            MovementY = controller.Movement.Y;
            // In portrait mode, when the controller has no in-game cursor, the movement axes are
            // rotated a quarter turn: a stick at (1, 0) gives MovementX 0 and MovementY -1, and
            // (0, 1) gives (1, 0).
            if (ProcyonContext.Portrait && !controller.HasInGameCursor)
            {
                MovementX = controller.Movement.Y;
                MovementY = -controller.Movement.X;
            }
        }
    }
}
