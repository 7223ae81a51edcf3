/*
 * Manages numbered profile directories under one root folder. It finds the current profile,
 * exports it to a zip archive, imports an archive into the next numbered directory, reads and
 * writes a JSON device record, and clears profiles. GetProfileDirs rescans the root on every call,
 * parses matching directory names and orders them, so the last one is the current profile and
 * GetNextProfilePath adds one to its index. Export copies files to a temporary directory before
 * zipping and reports progress while honouring cancel and pause tokens. Import drops a leading
 * "cache" folder from each entry and checks that every target path stays inside the new profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Helpers;
using Newtonsoft.Json;

namespace SelmeNex.Domain.Services.Application
{
    public class ProfileManager : IProfileManager
    {
        /// <summary>
        /// The record sits inside the current profile directory, so it follows whichever profile is
        /// currently latest.
        /// </summary>
        private const string DeviceRecordFileName = "__deviceRecord.json";
        private readonly string _profilesRootPath;
        private readonly string _profileDirNamePrefix;
        private readonly Regex _profileIndexRegex;

        public ProfileManager(ProfileManagerSettings settings)
        {
            _profilesRootPath = settings.ProfilesRootPath;
            _profileDirNamePrefix = settings.ProfileDirNamePrefix;
            // With the "Cache" prefix used by Create, names such as "Cache", "cache3" and
            // "CACHE12" match because case is ignored, while "Cache_old" does not. A name with no
            // digits gets index 0.
            _profileIndexRegex = new Regex("^" + _profileDirNamePrefix + @"(?<index>\d+)?$", RegexOptions.IgnoreCase);
        }

        public static string ProfilesRootDefaultLocation()
        {
            var commonAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonAppDataDirectory, @"SelmeNex");
        }

        public static ProfileManager Create()
        {
            var profileRootPath = ProfilesRootDefaultLocation();
            if (!Directory.Exists(profileRootPath))
            {
                // Throws if the returned DirectoryInfo still reports that the directory does not
                // exist.
                if (!Directory.CreateDirectory(profileRootPath).Exists)
                    throw new Exception($"There was a problem trying to create DIR({profileRootPath})");
            }
            // Profiles therefore live at root/Cache, root/Cache1, root/Cache2 and so on.
            return new ProfileManager(new ProfileManagerSettings(
                profileRootPath,
                "Cache",
                new[] { "Cookies", "Cookies-journal" }));
        }

        public string GetCurrentProfilePath()
        {
            var latestProfileDirDesc = GetLatestProfileDirDesc();
            if (latestProfileDirDesc != null)
                return latestProfileDirDesc.Path;

            // When nothing matches yet, this is the same bare-prefix path GetNextProfilePath
            // returns. The first import and the first device record write therefore target one
            // directory.
            return Path.Combine(_profilesRootPath, _profileDirNamePrefix);
        }

        public bool UnlockProfileFiles()
        {
            var result = true;

            // A missing profile counts as success. Below, a file failure sets the result to false
            // but the loop goes on with the remaining files.
            if (!Directory.Exists(GetCurrentProfilePath()))
                return true;

            foreach (var file in Directory.EnumerateFiles(GetCurrentProfilePath(), "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    var attributes = File.GetAttributes(file);
                    // Only the ReadOnly bit is cleared, and attributes are written back only when
                    // that bit was set.
                    var newAttributes = attributes & ~FileAttributes.ReadOnly;
                    if (attributes != newAttributes)
                        File.SetAttributes(file, newAttributes);
                }
                catch
                {
                    result = false;
                }
            }

            return result;
        }

        public void SetProfileDeviceRecord(DeviceRecord deviceRecord)
        {
            var filePath = GetDeviceRecordFilePath();
            var fileInfo = new FileInfo(filePath);
            // The profile directory may not exist yet, for example the bare-prefix path before any
            // import, so it is created first.
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }
            File.WriteAllText(filePath, JsonConvert.SerializeObject(deviceRecord, Formatting.Indented));
        }

        public DeviceRecord GetProfileDeviceRecord()
        {
            var filePath = GetDeviceRecordFilePath();
            if (!File.Exists(filePath))
                return null;
            // Returns null when there is no record file. Invalid JSON throws from the
            // deserializer.
            return JsonConvert.DeserializeObject<DeviceRecord>(File.ReadAllText(filePath));
        }

        public Task ExportAsync(string dstPath, string password, Action<float> onProgress, CancellationToken ct, PauseToken pt)
        {
            // The work runs on a thread-pool thread, and its exceptions surface through the
            // returned task.
            return Task.Run(() => ExportTaskPayload(dstPath, password, onProgress, ct, pt));
        }

        public Task<string> ImportAsync(string srcPath, string password, Action<float> onProgress, CancellationToken ct)
        {
            return Task.Run(() => ImportTaskPayload(srcPath, password, onProgress, ct));
        }

        public bool Clear()
        {
            // The value from Cleaner.CleanDirectory is used as a failure flag. A delete error on
            // the root-level "Visited Links" file also sets it, and true is returned only when
            // neither step failed.
            var failed = Cleaner.CleanDirectory(GetProfileDirs().Select(d => d.Path).ToArray());
            if (File.Exists(_profilesRootPath + "/Visited Links"))
            {
                try
                {
                    File.Delete(_profilesRootPath + "/Visited Links");
                }
                catch (Exception)
                {
                    failed = true;
                }
            }
            return !failed;
        }

        #region Tasks implementations

        private void ExportTaskPayload(string dstPath, string password, Action<float> onProgress, CancellationToken ct, PauseToken pt)
        {
            var srcPath = GetCurrentProfilePath();
            if (!Directory.Exists(srcPath))
                throw new Exception("Directory " + srcPath + " is not exists.");

            // Each export gets its own GUID-named temporary directory. Files are zipped from
            // copies there, not from the profile itself. The finally block removes the directory
            // and ignores errors while doing so.
            var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var zipFile = new ZipFile())
            {
                zipFile.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                zipFile.Password = string.IsNullOrEmpty(password) ? null : password;
                zipFile.SaveProgress += (sender, args) =>
                {
                    // While paused, this blocks. Cancelling during the pause makes Wait throw
                    // OperationCanceledException, and otherwise setting Cancel tells the zip
                    // library to stop saving. The fraction clamps saved entries to the total, so 3
                    // of 12 reports 0.25.
                    pt.WaitWhilePausedAsync().Wait(ct);
                    args.Cancel = ct.IsCancellationRequested;
                    if (args.EntriesTotal > 0)
                        onProgress?.Invoke((float)Math.Min(args.EntriesSaved, args.EntriesTotal) / args.EntriesTotal);
                };
                Directory.CreateDirectory(tempDir);
                try
                {
                    var files = Directory.EnumerateFiles(srcPath, "*.*", SearchOption.AllDirectories);
                    var folders = Directory.GetDirectories(srcPath, "*", SearchOption.AllDirectories);
                    // The folder tree is recreated first so each File.Copy has its target
                    // directory. A relative path is the source path minus srcPath and leading
                    // separators, so root\Cache\Local\Db becomes Local\Db.
                    foreach (var folder in folders)
                        Directory.CreateDirectory(Path.Combine(tempDir, folder.Remove(0, srcPath.Length).TrimStart('\\', '/')));
                    foreach (var file in files)
                    {
                        var tempFile = Path.Combine(tempDir, file.Remove(0, srcPath.Length).TrimStart('\\', '/'));
                        try
                        {
                            // Files that throw UnauthorizedAccessException are left out of the
                            // archive. Any other copy error aborts the export.
                            File.Copy(file, tempFile, overwrite: true);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // ignore this file
                            continue;
                        }
                        // The entry's archive folder is the copy's directory relative to the
                        // temporary directory, so the archive mirrors the profile layout.
                        // Top-level files get an empty folder name.
                        zipFile.AddFile(tempFile, Path.GetDirectoryName(tempFile)?.Substring(tempDir.Length).TrimStart('/', '\\'));
                    }
                    zipFile.Save(dstPath);
                }
                finally
                {
                    try { Directory.Delete(tempDir, true); } catch { }
                }
            }

            // Cancellation is reported as an exception after the save. Full progress is reported
            // only when the export was not cancelled.
            ct.ThrowIfCancellationRequested();
            onProgress?.Invoke(1f);
        }

        private string ImportTaskPayload(string srcPath, string password, Action<float> onProgress, CancellationToken ct)
        {
            if (!File.Exists(srcPath))
                throw new ArgumentException("File " + srcPath + " is not exist.", nameof(srcPath));
            // Checking the password first means a wrong password fails before any profile
            // directory is created.
            if (!ZipFile.CheckZipPassword(srcPath, password))
                throw new ArgumentException("Given password is incorrect.");

            // Import always targets a new directory after the latest one, for example Cache3 when
            // Cache2 is latest. That directory has the highest index, so it becomes the current
            // profile, and its path is returned.
            var dataPath = GetNextProfilePath();
            using (var file = new ZipFile(srcPath))
            {
                file.Password = password;
                foreach (var entry in file)
                {
                    // Each entry name loses a leading "cache" folder and is then resolved under
                    // dataPath. GetPathInsideDirectory throws for any entry that would land
                    // outside it.
                    var path = GetPathInsideDirectory(dataPath, RemoveCacheFolderFromPath(entry.FileName));
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    var dirName = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dirName))
                    {
                        Directory.CreateDirectory(dirName);
                    }

                    // FileMode.Create overwrites a file that already exists at the path.
                    using (var fileStream = new FileStream(path, FileMode.Create))
                    {
                        entry.Extract(fileStream);
                    }
                }
            }

            // The token is checked only once, after every entry has been extracted.
            ct.ThrowIfCancellationRequested();
            onProgress?.Invoke(1f);
            return dataPath;
        }

        #endregion Tasks implementations

        private static string GetPathInsideDirectory(string baseDir, string relativePath)
        {
            // Trailing separators are trimmed so the base compares consistently. A path passes
            // only if it equals the base or starts with the base plus a separator, ignoring case.
            // That stops a sibling from passing: with base C:\p\Cache1, "..\Cache10\x" resolves to
            // C:\p\Cache10\x and throws.
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            var trimmedFullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(trimmedFullPath, basePath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Archive entry " + relativePath + " points outside of the profile directory.");
            return fullPath;
        }

        private string RemoveCacheFolderFromPath(string filename)
        {
            // Zip entry names use "/", so "Cache/Default/Cookies" becomes "Default/Cookies". A
            // bare "cache" becomes an empty string, which resolves to the base directory itself.
            var tree = filename.Split('/');
            if (tree[0].Equals("cache", StringComparison.OrdinalIgnoreCase))
            {
                return string.Join("/", tree.Skip(1).ToArray());
            }
            return filename;
        }

        private string GetNextProfilePath()
        {
            var latestProfile = GetLatestProfileDirDesc();
            if (latestProfile != null)
                return Path.Combine(_profilesRootPath, $"{_profileDirNamePrefix}{latestProfile.Index + 1}");

            return Path.Combine(_profilesRootPath, _profileDirNamePrefix);
        }

        private ProfileDirDesc GetLatestProfileDirDesc()
        {
            return GetProfileDirs().LastOrDefault();
        }

        private IEnumerable<ProfileDirDesc> GetProfileDirs()
        {
            if (!Directory.Exists(_profilesRootPath))
                return Enumerable.Empty<ProfileDirDesc>();

            // Directories whose names do not match are dropped here. Results sort by index, then
            // by name ignoring case, so "Cache" (index 0) comes first.
            return Directory
                .EnumerateDirectories(_profilesRootPath, "*.*", SearchOption.TopDirectoryOnly)
                .Select(path =>
                {
                    var dirName = Path.GetFileName(path);
                    if (string.IsNullOrEmpty(dirName))
                        return null;

                    var match = _profileIndexRegex.Match(dirName);
                    if (!match.Success)
                        return null;

                    var indexTxt = match.Groups["index"].Value;
                    var index = 0;

                    // Digits too large for int, such as 99999999999, fail TryParse and the
                    // directory is skipped.
                    if (!string.IsNullOrEmpty(indexTxt) && !int.TryParse(indexTxt, out index))
                        return null;

                    return new ProfileDirDesc(path: path, dirName: dirName, index: index);
                })
                .Where(d => d != null)
                .OrderBy(d => d.Index)
                .ThenBy(d => d.DirName, StringComparer.OrdinalIgnoreCase);
        }

        private string GetDeviceRecordFilePath()
        {
            return Path.Combine(GetCurrentProfilePath(), DeviceRecordFileName);
        }
        /// <summary>
        /// Holds a matched directory's full path, name and parsed index, and is read only.
        /// </summary>
        private class ProfileDirDesc
        {
            public ProfileDirDesc(string path, string dirName, int index)
            {
                Path = path;
                DirName = dirName;
                Index = index;
            }

            public string Path { get; }

            public string DirName { get; }

            public int Index { get; }
        }
    }
}
