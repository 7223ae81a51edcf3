/*
 * Keeps one connection to a remote server and publishes its status as an observable. Connect
 * builds a RemoteConnectionManager and runs the search-and-connect workflow. While a connection is
 * still below Completed, the manager's status feed is forwarded; once a connection is at Completed
 * or beyond, that connection's own status stream takes over. The manager and every subscription go
 * into one shared list, which also marks the client as started and is emptied by Dispose.
 * Connect(string) pushes addresses derived from a remote code into the workflow's user-specified
 * address stream.
 */
using SelmeNex.Common;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteClient : IRemoteClient
    {
        private readonly IRemoteServiceClientFactory _remote;
        private readonly IReplayApp _replay;
        private readonly IReplayAppConfigManager _cfgProvider;
        private readonly IRemoteClientConfigManager _clientCfgProvider;
        private readonly IIPAddressProvider _ipProvider;
        private readonly IAppReliabilityManager _reliability;
        /// <summary>
        /// Null until the workflow yields its first connection, then replaced by each later one.
        /// </summary>
        public RemoteConnection Connection { get; private set; }

        /// <summary>
        /// A non-empty list means Connect has already run, so it doubles as the guard against
        /// starting twice before Dispose.
        /// </summary>
        private readonly List<IDisposable> _resources = new List<IDisposable>();
        /// <summary>
        /// Starts at Discovery, so a subscriber gets a value before any connection work; the
        /// subject replays the latest status to late subscribers.
        /// </summary>
        private readonly BehaviorSubject<RemoteConnectionStatus> _status = new BehaviorSubject<RemoteConnectionStatus>(RemoteConnectionStatus.Discovery);
        /// <summary>
        /// Repeats are dropped, e.g. when the source switches from the manager's feed to a
        /// connection's feed that reports the same status.
        /// </summary>
        public IObservable<RemoteConnectionStatus> Status => _status.DistinctUntilChanged();

        public RemoteClient(IRemoteServiceClientFactory remote, IRemoteClientConfigManager clientCfgProvider, IReplayApp replay, IReplayAppConfigManager cfgProvider, IIPAddressProvider ipProvider, IAppReliabilityManager reliability)
        {
            _remote = remote;
            _replay = replay;
            _cfgProvider = cfgProvider;
            _clientCfgProvider = clientCfgProvider;
            _ipProvider = ipProvider;
            _reliability = reliability;
        }

        public void Connect()
        {
            if (_resources.Count > 0)
            {
                return;
            }

            RemoteConnectionManager conMan =
                new RemoteConnectionManager(_remote, _replay, _clientCfgProvider.Get(), _reliability)
                    .DisposedBy(_resources);

            // Captured by the lambda below and by the workflow callback, so whichever feed is
            // current can be swapped; Empty makes the first Dispose harmless.
            IDisposable statusSub = Disposable.Empty;
            Action useConnectionManagerStatus = () =>
            {
                statusSub.Dispose();
                // Statuses at Completed or above are left to the connection's own feed.
                statusSub = conMan.Status.Where(s => s < RemoteConnectionStatus.Completed)
                    .Subscribe(s => _status.OnNext(s));
            };

            useConnectionManagerStatus();
            // Disposes the variable at teardown time, so it ends whichever feed is active then,
            // not only the first one.
            Disposable.Create(() => statusSub.Dispose()).DisposedBy(_resources);

            ReplayToRemoteBuisnessWorkflow.SearchAndConnect(
                    conMan, _remote, _clientCfgProvider, _replay, _cfgProvider)
                .Subscribe(c =>
                {
                    Connection = c;

                    // A connection still in progress hands status back to the manager's feed.
                    if (Connection.Status.Value() < RemoteConnectionStatus.Completed)
                    {
                        // Connection manager is handing connection process
                        useConnectionManagerStatus();
                        return;
                    }

                    // It is done or stopped as a process so we take it over
                    Logger.LogInfo($"Status of new connection: {c.Status.Value()}", c.Host);
                    // A null Api passes null as the channel.
                    _replay.SetupRemoteChannel(c.Api?.Messages);

                    // The manager's status feed is dropped until a connection in progress comes again.
                    statusSub.Dispose();
                    statusSub = c.Status.Subscribe(s => _status.OnNext(s));

                })
                .DisposedBy(_resources);

            var config = _clientCfgProvider.Get();
            // A secondary remote URL from config is added to the addresses to try as well.
            if (config.SecondaryRemoteUrl.IsNullOrWhiteSpace() == false)
            {
                _replay.AddSecondaryRemoteInfo(config.SecondaryRemoteUrl);
            }
        }

        public void Connect(string remoteCode)
        {
            foreach (var addr in ReplayToRemoteBuisnessWorkflow.AddressFromRemoteCode(remoteCode, _ipProvider))
            {
                ReplayToRemoteBuisnessWorkflow.UserSpecifiedAddresses.OnNext(new RemoteDeviceInfo
                {
                    Address = addr
                });
            }
        }

        public void Dispose()
        {
            _resources.ToDisposable().Dispose();
            _resources.Clear();
        }
    }
}
