/*
 * App-level operations: restart the app, clean the cache, and ask whether cleaning is due.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IAppServices
    {
        void RestartApp();

        void CleanCache();

        bool ShouldClean();
    }
}
