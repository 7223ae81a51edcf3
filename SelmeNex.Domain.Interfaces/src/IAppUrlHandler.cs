/*
 * Supplies the startup URL, and through Intercept returns a string for a given URL.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IAppUrlHandler
    {
        string StartupUrl { get; }

        string Intercept(string url);
    }
}
