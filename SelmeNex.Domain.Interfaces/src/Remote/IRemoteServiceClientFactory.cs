/*
 * Finds remote instances as a stream and opens client connections by URL.
 */
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteServiceClientFactory
    {
        IObservable<RemoteDeviceInfo> SearchForInstances();

        IObservable<IRemoteServiceClient> Connect(string url);
    }
}
