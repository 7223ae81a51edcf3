/*
 * Unit tests for the domain services that run without outside processes: the JSON config stores,
 * the generated device identity, password hashing, the app file hash, the URL handlers, expanding
 * a remote code into addresses, HTTP download with progress, and the small remote helpers. Each
 * test class stands alone. Tests that touch the filesystem make a TempDir and dispose it at the
 * end, so files from one test never reach another. A second config object built on the same
 * directory reads what the first wrote, which is how the tests check what a later reader sees.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Tests
{
    /// <summary>
    /// Checks the store's round trip and its failure path. Get on an empty directory writes a
    /// default file, Modify persists changes, and a corrupt file surfaces as an exception that
    /// keeps the parse failure as its inner exception.
    /// </summary>
    public class ConfigStoreTests
    {
        [Fact]
        public void Get_creates_defaults_and_Modify_saves_for_the_next_reader()
        {
            using (var dir = new TempDir())
            {
                var first = new TempReplayConfig(dir.Path);
                // DeviceId is generated with the defaults. Keeping it lets the second reader prove
                // it loaded the saved file rather than making fresh defaults.
                var id = first.Get().DeviceId;
                // Get alone is enough to write the file, before any Modify.
                Assert.True(first.FileExists);

                first.Modify(c => c.StartUrl = "https://start/");

                // A new instance on the same directory starts with nothing loaded, so matching
                // values can only come from the file that Modify wrote.
                var second = new TempReplayConfig(dir.Path).Get();
                Assert.Equal(id, second.DeviceId);
                Assert.Equal("https://start/", second.StartUrl);
            }
        }

        [Fact]
        public void A_broken_file_gives_its_error()
        {
            using (var dir = new TempDir())
            {
                // The remote config reads remote.json from this directory. The content here is
                // deliberately not valid JSON.
                dir.File("remote.json", "{ not json");
                // Assert.Throws matches the exact type, not subclasses, so the store must wrap the
                // parse error in a plain Exception.
                var e = Assert.Throws<Exception>(() => new TempRemoteConfig(dir.Path).Get());
                Assert.Contains("Unable to load app config", e.Message);
                Assert.Contains("Unable to deserialize", e.InnerException.Message);
            }
        }
    }

    public class DeviceIdentityTests
    {
        [Fact]
        public void AppConfig_makes_a_ten_character_id_from_its_alphabet_and_takes_the_machine_name()
        {
            var config = new AppConfig();
            Assert.Equal(10, config.DeviceId.Length);
            Assert.All(config.DeviceId, c => Assert.Contains(c, "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"));
            Assert.Equal(Environment.MachineName, config.DeviceName);
        }
    }

    public class PasswordTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for every test, so each test gets its own
        /// service.
        /// </summary>
        private readonly PasswordService _service = new PasswordService();

        [Fact]
        public void A_pbkdf2_hash_validates_its_password_only()
        {
            var hash = _service.GetHash("secret");
            // GetHash produces the pbkdf2$ format. The case-changed password must fail, so the
            // comparison is case-sensitive.
            Assert.StartsWith("pbkdf2$", hash);
            Assert.True(_service.Validate("secret", hash));
            Assert.False(_service.Validate("Secret", hash));
        }

        [Fact]
        public void A_legacy_md5_hash_still_validates()
        {
            // The older format is the Base64 of an MD5 digest over the UTF-8 password wrapped in
            // underscores, so "secret" is hashed as "_secret_". Validate must still accept hashes
            // stored this way.
            var legacy = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("_secret_")));
            Assert.True(_service.Validate("secret", legacy));
            Assert.False(_service.Validate("other", legacy));
        }

        /// <summary>
        /// Every case must return false rather than throw: a null hash, only one part after the
        /// prefix, parts that are not Base64, and an empty first part.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("pbkdf2$onlyonepart")]
        [InlineData("pbkdf2$!!!$!!!")]
        [InlineData("pbkdf2$$AAAA")]
        public void Malformed_hashes_never_validate(string hash)
        {
            Assert.False(_service.Validate("secret", hash));
        }
    }

    public class AppIntegrityTests
    {
        [Fact]
        public void Only_allowed_files_change_the_app_hash_and_the_stored_value_is_read_back()
        {
            using (var dir = new TempDir())
            {
                dir.File("content/index.html", "<html/>");
                dir.File("SelmeNex.exe", "exe");
                var other = dir.File("notes.txt", "a");
                var calc = new AppCrcCalculator();
                var seen = new System.Collections.Generic.List<string>();

                // The callback receives each file that is included, which lets the test count
                // exactly 2.
                var hash = calc.CalculateCrc(dir.Path, seen.Add);
                Assert.Equal(2, seen.Count);

                File.WriteAllText(other, "b");
                Assert.Equal(hash, calc.CalculateCrc(dir.Path));

                dir.File("content/index.html", "<html>changed</html>");
                Assert.NotEqual(hash, calc.CalculateCrc(dir.Path));

                var stored = dir.File("crc.txt", hash);
                // StoredAppCrcProvider reads a file holding only the hash text and returns that
                // text unchanged.
                Assert.Equal(hash, new StoredAppCrcProvider(stored).GetCrc());
            }
        }
    }

    public class UrlHandlerTests
    {
        [Fact]
        public void RemoteUrlHandler_builds_the_startup_url_and_marks_urls_while_it_exists()
        {
            using (var dir = new TempDir())
            {
                var remote = new TempRemoteConfig(dir.Path);
                var app = new TempReplayConfig(dir.Path);
                var handler = new RemoteUrlHandler(remote, app);
                Assert.Null(handler.StartupUrl);
                // With no remote start URL, StartupUrl is null and Intercept passes URLs through
                // untouched.
                Assert.Equal("https://x/a", handler.Intercept("https://x/a"));

                remote.Modify(c => { c.StartUrl = "https://remote/"; c.StartupPath = "/testplayer2/auth/onetimecode"; });
                Assert.Equal("https://remote/testplayer2/auth/onetimecode", handler.StartupUrl);
                // The marker is appended with & because the URL already has a query. A URL without
                // one gets ?__R, as the remote tests expect for the prepared start page.
                Assert.Equal("https://x/a?b=1&__R", handler.Intercept("https://x/a?b=1"));

                app.Modify(c => c.StartUrl = "https://own/");
                // Once the app config has its own StartUrl, it wins over the remote one and
                // StartupUrl is null again.
                Assert.Null(handler.StartupUrl);
            }
        }

        [Fact]
        public void DefaultAppUrlHandler_points_at_the_local_index_with_the_configured_start()
        {
            using (var dir = new TempDir())
            {
                var app = new TempReplayConfig(dir.Path);
                app.Modify(c => { c.StartUrl = "https://start/?a=b"; c.StartupPath = "/p"; });
                var url = new DefaultAppUrlHandler(app).StartupUrl;
                Assert.StartsWith("file:", url);
                Assert.Contains("Content/index.html?startUrl=https%3a%2f%2fstart%2f%3fa%3db&startupPath=%2fp", url);
            }
        }
    }

    public class RemoteAddressTests
    {
        /// <summary>
        /// A fixed single interface, so the address expansion does not depend on the machine's
        /// network.
        /// </summary>
        private class Loopback : IIPAddressProvider
        {
            public System.Collections.Generic.IEnumerable<IPInfo> CurrentIpV4 => new[] { new IPInfo { IPAddress = "127.0.0.1", Subnet = "255.0.0.0" } };
        }

        [Fact]
        public void A_full_code_gives_its_address_on_every_port()
        {
            var addresses = ReplayToRemoteBuisnessWorkflow.AddressFromRemoteCode("7F000001", new Loopback()).ToArray();
            Assert.Equal(new[] { "443", "4433", "8443", "80", "8080", "8008" }.Select(p => $"https://127.0.0.1:{p}/"), addresses);
        }

        [Fact]
        public void A_short_code_is_completed_from_the_local_network()
        {
            var addresses = ReplayToRemoteBuisnessWorkflow.AddressFromRemoteCode("000001", new Loopback());
            Assert.Contains("https://127.0.0.1:8443/", addresses);
        }

        [Fact]
        public void Host_addresses_are_normalised_to_https_host_and_port()
        {
            // The scheme becomes https, the host is lowercased and the path is dropped. Text that
            // does not parse as a URL comes back unchanged.
            Assert.Equal("https://localhost:8443/", ReplayToRemoteBuisnessWorkflow.NormaliseHostAddress("HTTP://LocalHost:8443/desc.xml"));
            Assert.Equal("not a url", ReplayToRemoteBuisnessWorkflow.NormaliseHostAddress("not a url"));
        }
    }

    public class DownloadTests
    {
        private class Served : HttpMessageHandler
        {
            /// <summary>
            /// Status can be set per test. Every request gets 200000 zero bytes, so a download
            /// yields more than one progress report.
            /// </summary>
            public HttpStatusCode Status = HttpStatusCode.OK;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(Status) { Content = new ByteArrayContent(new byte[200000]) });
            }
        }

        [Fact]
        public async Task SaveAs_writes_the_file_and_reports_progress_to_one()
        {
            using (var dir = new TempDir())
            {
                // The queue is concurrent because SaveAs may report from a thread other than the
                // test's.
                var reports = new System.Collections.Concurrent.ConcurrentQueue<float>();
                // SyncProgress calls back inline, unlike Progress<T>, which posts reports through
                // the captured context and could deliver them after the await returns.
                var progress = new SyncProgress(reports.Enqueue);
                var target = Path.Combine(dir.Path, "pkg.zip");

                await new HttpClient(new Served()).SaveAs("http://127.0.0.1/pkg.zip", target, progress);

                Assert.Equal(200000, new FileInfo(target).Length);
                // The largest report is 1 only once the whole content has been written.
                Assert.Equal(1f, reports.Max());
                Assert.True(reports.Count > 1);
            }
        }

        [Fact]
        public async Task A_failed_download_throws()
        {
            using (var dir = new TempDir())
            {
                var client = new HttpClient(new Served { Status = HttpStatusCode.NotFound });
                // A non-success status makes SaveAs throw HttpRequestException rather than write a
                // file.
                await Assert.ThrowsAsync<HttpRequestException>(() => client.SaveAs("http://127.0.0.1/none", Path.Combine(dir.Path, "x")));
            }
        }

        private class SyncProgress : IProgress<float>
        {
            private readonly Action<float> _report;
            public SyncProgress(Action<float> report) => _report = report;
            public void Report(float value) => _report(value);
        }
    }

    public class RemoteHelpersTests
    {
        [Fact]
        public void ReliableDelivery_tracks_until_untracked_and_refuses_duplicates()
        {
            // Items are keyed by the selector's id. A second Track with the same key throws
            // ArgumentException, and UnTrack returns the removed item.
            var delivery = new ReliableDelivery<Ack>(a => a.id);
            delivery.Track(new Ack { id = "1" });
            Assert.Throws<ArgumentException>(() => delivery.Track(new Ack { id = "1" }));
            Assert.Equal("1", delivery.UnTrack("1").id);
            Assert.Empty(delivery.Tracking);
            // Untracking a key that is no longer tracked throws instead of returning null.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => delivery.UnTrack("1"));
        }

        [Fact]
        public void JsonHolder_shortens_long_values_for_logging()
        {
            var value = new string('a', 50) + new string('b', 200) + new string('c', 50);
            // A 300-character value keeps its first 50 and last 50 characters around "..." and
            // adds the full length. A short value is returned as it is.
            Assert.Equal(new string('a', 50) + "..." + new string('c', 50) + " (Length: 300)", new JsonHolder(value).DebugValue());
            Assert.Equal("short", new JsonHolder("short").DebugValue());
        }

        [Fact]
        public void WindowsIpAddress_lists_the_loopback_address_with_its_mask()
        {
            // Only the loopback entry is checked, since the other interfaces depend on the machine
            // running the test.
            Assert.Contains(new WindowsIpAddress().CurrentIpV4, ip => ip.IPAddress == "127.0.0.1" && ip.Subnet == "255.0.0.0");
        }
    }
}
