/*
 * Prepares the replay browser from a test package, records pairing with a remote and keeps a
 * backup of the last prepared package. PrepareWith fetches the package zip from disk or from the
 * paired remote, imports it into the browser profile, copies it to the backup location, stores the
 * start URL and package id in the remote config, then navigates to the start URL. Clean, UnPair
 * and RemoveBackupPackage clear those config fields and files, and Clean can re-prepare from the
 * backup. Pairing, lock-down and secondary-remote messages update config or push addresses into
 * the workflow's user-specified address stream.
 */
using SelmeNex.Common;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class ReplayApp : IReplayApp
    {
        /// <summary>
        /// Under CommonApplicationData, so the folder is shared by every user of the machine.
        /// </summary>
        public static string AppWorkingDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelmeNex");

        public static string BackupPackageFilename => Path.Combine(AppWorkingDirectory, "ReplayBasePackage.zip");

        /// <summary>
        /// The backup's metadata sits beside the zip, with the same name and a .json extension.
        /// </summary>
        public static string BackupPackageCfg => BackupPackageFilename.Replace(".zip", ".json");

        public static string AppPreparationDirectory => Path.Combine(AppWorkingDirectory, "PreparationTemp");

        private readonly IProfileManager _cefProfile;
        private readonly IReplayBrowser _browser;
        private readonly IRemoteConfig _cfg;
        /// <summary>
        /// Holds only the latest event service, so a later subscriber gets the current remote
        /// channel.
        /// </summary>
        private readonly ReplaySubject<IEventService> _remoteMessages = new ReplaySubject<IEventService>(1);
        private readonly HttpClient _http;
        private readonly ILockedDownBrowserService _lockedDownBrowserService;
        private readonly IReplayAppConfigManager _replayCfgManager;
        private readonly IRemoteClientConfigManager _remoteCfgManager;

        public ReplayApp(
            IProfileManager cefProfile,
            IReplayBrowser browser,
            HttpClient http,
            ILockedDownBrowserService lockedDownBrowserService,
            IReplayAppConfigManager replayCfgManager,
            IRemoteClientConfigManager remoteCfgManager)
        {
            _cefProfile = cefProfile;
            _browser = browser;
            // Read once here; RemoteUrl for logs and downloads is taken from this object.
            _cfg = remoteCfgManager.Get();
            _http = http;
            _lockedDownBrowserService = lockedDownBrowserService;
            _replayCfgManager = replayCfgManager;
            _remoteCfgManager = remoteCfgManager;
        }

        public Task<bool> PrepareWith(TestPackage package)
        {
            if (package.TestPackageUrl.IsNullOrWhiteSpace())
            {
                // Fails before any config change, so the current preparation stays recorded.
                return Task.FromException<bool>(new Exception("Remote has not sent a Test Package Url"));
            }

            return Rxn.Create<bool>((o) =>
            {

                CancellationTokenSource cancel = new CancellationTokenSource();
                // If the Id equals PreparedWith, the sequence emits true and completes without
                // touching files or navigating; the continuation below still reports success.
                if (package.Id == _remoteCfgManager.Get().PreparedWith)
                {
                    // in this case we don't need to do any work
                    // the testpackage is already prepared

                    o.OnNext(true);
                    o.OnCompleted();
                    return Disposable.Empty;
                }

                // Cleared before any work, so a failure part way leaves no stale start URL or
                // prepared id; the fields are set again only after the import succeeds.
                _remoteCfgManager.Modify(cfg =>
                {
                    cfg.StartUrl = null;
                    cfg.StartupPath = null;
                    cfg.PreparedWith = null;
                });

                // unpackage
                FetchFromUrlOrDisk(package.TestPackageUrl)
                .SelectMany(tempFile =>
                {
                    Logger.LogInfo("Extracting testpackage", _cfg.RemoteUrl);

                    // Result is read inside ContinueWith, so a failed import turns into an error
                    // of this sequence.
                    return _cefProfile.ImportAsync(
                        tempFile, package.Password, (p) => { }, cancel.Token)
                        .ContinueWith(t => new { cachePath = t.Result, tempFile = tempFile });
                })
                .Select(result =>
                {
                    Logger.LogInfo("Import finished to " + result.cachePath, _cfg.RemoteUrl);

                    // The backup is taken before the temp zip is deleted, because it copies that
                    // file.
                    BackupTestPackage(package, result.tempFile);

                    // Local zips are kept, including the backup zip itself when Clean re-prepares
                    // from it.
                    if (IsLocalTestPackage(package.TestPackageUrl) == false)
                    {
                        // delete zip as it a temp file
                        File.Delete(result.tempFile);
                    }

                    _remoteCfgManager.Modify(cfg =>
                    {
                        // RemoteUrlHandler joins this fixed path to StartUrl to form the startup
                        // URL.
                        cfg.StartupPath = "/testplayer2/auth/onetimecode";
                        cfg.StartUrl = package.StartUrl;
                        cfg.PreparedWith = package.Id;
                    });

                    _replayCfgManager.Modify(cfg =>
                    {
                        cfg.ShouldClean = package.ShouldClean;
                    });

                    return true;
                })
                .Do(_ =>
                {
                    Logger.LogInfo($"Restarting replay with the correct profile", _cfg.RemoteUrl);
                    // Restart
                    NavigateTo(package.StartUrl);
                })
                .Subscribe(o);

                // Disposing the subscription cancels an import still running.
                return Disposable.Create(() => { cancel.Cancel(); });
            })
            .ToTask()
            .ContinueWith((result =>
            {
                // A faulted or canceled preparation yields false instead of an exception, so
                // callers get a result either way.
                bool preparedOk = !result.IsFaulted && !result.IsCanceled;

                package.ReportProgress(preparedOk
                    ? Logger.LogInfo($"Prepared with {package.StartUrl}")
                    : Logger.LogError("Failed to prepare", result.Exception));

                return preparedOk;
            }));
        }

        /// <summary>
        /// Treats a second character of ':' as a drive path, e.g. "C:\p.zip", and an existing file
        /// at a rooted path, such as the backup package where paths have no drive, as local.
        /// </summary>
        private bool IsLocalTestPackage(string packageUrl)
        {
            // For example, "/tp/1.zip" is rooted but counts as local only if that file exists;
            // otherwise it is downloaded from the remote.
            return packageUrl.Skip(1).Take(1).FirstOrDefault() == ':' || (Path.IsPathRooted(packageUrl) && File.Exists(packageUrl));
        }

        private IObservable<string> FetchFromUrlOrDisk(string testPackageUrl)
        {
            CancellationTokenSource cancel = new CancellationTokenSource();

            if (IsLocalTestPackage(testPackageUrl))
            {
                return Observable.Return(testPackageUrl);
            }

            // Only remote downloads discard the existing backup zip, its JSON and the prepared
            // config fields first.
            RemoveBackupPackage();

            // download
            if (_cfg.RemoteUrl.IsNullOrWhiteSpace())
            {
                // Throw keeps the error inside the sequence, so PrepareWith ends with false.
                return Observable.Throw<string>(
                    new Exception("Connect to remote and pair before preparing"));
            }

            string toWorkingDir = GetOrCreateWorkingDir(AppPreparationDirectory);

            // A GUID name with no extension keeps each download's file unique.
            string tempFile = Path.Combine(toWorkingDir, Guid.NewGuid().ToString());
            string packageUrl = string.Join("/", _cfg.RemoteUrl.TrimEnd('/'), testPackageUrl.TrimStart('/'));

            Logger.LogInfo($"Downloading testpackage from {packageUrl} to {tempFile}", _cfg.RemoteUrl);

            return _http.SaveAs(packageUrl, tempFile, null, cancel.Token)
                .ToObservable()
                .Do(_ =>
                {
                    var config = _replayCfgManager.Get();
                    // This request's task is not awaited, so the sequence goes on without its
                    // result.
                    _http.GetAsync(packageUrl + "?downloadedBy=" + config.DeviceId);
                })
                .Select(_ => tempFile);
        }

        private string GetOrCreateWorkingDir(params string[] folders)
        {
            string dir = Path.Combine(folders);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);

            return dir;
        }

        public Task<bool> NavigateTo(string url)
        {
            // With no browser nothing happens; the result is always true.
            _browser?.NavigateTo(url, true);

            return Task.FromResult(true);
        }

        public void SetupRemoteChannel(IEventService remoteEvents)
        {
            _remoteMessages.OnNext(remoteEvents);
        }

        public void UnPair()
        {
            _remoteCfgManager.Modify(cfg =>
            {
                // Clears pairing only; RemoveBackupPackage below clears the prepared fields.
                cfg.IsParied = false;
                cfg.LastPairedDate = null;
                cfg.RemoteUrl = null;
                cfg.SecondaryRemoteUrl = null;
            });

            RemoveBackupPackage();

            _browser?.NavigateTo(string.Empty, false);
        }

        public void Clean(bool restoreBackupOnClean = true)
        {
            Logger.LogInfo("Cleaning");

            _remoteCfgManager.Modify(cfg =>
            {
                cfg.PreparedWith = null;
                cfg.StartUrl = null;
                cfg.StartupPath = null;
            });

            // Removes temporary downloads from the preparation folder.
            Cleaner.CleanDirectory(AppPreparationDirectory);

            if (restoreBackupOnClean == false)
            {
                return;
            }

            TestPackage backup = GetBackupTestPackage();
            if (backup != null)
            {
                // PreparedWith was just cleared, so the id check can't short-circuit; the backup's
                // path is local, so the zip is imported again without a download or deletion. The
                // call blocks until preparation ends.
                PrepareWith(backup).WaitR();
            }
        }

        public void Pair(string remoteUrl)
        {
            _remoteCfgManager.Modify(cfg =>
            {
                // A null URL, or one equal to the stored non-blank URL, leaves pairing and its
                // date unchanged.
                if ((cfg.RemoteUrl.IsNullOrWhiteSpace() == false && remoteUrl == cfg.RemoteUrl) || remoteUrl == null)
                {
                    return;
                }

                cfg.IsParied = true;
                cfg.LastPairedDate = DateTime.Now;
                cfg.RemoteUrl = remoteUrl;
            });
        }

        public Task<bool> LockDownBrowser(LockDownBrowserMsg msg)
        {
            try
            {
                // The status is the negation of Unlock, so Unlock=true passes false.
                _lockedDownBrowserService.SetStatus(new LockDownStatus(!msg.Unlock));
                msg.Ack($"Lock Down: success (unlock: {msg.Unlock})");

                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                msg.Ack("Lock Down: error (" + e.Message + ")");
                // The error is acknowledged first, then rethrown synchronously to the caller
                // instead of returned as a faulted task.
                throw;
            }
        }

        public Task<bool> SecondaryRemoteInfo(SecondaryRemoteInfoMsg msg, string host)
        {
            _remoteCfgManager.Modify(cfg =>
            {
                if (msg.IsPromoted)
                {
                    // A promoted secondary becomes the primary through the host it came from, and
                    // the secondary slot is emptied.
                    cfg.RemoteUrl = host;
                    cfg.SecondaryRemoteUrl = null;

                    return;
                }

                cfg.SecondaryRemoteUrl = msg.IpAddress;
            });

            if (msg.IpAddress.IsNullOrWhiteSpace())
            {
                // A blank IP still updates config but adds no address and sends no Ack.
                return Task.FromResult(true);
            }

            try
            {
                AddSecondaryRemoteInfo(msg.IpAddress);
                msg.Ack($"Secondary Remote info received (ip: {msg.IpAddress})");

                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                msg.Ack("Secondary Remote info: error (" + e.Message + ")");
                throw;
            }
        }

        public void AddSecondaryRemoteInfo(string ipAddress)
        {
            // Each formatted address is pushed separately, so one raw value can yield several
            // discovery candidates.
            foreach (var addr in ReplayToRemoteBuisnessWorkflow.FormatRawIpAddress(ipAddress))
            {
                ReplayToRemoteBuisnessWorkflow.UserSpecifiedAddresses.OnNext(new RemoteDeviceInfo
                {
                    Address = addr
                });
            }
        }

        public void BackupTestPackage(TestPackage package, string preparationZip)
        {
            // The copy points at BackupPackageFilename instead of the source URL, so a restore
            // reads the local zip.
            TestPackage zipToBackup = new TestPackage
                (package.Id, BackupPackageFilename, package.Password, package.StartUrl, package.ShouldClean, package.ReportProgress);

            File.WriteAllText(BackupPackageCfg, zipToBackup.ToJson());
            // When preparing from the backup itself, source and target are the same path, so no
            // copy is made.
            if (preparationZip != BackupPackageFilename)
            {
                try
                {
                    // Move the new preparation package to become our backup
                    if (File.Exists(BackupPackageFilename))
                    {
                        File.Delete(BackupPackageFilename);
                    }

                    File.Copy(preparationZip, BackupPackageFilename);
                }
                catch (Exception e)
                {
                    // A failed copy is only logged, so preparation still succeeds.
                    Logger.LogError("Could not create new backup package", e);
                }
            }
        }

        public TestPackage GetBackupTestPackage()
        {
            // Get the backup
            if (File.Exists(BackupPackageFilename) && File.Exists(BackupPackageCfg))
            {
                return File.ReadAllText(BackupPackageCfg).FromJson<TestPackage>();
            }

            return null;
        }

        public void RemoveBackupPackage()
        {
            if (File.Exists(BackupPackageFilename))
            {
                File.Delete(BackupPackageFilename);
            }

            if (File.Exists(BackupPackageCfg))
            {
                File.Delete(BackupPackageCfg);
            }

            // Clears the same fields as Clean, so no preparation is recorded without its backup.
            _remoteCfgManager.Modify(cfg =>
            {
                cfg.StartUrl = null;
                cfg.StartupPath = null;
                cfg.PreparedWith = null;
            });
        }
    }
}
