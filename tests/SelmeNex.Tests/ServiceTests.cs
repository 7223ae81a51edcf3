/*
 * Integration tests for the companion service link and the AppServices actions. The service tests
 * start SelmeNexService.exe under mono on a pipe name made for each run, connect a
 * SelmeNexServiceClient and check restart registration, the clean decision and the client's state
 * once the process dies. The AppServices tests run against a RecordingOsServices, which records
 * the process a call would start, or really starts it when asked. StartedProcess.Until and WaitFor
 * return booleans that the tests assert.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SelmeNex.Common.Messaging;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.Tests
{
    public class CompanionServiceTests
    {
        [Fact]
        public async Task The_client_connects_asks_the_service_and_sees_it_go()
        {
            // Eight hex characters of a new GUID give each run its own pipe, so the client cannot
            // reach a service left from another run.
            var pipe = "selmeNexTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var dir = new TempDir())
            using (var service = new StartedProcess("mono", "SelmeNexService.exe " + pipe))
            {
                // The Proper registration calls exist on the concrete client, while connection,
                // events and requests go through the interface.
                var client = new SelmeNexServiceClient(new TempReplayConfig(dir.Path), new ValidServiceMessageProvider(), pipe);
                ISelmeNexServiceClient api = client;
                var disconnected = false;
                api.Disconnected += (s, e) => disconnected = true;
                api.Start();
                Assert.True(StartedProcess.Until(() => api.IsConnected));

                await api.RequestRegistryConfigAsync();
                // Registration reads false before RegisterForRestartProper and true after, through
                // the live service.
                Assert.False(await client.HasRegisteredForRestartProper());
                await client.RegisterForRestartProper();
                Assert.True(await client.HasRegisteredForRestartProper());
                Assert.True(service.WaitFor("Registry features disabled (request #1)"));

                // Killing the process closes the pipe from the far end, so the client must raise
                // Disconnected, drop IsConnected and reject further requests with
                // InvalidOperationException.
                service.Process.Kill();
                Assert.True(StartedProcess.Until(() => disconnected));
                Assert.False(api.IsConnected);
                await Assert.ThrowsAsync<InvalidOperationException>(() => api.RequestRegistryConfigAsync());
                api.Stop();
            }
        }

        [Fact]
        public async Task A_restart_registration_in_the_config_is_read_once_and_stops_one_clean()
        {
            using (var dir = new TempDir())
            {
                var config = new TempReplayConfig(dir.Path);
                config.Modify(c => c.ShouldClean = true);
                // No service listens on this pipe, so the client has only the config to go on.
                var client = new SelmeNexServiceClient(config, new ValidServiceMessageProvider(), "selmeNexNotRunning");
                var app = new AppServices(client, config, new RecordingOsServices());

                Assert.True(app.ShouldClean());
                await client.RegisterForRestart();
                // The two reads differ because the first HasRegisteredForRestart consumes the
                // registration: true once, then false.
                Assert.True(await client.HasRegisteredForRestart());
                Assert.False(await client.HasRegisteredForRestart());
            }
        }

        [Fact]
        public void ShouldClean_asks_the_registration_when_the_service_is_connected()
        {
            var pipe = "selmeNexTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var dir = new TempDir())
            using (new StartedProcess("mono", "SelmeNexService.exe " + pipe))
            {
                var config = new TempReplayConfig(dir.Path);
                // With ShouldCleanSafe also set, the first ShouldClean returns false and the next
                // true, so a safe exit skips exactly one clean.
                config.Modify(c => { c.ShouldClean = true; c.ShouldCleanSafe = true; });
                var client = new SelmeNexServiceClient(config, new ValidServiceMessageProvider(), pipe);
                client.Start(System.Threading.CancellationToken.None);
                Assert.True(StartedProcess.Until(() => client.IsConnected));
                var app = new AppServices(client, config, new RecordingOsServices());

                Assert.False(app.ShouldClean());
                Assert.True(app.ShouldClean());
                client.Stop();
            }
        }
    }

    public class AppServicesTests
    {
        [Fact]
        public void RestartApp_relaunches_the_executable_with_its_arguments_and_is_restart()
        {
            using (var dir = new TempDir())
            {
                var os = new RecordingOsServices();
                // No service client is passed, since RestartApp only needs the config and the OS
                // layer.
                new AppServices(null, new TempReplayConfig(dir.Path), os).RestartApp();
                Assert.Equal(System.Windows.Forms.Application.ExecutablePath, os.Started.FileName);
                // The relaunch keeps --kiosk and appends --is-restart.
                Assert.Equal("--kiosk --is-restart", os.Started.Arguments);
            }
        }

        [Fact]
        public void CleanCache_runs_the_cleaner_which_removes_the_profile_folders()
        {
            // A nested file makes the folder non-empty, so the cleaner has to remove contents and
            // not just an empty directory.
            var profile = Path.Combine(ProfileManager.ProfilesRootDefaultLocation(), "Cache7");
            Directory.CreateDirectory(Path.Combine(profile, "sub"));
            File.WriteAllText(Path.Combine(profile, "sub", "cookie"), "x");
            var cwd = Environment.CurrentDirectory;
            // The current directory is process-wide, so it is pointed at the test assembly folder
            // only for this run and restored in finally.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                // startForReal makes the recording OS launch the cleaner and expose it as Process,
                // so the test can wait up to 30000 ms and require exit code 0.
                var os = new RecordingOsServices(startForReal: true);
                new AppServices(null, null, os).CleanCache();
                Assert.True(os.Process.WaitForExit(30000));
                Assert.Equal(0, os.Process.ExitCode);
                Assert.False(Directory.Exists(profile));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
