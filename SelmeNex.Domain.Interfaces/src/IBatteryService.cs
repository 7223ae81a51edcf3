/*
 * Returns the current battery status on request and raises StatusChanged carrying a BatteryStatus.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IBatteryService
    {
        event EventHandler<BatteryStatus> StatusChanged;

        BatteryStatus GetStatus();
    }
}
