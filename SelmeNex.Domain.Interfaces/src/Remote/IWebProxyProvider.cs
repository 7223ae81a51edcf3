/*
 * Stores network credentials and returns them asynchronously for web proxy use.
 */
using System.Net;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IWebProxyProvider
    {
        void SetCredentials(ICredentials credentials);

        Task<ICredentials> GetCredentials();
    }
}
