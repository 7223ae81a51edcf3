/*
 * Downloads a URL into a stream or into a newly created file. When the caller passes a progress
 * sink and the server sends Content-Length, progress is reported as a fraction from 0 to 1. SaveAs
 * opens the file and hands it to DownloadAsync, which reads the headers first and then streams the
 * body through the progress-reporting CopyToAsync in StreamExtensions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public static class HttpClientExtensions
    {
        public static async Task SaveAs(this HttpClient client, string url, string filename,
            IProgress<float> progress = null, CancellationToken cancellationToken = default(CancellationToken),
            TimeSpan? timeout = null)
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps other handles
            // off it until the download ends.
            using (var file = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                await client.DownloadAsync(url, file, progress, cancellationToken);
        }

        public static async Task DownloadAsync(
            this HttpClient client,
            string requestUri,
            Stream destination,
            IProgress<float> progress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Get the http headers first to examine the content length
            using (var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws HttpRequestException before any byte reaches the
                // destination.
                response.EnsureSuccessStatusCode();
                var contentLength = response.Content.Headers.ContentLength;

                using (var download = await response.Content.ReadAsStreamAsync())
                {
                    // no progress... no contentLength... very sad
                    if (progress == null || !contentLength.HasValue)
                    {
                        await download.CopyToAsync(destination);
                        return;
                    }

                    // Such progress and contentLength much reporting Wow!
                    var progressWrapper = new Progress<long>(totalBytes => progress.Report((float)totalBytes / contentLength.Value));
                    // The cancellation token is used only on this path; the header request and the
                    // copy without progress do not take it.
                    await download.CopyToAsync(destination, 81920, progressWrapper, cancellationToken);
                    // 1 is reported at the end even if the byte count never exactly reached the
                    // declared length.
                    progress.Report(1f);
                }
            }
        }
    }
}
