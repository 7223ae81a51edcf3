/*
 * Exposes the app version number and version name as strings.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IAppInfoProvider
    {
        string VersionNumber { get; }

        string VersionName { get; }
    }
}
