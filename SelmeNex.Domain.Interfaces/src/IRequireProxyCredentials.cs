/*
 * Receives proxy credentials through SetCredentials.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System.Net;

    public interface IRequireProxyCredentials
    {
        void SetCredentials(ICredentials credentials);
    }
}
