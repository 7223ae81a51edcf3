/*
 * Builds the URL the app starts on from the remote configuration and tags intercepted URLs while
 * such a URL exists. Both config managers are read on every call, so edits made elsewhere apply at
 * once.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteUrlHandler : IAppUrlHandler
    {
        private readonly IRemoteClientConfigManager _remoteCfg;
        private readonly IReplayAppConfigManager _replayCfg;

        public RemoteUrlHandler(
            IRemoteClientConfigManager remoteCfg, 
            IReplayAppConfigManager replayCfg)
        {
            _remoteCfg = remoteCfg;
            _replayCfg = replayCfg;
        }

        public string StartupUrl
        {
            get
            {
                IReadOnlyAppConfig replay = _replayCfg.Get();
                IRemoteConfig remote = _remoteCfg.Get();

                // A StartUrl in the replay config takes precedence, and a blank remote part leaves
                // nothing to build.
                if (replay.StartUrl.IsNullOrWhiteSpace() == false ||
                    remote.StartUrl.IsNullOrWhiteSpace() ||
                    remote.StartupPath.IsNullOrWhiteSpace()
                )
                {
                    return null;
                }

                return remote.StartUrl.TrimEnd('/') +
                        "/" + remote.StartupPath.TrimStart('/');
            }
        }

        public string Intercept(string url)
        {
            if (StartupUrl.IsNullOrWhiteSpace() == false)
            {
                // "a?x=1" becomes "a?x=1&__R" and "a" becomes "a?__R".
                return url + ((url.Contains("?") ? "&" : "?") + "__R");
            }

            return url;
        }
    }
}
