/*
 * Hands out one shared HttpClient built from the reliability manager's handler and connection
 * timeout. The first Create call builds it, and later calls return that same instance.
 */
using System.Net.Http;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class HttpClientWithProxyFactory : IHttpClientWithProxyFactory
    {
        private readonly IAppReliabilityManager _reliability;
        private HttpClient _client;

        public HttpClient Create()
        {
            return _client = _client ?? GetClient();
        }

        public HttpClientWithProxyFactory(IAppReliabilityManager reliability)
        {
            _reliability = reliability;
        }

        private HttpClient GetClient()
        {
            return new HttpClient(_reliability.HttpHandler) {Timeout = _reliability.ConnectionTimeout};
        }
    }
}
