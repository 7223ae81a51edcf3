using System;
using System.IO;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.Tests
{
    /// <summary>A fresh folder under the temp path, deleted on dispose.</summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selmenex-test-" + Guid.NewGuid().ToString("N"));

        public TempDir() => Directory.CreateDirectory(Path);

        public string File(string relative, string content = "x")
        {
            var full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }

    /// <summary>The app's config store, kept in a test folder.</summary>
    public class TempReplayConfig : AppConfigManager<AppConfig, IReadOnlyAppConfig>, IReplayAppConfigManager
    {
        public TempReplayConfig(string dir) : base("config.json", dir) { }
    }

    /// <summary>The remote config store, kept in a test folder.</summary>
    public class TempRemoteConfig : AppConfigManager<RemoteClientConfig, IRemoteConfig>, IRemoteClientConfigManager
    {
        public TempRemoteConfig(string dir) : base("remote.json", dir) { }
    }
}
