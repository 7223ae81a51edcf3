/*
 * Turns SSDP discovery into an observable. Each subscription creates its own device locator with
 * the given notification filter and forwards only devices seen for the first time. The locator
 * both listens for announcements and sends an active search, and it is handed back to Rxn.Create.
 */
using System;

using SelmeNex.Domain.Interfaces.Remote;

using Rssdp;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RssdpFactory : ISSDPFactory
    {
        public IObservable<DiscoveredSsdpDevice> Discover(string filter)
        {
            return Rxn.Create<DiscoveredSsdpDevice>(o =>
            {
                var deviceLocator = new SsdpDeviceLocator
                {
                    NotificationFilter = filter
                };
                deviceLocator.DeviceAvailable += (sender, args) =>
                {
                    // Repeat announcements from an already known device are not emitted again.
                    if (args.IsNewlyDiscovered)
                    {
                        o.OnNext(args.DiscoveredDevice);
                    }
                };

                deviceLocator.StartListeningForNotifications();
                // The search is started without awaiting it; replies arrive through
                // DeviceAvailable.
                deviceLocator.SearchAsync(filter);

                return deviceLocator;
            });
        }
    }
}
