/*
 * Tests that build the application's own container through Program.BuildContainer, swapping the
 * replay config, remote config and OS services for temp-folder and recording versions. xUnit makes
 * a new instance per test, so each test gets a fresh folder, container and recording. Dispose
 * releases the container before deleting the folder it used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Example;
using StructureMap;

namespace SelmeNex.Tests
{
    /// <summary>Through the container that the start builds, with test folders and a recording OS.</summary>
    public class StartTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();
        private readonly RecordingOsServices _os = new RecordingOsServices();
        private readonly TempReplayConfig _config;
        private readonly IContainer _container;
        private readonly IAppModuleLoader _loader;

        public StartTests()
        {
            _config = new TempReplayConfig(_dir.Path);
            // Registrations in this callback take the place of the container's defaults for these
            // three interfaces.
            _container = Program.BuildContainer(c =>
            {
                c.For<IReplayAppConfigManager>().Use(_config);
                c.For<IRemoteClientConfigManager>().Use(new TempRemoteConfig(_dir.Path));
                c.For<IOsServices>().Use(_os);
            });
            _loader = _container.GetInstance<IAppModuleLoader>();
        }

        public void Dispose()
        {
            _container.Dispose();
            _dir.Dispose();
        }

        [Fact]
        public void The_loader_loads_shows_and_unloads_the_Remote_module()
        {
            var progress = new List<string>();
            _loader.Load(progress.Add, false, false);
            Assert.Contains("Loading module: Remote", progress);

            var host = _container.GetInstance<HostForm>();
            _loader.Show(host);
            Assert.Same(host, _loader.Host);

            // The unload reports to the console, so output is captured here and the original
            // writer restored even if Unload throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                _loader.Unload(restart: false, safeExit: false);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Unloading Remote", output.ToString());
            // A plain unload with no restart or clean starts no process.
            Assert.Null(_os.Started);
        }

        [Theory]
        [InlineData(true, false, true, "--is-restart")]
        [InlineData(false, true, true, null)]
        [InlineData(false, false, true, "CleanCache.exe")]
        [InlineData(false, false, false, null)]
        public void Unload_restarts_bypasses_the_clean_on_a_safe_exit_or_cleans(bool restart, bool safeExit, bool shouldClean, string started)
        {
            _config.Modify(c => c.ShouldClean = shouldClean);

            _loader.Unload(restart, safeExit);

            // For a restart the second space-separated argument is compared, e.g. "--kiosk
            // --is-restart" gives "--is-restart"; otherwise the started file name, such as
            // "CleanCache.exe".
            Assert.Equal(started, _os.Started == null ? null : restart ? _os.Started.Arguments.Split(' ')[1] : _os.Started.FileName);
            // Unload records the safe-exit flag in the config whatever the other inputs are.
            Assert.Equal(safeExit, _config.Get().ShouldCleanSafe);
        }

        [Fact]
        public void The_lock_status_reaches_the_host_window()
        {
            var host = _container.GetInstance<HostForm>();
            var acks = new List<object>();
            Assert.Equal("Unlocked", host.LockStatus.Text);

            // Locking must reach the host's label and answer through Ack with a status string
            // naming the unlock flag.
            _container.GetInstance<IReplayApp>().LockDownBrowser(new LockDownBrowserMsg { Unlock = false, Ack = acks.Add });

            Assert.Equal("Locked", host.LockStatus.Text);
            Assert.Equal("Lock Down: success (unlock: False)", acks[0]);
        }
    }
}
