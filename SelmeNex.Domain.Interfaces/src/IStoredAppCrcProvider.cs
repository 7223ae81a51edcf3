/*
 * Returns the stored app CRC as a string.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IStoredAppCrcProvider
    {
        string GetCrc();
    }
}
