using System.IO;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
	/// <summary>
	/// Reads the stored digest text once, on the first GetCrc call, and returns it verbatim with no
	/// trimming. With ExecutionAndPublication a failed read is cached, so later calls rethrow the
	/// same exception.
	/// </summary>
	public class StoredAppCrcProvider : IStoredAppCrcProvider
	{
		private readonly System.Lazy<string> _crcLazy;

		public StoredAppCrcProvider(string crcFilePath)
		{
			_crcLazy = new System.Lazy<string>(() => File.ReadAllText(crcFilePath),
				System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
		}

		public string GetCrc()
		{
			return _crcLazy.Value;
		}
	}
}
