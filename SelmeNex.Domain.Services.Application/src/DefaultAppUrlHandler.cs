/*
 * Builds the startup address of the local Content/index.html page next to the executing assembly,
 * adding startUrl and startupPath query parameters taken from configuration, and passes other URLs
 * through unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Web;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
	public class DefaultAppUrlHandler : IAppUrlHandler
	{
		private readonly IReadOnlyAppConfig _config;

		public DefaultAppUrlHandler(IReplayAppConfigManager config)
		{
			// The config object is fetched once here and reused on every StartupUrl read.
			_config = config.Get();
		}

		public readonly string Indexhtml = $@"file:///{Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", @"Content/index.html")}";


		/// <summary>
		/// Each parameter is added only when its config value is not blank; ToString URL-encodes
		/// the values, so a start URL with its own query stays one parameter.
		/// </summary>
		public string StartupUrl {
			get
			{
				var ub = new UriBuilder(Indexhtml);
				var queryCollection = HttpUtility.ParseQueryString(ub.Query);
				if (!_config.StartUrl.IsNullOrWhiteSpace())
				{
					queryCollection["startUrl"] = _config.StartUrl;
				}
				if (!_config.StartupPath.IsNullOrWhiteSpace())
				{
					queryCollection["startupPath"] = _config.StartupPath;
				}
				ub.Query = queryCollection.ToString();
				return ub.ToString();
			}
		}

		public string Intercept(string url)
		{
			return url;
		}
	}
}
