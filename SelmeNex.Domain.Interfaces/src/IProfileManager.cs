/*
 * Manages the browser profile: its path, file unlocking, the device record stored in it, clearing,
 * and export and import with a password. Progress is reported as a float.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IProfileManager
    {
        string GetCurrentProfilePath();
        bool UnlockProfileFiles();

        void SetProfileDeviceRecord(DeviceRecord deviceRecord);

        DeviceRecord GetProfileDeviceRecord();

        /// <summary>
        /// Export takes both a cancellation token and a PauseToken, so it can be paused as well as
        /// cancelled; import takes only a cancellation token and returns a string.
        /// </summary>
        Task ExportAsync(
            string dstPath,
            string password,
            Action<float> onProgress,
            CancellationToken ct,
            PauseToken pt);

        Task<string> ImportAsync(string srcPath, string password, Action<float> onProgress, CancellationToken ct);
        bool Clear();
    }
}
