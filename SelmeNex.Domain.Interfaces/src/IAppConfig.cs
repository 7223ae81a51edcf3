/*
 * Writable view of the app settings, adding setters to the read-only view; AppConfig implements
 * it.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IAppConfig : IReadOnlyAppConfig
    {
        string DeviceId { get; set; }

        string DeviceName { get; set; }

        string StartUrl { get; set; }

        string StartupPath { get; set; }

        bool ShouldClean { get; set; }
    }
}
