/*
 * Supplies retry and connection policy for the remote channel. It says whether to retry after a
 * WebSocket error text or an HTTP status, and gives the reconnection attempt count, timeout and
 * delay. It also supplies the HTTP handler to use, with a web proxy from its base interface.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IAppReliabilityManager : IWebProxyProvider
    {
        Task<bool> ShouldRetryWebSocket(string error);

        Task<bool> ShouldRetryHttp(HttpStatusCode error);

        int ReconnectionAttempts { get; }

        TimeSpan ConnectionTimeout { get; }

        TimeSpan ReconnectionDelay { get; }

        HttpMessageHandler HttpHandler { get; }
    }

}
