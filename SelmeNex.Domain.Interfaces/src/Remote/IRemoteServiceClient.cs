/*
 * Contract for a connected remote client that exposes connection state and messages, pairs through
 * a task, and streams pairing, secondary-remote, preparation and lockdown events as observables.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteServiceClient
    {
        /// <summary>
        /// Emits connection state as a stream of values rather than a single current value.
        /// </summary>
        IObservable<bool> IsConnected { get; }

        IEventService Messages { get; }

        Task<PairResult> TryToPair();
        IObservable<IEvent> PairingAccepted();

        IObservable<Unit> PairingRejected();

        IObservable<SecondaryRemoteInfoMsg> SecondaryRemoteInfo();

        IObservable<TestPackage> PrepareForTestRequested();

        Task<bool> CompletePreparation(string testPackageId);

        IObservable<LockDownBrowserMsg> LockDownBrowser();
    }
}
