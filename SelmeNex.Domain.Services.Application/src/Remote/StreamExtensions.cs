/*
 * Copies one stream into another in chunks of the given size, reporting the running byte total
 * after each write and passing the cancellation token to every read and write.
 * HttpClientExtensions uses this progress-reporting overload for its downloads.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public static class StreamExtensions
    {
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (!source.CanRead)
                throw new ArgumentException("Has to be readable", "source");
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (!destination.CanWrite)
                throw new ArgumentException("Has to be writable", "destination");
            // A size of zero passes this check; ReadAsync with a zero-length buffer returns 0, so
            // the loop ends at once and nothing is copied.
            if (bufferSize < 0)
                throw new ArgumentOutOfRangeException("bufferSize");

            var buffer = new byte[bufferSize];
            var totalBytesRead = 0L;
            int bytesRead;
            // The loop ends when a read returns 0, the end of the source stream.
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // The total is cumulative, e.g. a 200,000-byte source with an 81,920 buffer whose
                // reads all fill the buffer reports 81,920, 163,840 and 200,000.
                progress?.Report(totalBytesRead);
            }
        }
    }
}
