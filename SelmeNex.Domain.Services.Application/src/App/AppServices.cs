/*
 * Performs process-level actions: restarting the app with its original arguments, launching a
 * hidden cache cleaner, and deciding whether a clean is due. Process work goes through
 * IOsServices, and the decision combines the config flag with the service's restart registration.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class AppServices : IAppServices
    {
        private readonly ISelmeNexServiceClient _replayServer;
        private readonly IReplayAppConfigManager _config;
        private readonly IOsServices _osServices;

        public AppServices(ISelmeNexServiceClient replayServer, IReplayAppConfigManager config,
            IOsServices osServices)
        {
            _replayServer = replayServer;
            _config = config;
            _osServices = osServices;
        }

        public void RestartApp()
        {
            var process = _osServices.GetCurrentProcess();
            
            // Reuses and modifies the StartInfo object of the current process rather than building
            // a new one.
            var startInfo = process.StartInfo;
            startInfo.FileName = System.Windows.Forms.Application.ExecutablePath;
            // Skip(1) drops the executable path, which comes first in the argument list. Any
            // argument containing a space is quoted, so C:\My Files becomes "C:\My Files".
            var args = _osServices.GetCurrentProcessCommandLineArgs().Skip(1).Concat(new[] { "--is-restart" });
            startInfo.Arguments = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            
            // Looks up a non-public WinForms method by reflection before the new process starts;
            // if the method is not found, ?. skips the call.
            typeof(System.Windows.Forms.Application).GetMethod("ExitInternal", BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null);

            _osServices.Run(startInfo);
        }
        
        public void CleanCache()
        {
            var process = _osServices.GetCurrentProcess();
            
            var startInfo = process.StartInfo;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startInfo.FileName = "CleanCache.exe";
            _osServices.Run(startInfo);
        }

        public bool ShouldClean()
        {
            // When not connected, logs and falls back to the config flag alone.
            if (!_replayServer.IsConnected)
            {
                Logger.LogError("Connect to the replay service before calling ShouldClean()");
                return _config.Get().ShouldClean;
            }
            
            // Blocks on the service call. A clean is due only if the config requests it and no
            // restart registration is reported.
            return !_replayServer.HasRegisteredForRestart().Result && _config.Get().ShouldClean;
        }
    }
}
