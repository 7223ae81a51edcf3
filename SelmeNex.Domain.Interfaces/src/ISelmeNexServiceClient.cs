/*
 * Client for the SelmeNex service with start and stop control, connection state, and connected,
 * disconnected and error events. It also offers async requests for registry config and restart
 * registration, and a check of that registration.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Threading.Tasks;

    public interface ISelmeNexServiceClient : IDisposable
    {
        event EventHandler Connected;
        event EventHandler<Exception> Error;
        event EventHandler Disconnected;
        bool IsConnected { get; }
        void Start();
        void Stop();
        Task RequestRegistryConfigAsync();
        Task RegisterForRestart();
        Task<bool> HasRegisteredForRestart();
    }
}
