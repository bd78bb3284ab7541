/*
 * Contract for the input hub. It is polled each frame, gives access to the keyboard controller, an
 * aggregate controller or a found controller, and reports mouse and cursor state along with a
 * pause request flag.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IControlManager
    {
        bool ShouldPause { get; set; }
        IController KeyboardController { get; }
        IController GetAggregateController();
        IController FindController();
        void Lock();
        void Poll(float dt);
        bool MousePressed { get; }
        void HideMouseUntilMove();
        Vector2 CursorPosition { get; }
    }
}
