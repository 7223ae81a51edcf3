/*
 * End-to-end tests of the remote client. Each test starts the node remote server and builds the
 * program's container with temporary app and remote configs and recording OS services. It then
 * loads the modules and shows the host window. Tests drive the server by typing commands into it
 * and wait on the connection status or on lines in the server's output. The constructor clears
 * profiles and the backup package files and unsets SSDP_ENDPOINT, since these live outside the
 * temp directory and would otherwise carry state between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Example;
using StructureMap;

namespace SelmeNex.Tests
{
    /// <summary>
    /// The start's container and host window against the remote stand-in (stubs/remote) on
    /// https://localhost:8443 and SSDP on 127.0.0.1:1900, each test with its own stand-in and configs.
    /// </summary>
    public class RemoteTests : IDisposable
    {
        private static readonly string StandIn = Path.Combine(StartedProcess.Stubs, "remote");
        private readonly TempDir _dir = new TempDir();
        /// <summary>
        /// Disposed front to back. The unload and the container are inserted at the front, so they
        /// go down before the server process, which was added first.
        /// </summary>
        private readonly List<IDisposable> _started = new List<IDisposable>();
        private readonly TempRemoteConfig _remoteConfig;
        private readonly TempReplayConfig _appConfig;
        private StartedProcess _remote;
        private IContainer _container;
        /// <summary>
        /// Written by the Status subscription and polled by Reaches.
        /// </summary>
        private RemoteConnectionStatus _status;

        public RemoteTests()
        {
            _remoteConfig = new TempRemoteConfig(_dir.Path);
            _appConfig = new TempReplayConfig(_dir.Path);
            Environment.SetEnvironmentVariable("SSDP_ENDPOINT", null);
            ProfileManager.Create().Clear();
            File.Delete(ReplayApp.BackupPackageFilename);
            File.Delete(ReplayApp.BackupPackageCfg);
            StartRemote();
        }

        public void Dispose()
        {
            _started.ForEach(d => d.Dispose());
            _dir.Dispose();
        }

        private void StartRemote()
        {
            // Also called again after a stop, to bring up a fresh server in the same directory.
            _remote = new StartedProcess("node", "server.js", StandIn);
            _started.Add(_remote);
            Assert.True(_remote.WaitFor("listening"));
        }

        /// <summary>Builds the start's container, loads the modules and shows the host window.</summary>
        private HostForm Start(bool shouldClean = false)
        {
            _container = Program.BuildContainer(c =>
            {
                // These registrations replace the program's own, so configs and OS calls stay
                // inside the test.
                c.For<IReplayAppConfigManager>().Use(_appConfig);
                c.For<IRemoteClientConfigManager>().Use(_remoteConfig);
                c.For<IOsServices>().Use(new RecordingOsServices());
            });
            _started.Insert(0, _container);
            var loader = _container.GetInstance<IAppModuleLoader>();
            // Registered for disposal, so a failing test still unloads its modules.
            _started.Insert(0, System.Reactive.Disposables.Disposable.Create(() => loader.Unload(false, false)));
            // Only shouldClean varies between tests; a cleaning start restores the backed-up
            // package.
            loader.Load(_ => { }, false, shouldClean);
            // Subscribed before the host is shown, so _status records every status from the
            // connection that follows.
            _container.GetInstance<IRemoteClient>().Status.Subscribe(s => _status = s);
            var host = _container.GetInstance<HostForm>();
            loader.Show(host);
            return host;
        }

        private void Reaches(RemoteConnectionStatus status, int seconds = 30)
        {
            // The failure message shows the last status seen, which is usually the quickest clue.
            Assert.True(StartedProcess.Until(() => _status == status, seconds), $"status {_status}, expected {status}");
        }

        private HostForm Paired()
        {
            var host = Start();
            Reaches(RemoteConnectionStatus.UnPaired);
            // "accept" makes the server accept the pending pairing.
            _remote.Type("accept");
            Reaches(RemoteConnectionStatus.Paired);
            return host;
        }

        [Fact]
        public void Discovery_finds_the_remote_over_SSDP_and_asks_to_pair()
        {
            Start();
            Reaches(RemoteConnectionStatus.UnPaired);
            Assert.True(_remote.WaitFor("SSDP search from 127.0.0.1"));
            // The advertisement must carry the DeviceId from this test's app config.
            Assert.True(_remote.WaitFor("Advertise: {\"deviceId\":\"" + _appConfig.Get().DeviceId));
        }

        [Fact]
        public void A_remote_code_typed_in_the_host_window_connects_to_it()
        {
            // Discovery is pointed at a port the server does not listen on, so only the typed code
            // can find it.
            Environment.SetEnvironmentVariable("SSDP_ENDPOINT", "127.0.0.1:1901");
            var host = Start();
            host.Show();
            host.RemoteCode.Text = "7F000001";
            host.Connect.PerformClick();
            Reaches(RemoteConnectionStatus.UnPaired);
            Assert.DoesNotContain(_remote.Output, line => line.Contains("SSDP"));
        }

        [Fact]
        public void An_accepted_pairing_is_stored_and_a_rejected_one_forgotten()
        {
            Paired();
            Assert.True(_remote.WaitFor("ACK replay.pairing.accepted: [\"Paired. Ready for Provisioning\"]"));
            Assert.True(_remoteConfig.Get().IsParied);
            Assert.Equal("https://localhost:8443/", _remoteConfig.Get().RemoteUrl);

            _remote.Type("reject");
            Reaches(RemoteConnectionStatus.Disconnected);
            // For six seconds after a rejection, no second advertisement may appear, so the client
            // neither rediscovers nor re-pairs.
            Assert.False(StartedProcess.Until(() => _remote.Output.Count(l => l.StartsWith("Advertise:")) > 1, 6));
            Assert.Equal(RemoteConnectionStatus.Disconnected, _status);
            Assert.False(_remoteConfig.Get().IsParied);
            Assert.Null(_remoteConfig.Get().RemoteUrl);
        }

        [Fact]
        public void Preparation_imports_the_package_navigates_and_reports_failures()
        {
            var host = Paired();

            _remote.Type("prepare");
            Reaches(RemoteConnectionStatus.Prepared);
            Assert.True(_remote.WaitFor("ACK replay.preparation.payload: [\"Prepared with https://localhost:8443/start\"]"));
            // Navigation goes through the URL handler, which appends the ?__R marker.
            Assert.Equal("URL: https://localhost:8443/start?__R", host.Address.Text);
            Assert.Equal("test-1", _remoteConfig.Get().PreparedWith);
            // The package's Cookies file lands in the current profile, and the package is kept as
            // the backup with id test-1.
            Assert.True(File.Exists(Path.Combine(ProfileManager.Create().GetCurrentProfilePath(), "Cookies")));
            Assert.Equal("test-1", ReplayAppBackup().Id);

            _remote.Type("prepare missing.zip");
            // The HTTP failure text is sent back in the ACK, the status drops back to Paired, and
            // PreparedWith is cleared.
            Assert.True(_remote.WaitFor("[\"Failed to prepare: Response status code does not indicate success: 404 (Not Found).\"]"));
            Reaches(RemoteConnectionStatus.Paired);
            Assert.Null(_remoteConfig.Get().PreparedWith);

            // The extra argument is a wrong archive password, which must also fail and leave
            // nothing prepared.
            _remote.Type("prepare test.zip not-the-password");
            Assert.True(_remote.WaitFor("ACK replay.preparation.payload: [\"Failed to prepare: "));
            Assert.Null(_remoteConfig.Get().PreparedWith);
        }

        private TestPackage ReplayAppBackup() => _container.GetInstance<IReplayApp>().GetBackupTestPackage();

        [Fact]
        public void Lock_and_unlock_reach_the_host_and_are_acknowledged()
        {
            var host = Paired();
            _remote.Type("lock");
            Assert.True(_remote.WaitFor("ACK replay.control.lockdown: [\"Lock Down: success (unlock: False)\"]"));
            // LockStatus is the host window's label, so the command must reach the UI.
            Assert.Equal("Locked", host.LockStatus.Text);
            _remote.Type("unlock");
            Assert.True(_remote.WaitFor("ACK replay.control.lockdown: [\"Lock Down: success (unlock: True)\"]"));
            Assert.Equal("Unlocked", host.LockStatus.Text);
        }

        [Fact]
        public void Secondary_remote_info_is_stored_and_a_promoted_one_becomes_the_remote()
        {
            Paired();
            _remote.Type("secondary 127.0.0.1");
            Assert.True(_remote.WaitFor("ACK secondary.remote.info: [\"Secondary Remote info received (ip: 127.0.0.1)\"]"));
            // The secondary remote is stored as the bare IP that was sent.
            Assert.Equal("127.0.0.1", _remoteConfig.Get().SecondaryRemoteUrl);

            // The remote URL is moved elsewhere first, so the expected localhost value can only
            // come from handling the promotion.
            _remoteConfig.Modify(c => c.RemoteUrl = "https://elsewhere:8443/");
            _remote.Type("secondary 127.0.0.1 promoted");
            Assert.True(StartedProcess.Until(() => _remoteConfig.Get().SecondaryRemoteUrl == null));
            Assert.Equal("https://localhost:8443/", _remoteConfig.Get().RemoteUrl);
        }

        [Fact]
        public void Unpair_from_the_remote_forgets_it()
        {
            Paired();
            _remote.Type("unpair");
            Reaches(RemoteConnectionStatus.Disconnected);
            Assert.False(_remoteConfig.Get().IsParied);
            Assert.Null(_remoteConfig.Get().RemoteUrl);
        }

        [Fact]
        public void A_stopped_and_restarted_remote_is_found_again()
        {
            Paired();
            _remote.Dispose();
            StartRemote();
            // Up to 90 seconds for the client to advertise to the new server, which must then see
            // it as unpaired.
            Assert.True(_remote.WaitFor("Advertise", 90));
            Reaches(RemoteConnectionStatus.UnPaired);
        }

        [Fact]
        public void A_cleaning_start_restores_the_backed_up_package_and_the_remote_finds_it_prepared()
        {
            Paired();
            _remote.Type("prepare");
            Reaches(RemoteConnectionStatus.Prepared);
            // Unloading and clearing the profile first means the Cookies file can only come from
            // the restored backup.
            _container.GetInstance<IAppModuleLoader>().Unload(false, false);
            ProfileManager.Create().Clear();

            Start(shouldClean: true);

            Assert.True(File.Exists(Path.Combine(ProfileManager.Create().GetCurrentProfilePath(), "Cookies")));
            Assert.Equal("test-1", _remoteConfig.Get().PreparedWith);
            Reaches(RemoteConnectionStatus.Prepared);
            // The server logs "-> true" when its check finds the client prepared.
            Assert.True(_remote.WaitFor("-> true"));
        }
    }
}
