/*
 * Contract for a single input device. Its members fall into groups: setup with player and camera
 * data, device capability flags, in-game actions, and menu navigation signals. Vibration takes
 * separate strengths for the left and right motors.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IController
    {
        void SetPlayerData(Camera camera, Matrix viewProj, Vector3 position);
        void LockCursor(Matrix viewProj, Vector3 position);
        void Lock();
        void SetVibration(float leftMotor, float rightMotor);
        /// <summary>
        /// TryGetPressed returns a nullable int, so an implementation can return null instead of an
        /// index.
        /// </summary>
        int? TryGetPressed();
        IController GetLastMenuSelectController();

        bool Disconnected { get; }
        bool IsGamepad { get; }
        bool AllowCursor { get; }
        bool ShouldPause { get; }
        bool ShouldRumble { get; set; }
        bool HasInGameCursor { get; }
        float InGameCursorAlpha { get; }

        Vector2 Movement { get; }
        bool Pause { get; }
        bool FiringBeam { get; }
        bool FiringBullets { get; }
        bool Powerup { get; }
        bool FiringLightning { get; }
        bool Slow { get; }
        bool MenuUp { get; }
        bool MenuDown { get; }
        bool MenuLeft { get; }
        bool MenuRight { get; }
        bool MenuBack { get; }
        /// <summary>
        /// The NoBackspace and NoSpace variants sit beside MenuBack and MenuSelect, so a caller can
        /// read either form of each signal.
        /// </summary>
        bool MenuBackNoBackspace { get; }
        bool MenuSelect { get; }
        bool MenuSelectNoSpace { get; }
        bool MenuEnd { get; }
        bool MenuHome { get; }
        bool MenuPageDown { get; }
        bool MenuPageUp { get; }
        bool MenuX { get; }
    }
}
