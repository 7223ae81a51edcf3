/*
 * Creates a browser host for a start URL and a profile directory.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IBrowserApiHostFactory
    {
        IBrowserApiHost Create(string url, string profileDir);
    }
}
