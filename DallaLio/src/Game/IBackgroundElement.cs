namespace DallaLio.Game
{
    /// <summary>
    /// A background entity. Initialize runs when the level is built and Complete when its trigger
    /// comes up; from then on it is ticked and drawn every frame.
    /// </summary>
    public interface IBackgroundElement
    {
        bool IsFinalStage { get; }

        void Initialize(Level.Level level);
        void Complete(Level.Level level);
        void Notify();
        void TickBackground(float dt);
        void UpdateRenderables();
    }
}
