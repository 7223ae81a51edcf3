/*
 * Contract for producing configured HttpClient instances; the setup is left to the implementation.
 */
using System.Net.Http;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface IHttpClientWithProxyFactory
    {
        HttpClient Create();
    }
}
