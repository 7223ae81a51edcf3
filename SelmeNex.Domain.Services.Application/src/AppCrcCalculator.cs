/*
 * Computes a Base64 SHA-256 digest over the contents of a small allow-listed set of files under a
 * directory. CalculateCrc picks files by their path relative to the root, sorts them, and hands
 * them to FilesStream. FilesStream joins their bytes into one forward-only stream, which
 * ComputeHash reads to the end. Files are opened one at a time as the hash pulls data, and the
 * progress callback fires as each file is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
	public class AppCrcCalculator : IAppCrcCalculator
	{
		private const RegexOptions FilePatternOptions =
			RegexOptions.IgnoreCase | RegexOptions.Compiled;
		
		/// <summary>
		/// Each pattern is tested against the URL-decoded path relative to the root, with forward
		/// slashes, e.g. "content/index.html"; case is ignored, and files matching no pattern stay
		/// out of the hash.
		/// </summary>
		private static readonly IReadOnlyCollection<Regex> AllowedPathPatterns =
			new[]
			{
				new Regex(@"^content/index\.html$", FilePatternOptions),

				new Regex(@"^SelmeNex\.exe$", FilePatternOptions),
				new Regex(@"^SelmeNexService\.exe$", FilePatternOptions),
			};

		public string CalculateCrc(string targetPath = null, Action<string> onProgress = null)
		{
			targetPath = new DirectoryInfo(targetPath ?? AppContext.BaseDirectory).FullName;
			// Without a trailing separator MakeRelativeUri treats the last folder as a file, so a
			// root of "C:\App" would give "App/content/index.html" and no pattern would match.
			targetPath = targetPath.EndsWith("\\") || targetPath.EndsWith("/") ? targetPath : targetPath + "/";
			var targetPathUri = new Uri(targetPath, UriKind.Absolute);

			IEnumerable<string> FilesToCrcEnum()
			{
				return Directory
					.EnumerateFiles(targetPath, "*.*", SearchOption.AllDirectories)
					.Where(path =>
					{
						return AllowedPathPatterns.Any(pattern =>
							pattern.IsMatch(WebUtility.UrlDecode(targetPathUri.MakeRelativeUri(new Uri(path, UriKind.Absolute)).ToString())));
					})
					.OrderBy(relPath => relPath)
					.Select(relPath =>
					{
						// Runs lazily, only when FilesStream advances to this path, just before
						// opening it.
						onProgress?.Invoke(relPath);
						return relPath;
					});
			}

			using (var crc = SHA256.Create())
			{
				var filesToCrc = FilesToCrcEnum();
				using (var filesStream = new FilesStream(filesToCrc))
				{
					// Only file bytes go in, end to end, with no names or separators; if no file
					// matches, this is the digest of empty input.
					var crcBytes = crc.ComputeHash(filesStream);

					return Convert.ToBase64String(crcBytes);
				}
			}
		}

		internal class FilesStream : Stream
		{
			private readonly IEnumerator<string> _enumerator;

			private Stream _stream;

			public FilesStream(IEnumerable<string> filePaths)
			{
				if (filePaths == null)
				{
					throw new ArgumentNullException(nameof(filePaths));
				}

				_enumerator = filePaths.GetEnumerator();
			}
			
			
			public override bool CanRead => true;

			public override bool CanSeek => false;

			public override bool CanWrite => false;

			public override long Length
			{
				get { throw new NotSupportedException(); }
			}

			public override long Position
			{
				get { throw new NotSupportedException(); }
				set {  throw new NotSupportedException(); }
			}

			/// <summary>
			/// Fills the buffer across file boundaries: when the current file returns fewer bytes
			/// than asked, it is closed and the next path opened, until count bytes are read or
			/// paths run out. Returning less than count, down to 0, marks the end, and a null path
			/// just moves on to the next one.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				var allRead = 0;
				while ((allRead += _stream?.Read(buffer, offset + allRead, count - allRead) ?? 0) < count)
				{
					_stream?.Dispose();
					_stream = null;
					if (!_enumerator.MoveNext())
					{
						break;
					}
					_stream = _enumerator.Current != null ? File.OpenRead(_enumerator.Current) : null;
				}

				return allRead;
			}

			public override void Flush()
			{
				throw new NotSupportedException();
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Disposes only the file open at that moment; earlier files were already closed inside
			/// Read.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					_stream?.Dispose();
				}
			}
		}
	}
}
