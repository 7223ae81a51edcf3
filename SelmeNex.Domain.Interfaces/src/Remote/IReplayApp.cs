/*
 * Local application side of remote work: backs up, prepares, locks down and cleans test packages,
 * sets up the remote channel, and pairs or unpairs.
 */
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IReplayApp
    {
        void BackupTestPackage(TestPackage package, string preparationZip);

        TestPackage GetBackupTestPackage();

        void RemoveBackupPackage();

        /// <summary>
        /// Callers that omit the argument get restoreBackupOnClean set to true.
        /// </summary>
        void Clean(bool restoreBackupOnClean = true);

        Task<bool> PrepareWith(TestPackage package);

        Task<bool> LockDownBrowser(LockDownBrowserMsg msg);

        Task<bool> SecondaryRemoteInfo(SecondaryRemoteInfoMsg msg, string host);

        void AddSecondaryRemoteInfo(string ipAddress);

        void SetupRemoteChannel(IEventService remoteEvents);

        void Pair(string remoteUrl);

        void UnPair();
    }
}
