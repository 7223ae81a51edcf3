/*
 * Points the shared app config loading at the remote client settings, stored as remote.json in a
 * SelmeNex folder under the machine-wide common application data directory.
 */
using System;
using System.IO;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteClientConfigManager : AppConfigManager<RemoteClientConfig,IRemoteConfig>, IRemoteClientConfigManager {
        public static string ConfigFilename => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SelmeNex\remote.json");

        public RemoteClientConfigManager() : base(ConfigFilename)
        { }
    }
}
