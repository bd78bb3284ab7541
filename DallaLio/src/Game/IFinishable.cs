namespace DallaLio.Game
{
    /// <summary>
    /// FinishCreation runs once every level parameter has been applied to a new or reused entity.
    /// </summary>
    public interface IFinishable
    {
        void FinishCreation();
    }
}
