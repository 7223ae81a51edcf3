/*
 * Holds the version number and name given at construction and returns them unchanged as read-only
 * properties.
 */
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
	public class AppInfoProvider : IAppInfoProvider
	{

		public AppInfoProvider(string versionNumber, string versionName)
		{
			VersionNumber = versionNumber;
			VersionName = versionName;
		}

		public string VersionNumber { get;}
		public string VersionName { get;}
	}
}
