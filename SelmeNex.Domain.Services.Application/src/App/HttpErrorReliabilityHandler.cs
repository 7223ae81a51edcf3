/*
 * Inspects the response from the inner handler; on a failed status it asks the reliability manager
 * whether to retry. A true answer sends the request again through this same handler.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces.Remote;

namespace SelmeNex.Domain.Services.Application.App
{
    public class HttpErrorReliabilityHandler : DelegatingHandler
    {
        private readonly IAppReliabilityManager _reliability;

        public HttpErrorReliabilityHandler(IAppReliabilityManager reliability, HttpClientHandler inner)
        {
            _reliability = reliability;
            InnerHandler = inner;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var result = await base.SendAsync(request, cancellationToken);
            
            if (!result.IsSuccessStatusCode)
            {
                if (await _reliability.ShouldRetryHttp(result.StatusCode))
                {
                    // Recursion keeps retrying for as long as each failure gets a true answer, for
                    // example one 407 per credential entry. A cancelled dialog ends it, and the
                    // failed response is returned.
                    return await SendAsync(request, cancellationToken);
                }
            }

            return result;
        }
    }
}
