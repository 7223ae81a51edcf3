/*
 * Turns SSDP discovery and host connections into remote-service calls. SearchForInstances searches
 * for devices of the RemoteServer UPnP type and maps each one to a RemoteDeviceInfo whose Address
 * is its description location URL; Connect passes the host straight to the remote service manager.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;
using Rssdp;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteServiceClientFactory : IRemoteServiceClientFactory
    {
        private readonly IRemoteServiceManager _ws;
        private readonly ISSDPFactory _ssdp;

        public RemoteServiceClientFactory(IRemoteServiceManager ws, ISSDPFactory ssdp)
        {
            _ws = ws;
            _ssdp = ssdp;
        }

        public IObservable<RemoteDeviceInfo> SearchForInstances()
        {
            return _ssdp.Discover("urn:schemas-upnp-org:device:RemoteServer:1").Select(device =>
            {
                return new RemoteDeviceInfo
                {
                    Address = device.DescriptionLocation.ToString(),
                };
            });
        }

        public IObservable<IRemoteServiceClient> Connect(string host)
        {
            return _ws.Connect(host);
        }
    }
}
