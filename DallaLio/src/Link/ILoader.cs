/*
 * Contract for loading content files by type, with a switch between the common and level scopes,
 * level unloading, and both queued and direct loads.
 */
namespace DallaLio.Link
{
    public interface ILoader
    {
        void SetToCommon();
        void SetToLevel();
        void UnloadLevel();
        /// <summary>
        /// The class constraint limits T to reference types for Enqueue and for both Load
        /// overloads.
        /// </summary>
        void Enqueue<T>(string filename) where T : class;
        T Load<T>(string filename) where T : class;
        T Load<T>(string filename, bool forceCommon) where T : class;
    }
}
