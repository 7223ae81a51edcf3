/*
 * Opens a stream that yields a remote service client for the given host.
 */
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteServiceManager
    {
        IObservable<IRemoteServiceClient> Connect(string host);
    }
}
