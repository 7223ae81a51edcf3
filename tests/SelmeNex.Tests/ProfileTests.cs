/*
 * Tests ProfileManager against a temporary root whose profile folder is named Cache. xUnit
 * constructs the class for each test and calls Dispose after it, so every test gets a fresh root.
 * Exporting zips the current profile with a password, and importing unpacks into the next numbered
 * folder and makes that the current profile. The Zip helper builds password-protected DotNetZip
 * archives by hand, so import can be fed chosen entry names, including paths that climb out of the
 * target.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using SelmeNex.Domain.Services.Application.Helpers;

namespace SelmeNex.Tests
{
    public class ProfileTests : IDisposable
    {
        private readonly TempDir _root = new TempDir();
        private readonly ProfileManager _profiles;

        public ProfileTests()
        {
            // Every profile path asserted below is built from this root and the base name Cache.
            _profiles = new ProfileManager(new ProfileManagerSettings(_root.Path, "Cache", null));
        }

        public void Dispose() => _root.Dispose();

        /// <summary>
        /// Each entry's content is "data of " followed by its name. The archive password "pw"
        /// matches what the import tests pass.
        /// </summary>
        private string Zip(params string[] entries)
        {
            var path = Path.Combine(_root.Path, Guid.NewGuid() + ".zip");
            using (var zip = new ZipFile { Password = "pw" })
            {
                foreach (var entry in entries)
                    zip.AddEntry(entry, "data of " + entry);
                zip.Save(path);
            }
            return path;
        }

        [Fact]
        public async Task Export_and_import_move_the_profile_into_the_next_folder()
        {
            _root.File("Cache/a.txt", "A");
            _root.File("Cache/sub/b.txt", "B");
            // The record must still read ID1 after the current profile has moved to the imported
            // folder.
            _profiles.SetProfileDeviceRecord(new DeviceRecord("ID1", "Name"));
            var zip = Path.Combine(_root.Path, "export.zip");
            float last = 0;

            // Exporting twice to the same path means the second export must replace an existing
            // archive. The first call also shows that a null progress callback is accepted.
            await _profiles.ExportAsync(zip, "pw", null, CancellationToken.None, default(PauseToken));
            await _profiles.ExportAsync(zip, "pw", p => last = p, CancellationToken.None, default(PauseToken));
            var imported = await _profiles.ImportAsync(zip, "pw", null, CancellationToken.None);

            Assert.Equal(1f, last);
            // Cache is current, so the import lands in Cache1 and becomes the current profile.
            Assert.Equal(Path.Combine(_root.Path, "Cache1"), imported);
            Assert.Equal(imported, _profiles.GetCurrentProfilePath());
            Assert.Equal("B", File.ReadAllText(Path.Combine(imported, "sub", "b.txt")));
            Assert.Equal("ID1", _profiles.GetProfileDeviceRecord().Id);
        }

        [Fact]
        public async Task Import_refuses_a_wrong_password_and_entries_pointing_outside()
        {
            // A wrong password gives ArgumentException. An entry named ../evil.txt gives
            // InvalidDataException instead of being written.
            await Assert.ThrowsAsync<ArgumentException>(() => _profiles.ImportAsync(Zip("a.txt"), "wrong", null, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => _profiles.ImportAsync(Zip("../evil.txt"), "pw", null, CancellationToken.None));
            // Resolved against the import folder, ../evil.txt would land directly in the root, so
            // its absence shows nothing was written outside.
            Assert.False(File.Exists(Path.Combine(_root.Path, "evil.txt")));
        }

        [Fact]
        public async Task Import_drops_a_leading_cache_folder()
        {
            // A leading Cache/ is stripped, so Cache/Cookies arrives as Cookies, while other/x
            // keeps its folder.
            var imported = await _profiles.ImportAsync(Zip("Cache/Cookies", "other/x"), "pw", null, CancellationToken.None);
            Assert.True(File.Exists(Path.Combine(imported, "Cookies")));
            Assert.True(File.Exists(Path.Combine(imported, "other", "x")));
        }

        [Fact]
        public async Task Export_waits_while_paused_and_stops_when_cancelled()
        {
            _root.File("Cache/a.txt");
            var pause = new PauseTokenSource();
            pause.Pause();
            var export = _profiles.ExportAsync(Path.Combine(_root.Path, "p.zip"), "pw", null, CancellationToken.None, pause.Token);
            // Half a second with the token paused must not be enough for a one-file export to
            // finish.
            await Task.Delay(500);
            Assert.False(export.IsCompleted);
            pause.Resume();
            await export;

            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                _profiles.ExportAsync(Path.Combine(_root.Path, "c.zip"), "pw", null, cancelled.Token, default(PauseToken)));
        }

        [Fact]
        public void Unlock_clears_read_only_files_and_Clear_removes_the_profiles()
        {
            // Cache2 is treated as a profile folder by both Unlock and Clear, which return true
            // when they succeed.
            var file = _root.File("Cache2/locked.txt");
            _root.File("Cache/old.txt");
            File.SetAttributes(file, FileAttributes.ReadOnly);

            Assert.True(_profiles.UnlockProfileFiles());
            Assert.False(File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly));

            Assert.True(_profiles.Clear());
            Assert.False(Directory.Exists(Path.Combine(_root.Path, "Cache2")));
            Assert.False(Directory.Exists(Path.Combine(_root.Path, "Cache")));
        }

        [Fact]
        public void Cleaner_reports_no_error_when_everything_is_deleted()
        {
            _root.File("x/y/z.txt");
            // False means no error: x is removed completely, and a path that does not exist does
            // not count as a failure.
            Assert.False(Cleaner.CleanDirectory(Path.Combine(_root.Path, "x"), Path.Combine(_root.Path, "missing")));
            Assert.False(Directory.Exists(Path.Combine(_root.Path, "x")));
        }
    }
}
