/*
 * HttpClientHandler whose Credentials can be replaced through IRequireProxyCredentials, so the
 * reliability manager can push new credentials into it.
 */
using System.Net;
using System.Net.Http;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class HttpMessageHandlerWithProxyAuth : HttpClientHandler, IRequireProxyCredentials
    {
        public void SetCredentials(ICredentials credentials)
        {
            Credentials = credentials;
        }
    }
}
