/*
 * Read view of the app settings.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IReadOnlyAppConfig
    {
        string DeviceId { get; }

        string DeviceName { get; }

        string StartUrl { get; }

        string StartupPath { get; }

        bool ShouldClean { get; }

        /// <summary>
        /// This is the one member here with a setter, so even holders of the read-only view can
        /// change it.
        /// </summary>
        bool ShouldCleanSafe { get; set; }
    }
}
