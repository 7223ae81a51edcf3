/*
 * Hashes a password and validates a password against a hash.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IPasswordService
    {
        string GetHash(string password);

        bool Validate(string password, string hash);
    }
}
