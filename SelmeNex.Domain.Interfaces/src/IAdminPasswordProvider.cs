/*
 * Supplies one password string per admin action: exit, safe exit, config, lock and unlock.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IAdminPasswordProvider
    {
        string Exit { get; }

        string SafeExit { get; }

        string Config { get; }

        string Lock { get; }

        string UnLock { get; }
    }
}
