/*
 * Finds SSDP devices that match a filter and returns them as a stream of Rssdp devices.
 */
using System;
using Rssdp;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface ISSDPFactory
    {
        IObservable<DiscoveredSsdpDevice> Discover(string filter);
    }
}
