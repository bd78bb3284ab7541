/*
 * Contract for a sound cue that reports whether it is playing or disposed and can be switched to a
 * named state.
 */
namespace DallaLio.Link
{
    public interface ICue
    {
        bool IsPlaying { get; }
        bool IsDisposed { get; }
        void SetState(string state);
    }
}
