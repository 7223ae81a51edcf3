/*
 * Pairs this machine with one of several candidate hosts. Each host gets a ConnectionAttempt whose
 * TryConnection subject switches its connection pipeline on or off. The first attempt to get past
 * handshaking turns every other attempt off, records the paired host and publishes it on
 * PairedHost. When that connection drops or pairing is rejected, a Discovery connection is
 * published and all remaining attempts are woken. Failed connections queue retries through
 * ConnectWhen, and repeated failures while at most one attempt is active also wake them all.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteConnectionManager : IDisposable
    {
        public class ConnectionAttempt{
            public ISubject<bool> TryConnection { get; set; }
            public IDisposable Connection { get; set; }
            public IObservable<RemoteConnectionStatus> Status {get;set;}
        }

        /// <summary>
        /// Null means not paired. It is set on a successful pairing and cleared by a retry for that
        /// same host or by a pairing rejection.
        /// </summary>
        private string _pairedWithHost;
        private readonly IDictionary<string, ConnectionAttempt> _pairAttempts = new Dictionary<string,ConnectionAttempt>();
        private readonly IRemoteServiceClientFactory _remote;
        /// <summary>
        /// Replays the latest status, so a late subscriber at once sees the current state.
        /// </summary>
        private readonly ISubject<RemoteConnectionStatus> _status = new ReplaySubject<RemoteConnectionStatus>(1);
        private readonly IReplayApp _replay;
        private readonly IRemoteConfig _cfg;
        private readonly IAppReliabilityManager _reliability;
        private readonly List<IDisposable> _resources = new List<IDisposable>();
        private readonly int AttemptsBeforeTryAll = 4;
        /// <summary>
        /// Reset to zero on pairing and whenever more than one attempt is active, so only
        /// consecutive failures with a single active attempt count toward AttemptsBeforeTryAll.
        /// </summary>
        private int CurrentFailedAttemptCount = 0;
        /// <summary>
        /// Holds the loss watchers added on each pairing, released on Dispose.
        /// </summary>
        private readonly IDisposable _connectionLostWatcher = new CompositeDisposable();

        public RemoteConnectionManager(IRemoteServiceClientFactory remote, IReplayApp replay, IRemoteConfig cfg,IAppReliabilityManager reliability)
        {
            _remote = remote;
            _replay = replay;
            _cfg = cfg;
            _reliability = reliability;
        }

        public readonly ISubject<RemoteConnection> PairedHost = new ReplaySubject<RemoteConnection>(1);

        public IObservable<RemoteConnectionStatus> Status => _status;

        /// <summary>
        /// ConnectWhen reads this delegate each time an attempt switches on, so a handler set
        /// through OnPaired applies only to connections started after it is set.
        /// </summary>
        private Action<RemoteConnection> _onPaired = _defaultOnPaired;

        public ConnectionAttempt TryPairWith(string host)
        {
            // For a known host, an existing pairing to any host only produces a log line.
            // Otherwise true is pushed to wake that host's attempt.
            if(_pairAttempts.ContainsKey(host)) {
                if(_pairedWithHost != default(string))
                    Logger.LogInfo($"Already connected to host {host}");
                else
                    _pairAttempts[host].TryConnection.OnNext(true);

                return _pairAttempts[host];
            }

            // A new attempt starts active only when nothing is paired yet. BehaviorSubject hands
            // that initial value to ConnectWhen at subscription.
            var shouldConnect = new BehaviorSubject<bool>(_pairedWithHost == default(string));
            var whenToConnect = ConnectWhen(host, shouldConnect);
            // Every connection update is forwarded to Status. Updates whose status ranks above
            // Handshaking in the enum order end the search. Disposing Connection stops the whole
            // pipeline.
            var attempt = new ConnectionAttempt {
                TryConnection = shouldConnect,
                Connection = whenToConnect
                    .Do(c => _status.OnNext(c.Status.Value()))
                    .Where(c => c.Status.Value() > RemoteConnectionStatus.Handshaking)
                    .Do(StopOtherAttemptsUntilConnectionLostTo)
                    .Subscribe()
            };

            _pairAttempts.Add(host,attempt);

            return attempt;
        }

        public IObservable<RemoteConnection> ConnectWhen(string host, ISubject<bool> connectOrSleep)
        {
            // Collects the pending retry timers, which Finally disposes when the pipeline ends or
            // is unsubscribed.
            IDisposable resource = new CompositeDisposable();
            Action retry = () => {
                Logger.LogDebug("Queueing connection retry", host);

                if(_pairedWithHost == host) {
                    _pairedWithHost = default(string);
                }

                // Counts attempts whose TryConnection is currently true. With one failing attempt
                // the counter goes from 0 to 5 over five retries, and the sixth retry sees 5 > 4
                // and wakes every attempt.
                if(_pairAttempts.Count(attempt => attempt.Value.TryConnection.Value()) <= 1) {
                    if(CurrentFailedAttemptCount > AttemptsBeforeTryAll) {
                        ReActivateAllAttemptsToSearch();
                    } else {
                        CurrentFailedAttemptCount++;
                    }
                } else {
                    CurrentFailedAttemptCount = 0;
                }
                Observable
                    .Timer(_reliability.ReconnectionDelay, ReplayToRemoteBuisnessWorkflow.Scheduler)
                    .Select(_ => _pairedWithHost != default(string))
                    .If(isPaired => !isPaired,
                        _ => {
                            // A bare true would be dropped by DistinctUntilChanged while the
                            // subject is already true. Pushing false first switches to Empty, so
                            // the following true starts a fresh ConnectOrSignal.
                            connectOrSleep.OnNext(false);
                            connectOrSleep.OnNext(true);
                        }).Subscribe().DisposedBy(resource);
            };
            // Switch disposes the previous inner connection whenever the flag changes, so turning
            // an attempt off cancels its in-flight connection.
            return connectOrSleep
                .DistinctUntilChanged()
                .Select(shouldConnect => shouldConnect
                    ? ReplayToRemoteBuisnessWorkflow.ConnectOrSignal(_remote, _replay, _cfg, host, _onPaired, retry)
                    : Observable.Empty<RemoteConnection>())
                .Switch()
                .Finally(() => resource.Dispose());
        }

        /// <summary>
        /// Disposing the returned handle restores the default handler, even if another handler was
        /// installed after this one.
        /// </summary>
        public IDisposable OnPaired(Action<RemoteConnection> onPaired)
        {
            _onPaired = onPaired;
            return Disposable.Create(() => {
                _onPaired = _defaultOnPaired;
            });
        }

        /// <summary>
        /// Turning the other attempts off stops their pipelines through Switch. The loss watcher
        /// added here is what later restarts the search.
        /// </summary>
        private void StopOtherAttemptsUntilConnectionLostTo(RemoteConnection remote)
        {
            CurrentFailedAttemptCount = 0;
            var attemptsToStop = _pairAttempts
                .Where(h => h.Key != remote.Host)
                .ToArray();

            Logger.LogInfo($"Successfully paired, cancelling {attemptsToStop.Length} other connections", remote.Host);

            foreach(var attempt in attemptsToStop) {
                attempt.Value.TryConnection.OnNext(false);
            }


            _pairedWithHost = remote.Host;
            WhenConnectionLostTo(remote)
                .Do(_ => ReActivateAllAttemptsToSearch())
                .Subscribe().DisposedBy(_connectionLostWatcher);

            // Publishing is queued on the workflow's current-thread scheduler rather than raised
            // inline.
            Scheduler.Schedule(ReplayToRemoteBuisnessWorkflow.CurrentThreadScheduler, () => PairedHost.OnNext(remote));
        }

        /// <summary>
        /// Publishes a Discovery connection first so subscribers drop the old host, then wakes every
        /// attempt.
        /// </summary>
        public void ReActivateAllAttemptsToSearch()
        {
            Scheduler.Schedule(ReplayToRemoteBuisnessWorkflow.CurrentThreadScheduler, () =>
                PairedHost.OnNext(new RemoteConnection().UpdateStatus(RemoteConnectionStatus.Discovery))
            );

            // Attempts that are already active see a repeated true, which DistinctUntilChanged
            // ignores, so only sleeping attempts restart.
            foreach(var attempt in _pairAttempts) {
                attempt.Value.TryConnection.OnNext(true);
            }
        }

        /// <summary>
        /// Completes after the first disconnect or rejection, whichever comes first, so each
        /// watcher fires at most once per pairing.
        /// </summary>
        private IObservable<Unit> WhenConnectionLostTo(RemoteConnection remote)
        {
            var wentOffline = remote.Api.IsConnected.Where(isconnected => !isconnected).Select(_ => {
                Logger.LogDebug("Disconnected", remote.Host);
                return Unit.Default;
            });

            // Rejection forgets this host's attempt before putting it to sleep, so the search that
            // follows (also the one its own disconnect starts) skips it until TryPairWith is called
            // again.
            var pairingReject = remote.Api.PairingRejected().Do(_ => {
                Logger.LogInfo("Forgetting about host. Pairing has been rejected.", remote.Host);
                _pairedWithHost = default(string);
                var attempt = _pairAttempts[remote.Host];
                _pairAttempts.Remove(remote.Host);
                attempt.TryConnection.OnNext(false);
                attempt.Connection.Dispose();
            });

            return wentOffline
            .Merge(pairingReject)
            .FirstOrDefaultAsync();
        }

        private static readonly Action<RemoteConnection> _defaultOnPaired = c =>
            Logger.LogInfo("Successfully paired with", c.Host);

        /// <summary>
        /// Disposing each attempt's Connection ends its pipeline, whose Finally then disposes that
        /// attempt's pending retry timers.
        /// </summary>
        public void Dispose()
        {
            _connectionLostWatcher.Dispose();
            _resources.ToDisposable().Dispose();
            _resources.Clear();

            foreach(var attempt in _pairAttempts.Values) {
                attempt.Connection.Dispose();
            }

            _pairAttempts.Clear();
        }
    }
}
