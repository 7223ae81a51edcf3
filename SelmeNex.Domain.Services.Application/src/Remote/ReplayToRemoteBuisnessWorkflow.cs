/*
 * Finds remote servers, connects to them and keeps a local replay app in step with whichever
 * remote is paired. Addresses come from network search, the saved remote URL and addresses the
 * user enters. Each address is normalised and handed to a RemoteConnectionManager to try pairing.
 * Each connection it reports as paired then gets a fresh set of command listeners that drive the
 * replay app and update the connection's status. The remaining helpers handle the
 * connect-then-handshake sequence and turn a short hex "remote code" into candidate HTTPS URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;

using SelmeNexService.Contracts;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class ReplayToRemoteBuisnessWorkflow
    {
        /// <summary>
        /// The discovery pipeline is subscribed here, so searching starts as soon as this method is
        /// called, not when the result is subscribed to. The returned stream emits each newly
        /// paired connection with the saved config applied. Ending or disposing that subscription
        /// stops discovery and the active command listener through Finally.
        /// </summary>
        public static IObservable<RemoteConnection> SearchAndConnect(RemoteConnectionManager mgr, IRemoteServiceClientFactory remote, IRemoteClientConfigManager remoteCfgManager, IReplayApp replay, IReplayAppConfigManager cfgProvider)
        {
            var remoteCfg = remoteCfgManager.Get();
            mgr.OnPaired(c => {
                Logger.LogInfo("Newly paired, updating configuration", c.Host);

                replay.Pair(c.Host);
            });

            // StartWith puts the saved remote URL first, so the remote used last time is tried
            // before anything found on the network.
            var discoveryAndHandshake = remote.SearchForInstances().StartWith(new RemoteDeviceInfo {Address = remoteCfg.RemoteUrl})
                         .Merge(UserSpecifiedAddresses)
                         .Where(host => !host.Address.IsNullOrWhiteSpace())
                         .Do(device => Logger.LogInfo("Discovered: " + device.Address))
                         .Select(host =>
                         {
                             var address = NormaliseHostAddress(host.Address);
                             Logger.LogInfo("Possibly found remote @ " + address);
                             return address;
                         })
                         .Do(host => mgr.TryPairWith(host))
                         .Subscribe(
                             _ => {},
                             error => Logger.LogError("Searching for new remotes has crashed, restart app", error)
                             );


            // Starting from Disposable.Empty lets the first Dispose below do nothing.
            var cmdListener = Disposable.Empty;

            return mgr.PairedHost.Do(connection =>
            {
                // The previous host's listeners are disposed before new ones start, so commands
                // from only one paired connection reach the replay app at a time.
                cmdListener.Dispose();
                // A connection without an Api has no command streams to listen to, but the replay
                // app is still paired with its host.
                if (connection.Api != null)
                {
                    cmdListener = ListenForCommandsAndMaintainStatus(connection, replay);
                }

                replay.Pair(connection.Host);
            }).Select(connection => connection.UpdateCfg(remoteCfg)).Finally(() => { discoveryAndHandshake.Dispose(); cmdListener.Dispose(); });

        }

        /// <summary>
        /// ConnectOrSignal uses this for its two-second delay, so reassigning it changes where that
        /// wait runs.
        /// </summary>
        public static System.Reactive.Concurrency.IScheduler Scheduler = System.Reactive.Concurrency.Scheduler.Default;
        public static System.Reactive.Concurrency.IScheduler CurrentThreadScheduler = System.Reactive.Concurrency.CurrentThreadScheduler.Instance;

        /// <summary>
        /// Addresses pushed here join the discovery pipeline of every SearchAndConnect call still
        /// running. A Subject does not replay, so addresses pushed before that pipeline subscribes
        /// are lost.
        /// </summary>
        public static readonly Subject<RemoteDeviceInfo> UserSpecifiedAddresses = new Subject<RemoteDeviceInfo>();
        public static string NormaliseHostAddress(string hostAddress)
        {
            try
            {
                var uri = new Uri(hostAddress.ToLower().Replace("http://", "https://"));
                return $"https://{uri.Host}:{uri.Port}/";
            }
            catch (Exception)
            {
                return hostAddress;
            }
        }

        /// <summary>
        /// Each handshake status is written onto the same RemoteConnection object, and that object
        /// is emitted again. Subscribers therefore see one emission per status change. A failed
        /// connect goes to onError and the logger, not to the subscriber as a connection.
        /// </summary>
        public static IObservable<RemoteConnection> ConnectOrSignal(IRemoteServiceClientFactory remote, IReplayApp replay, IRemoteConfig cfg, string host, Action<RemoteConnection> onPair, Action onError)
        {
            return remote.Connect(host)
                         .CatchAndSignal(onError,
                             e => Logger.LogError("ConnectOrSignal: A connection to this remote failed", host, e))
                         .Select(client => new RemoteConnection {Host = host, Api = client}
                                               .UpdateStatus(RemoteConnectionStatus.Handshaking)
                                               .UpdateCfg(cfg))
                         .Delay(TimeSpan.FromSeconds(2), Scheduler)
                         .SelectMany(connection =>
                         {
                             return Handshake(connection, replay, onPair).Do(status => connection.UpdateStatus(status))
                                           .Select(_ => connection);
                         });
        }

        public static IObservable<RemoteConnectionStatus> Handshake(RemoteConnection remote, IReplayApp replay, Action<RemoteConnection> onPair)
        {
            // With no Api there is nothing to pair with, so the current status is emitted once and
            // the stream completes.
            return remote.Api == null
                       ? Observable.Return(remote.Status.Value())
                       : HandshakeWith(() => StartPairingWorkflow(remote), remote, replay, onPair);
        }

        /// <summary>
        /// Emits Handshaking, then whatever the pairing workflow reports, plus Paired when the
        /// remote accepts or Disconnected when it rejects; each accept or reject stream ends after
        /// its first event.
        /// </summary>
        public static IObservable<RemoteConnectionStatus> HandshakeWith(Func<IObservable<RemoteConnectionStatus>> pairingWorkflow, RemoteConnection remote, IReplayApp replay, Action<RemoteConnection> onPair)
        {
            Func<IObservable<RemoteConnectionStatus>> pairingAccepted = () =>
            {
                return pairingWorkflow()
                       .Merge(remote.Api.PairingAccepted().Do(p => onPair.Invoke(remote))
                                    .Do(p => p.Ack("Paired. Ready for Provisioning"))
                                    .Select(p => RemoteConnectionStatus.Paired)
                                    .FirstOrDefaultAsync());
            };

            Func<IObservable<RemoteConnectionStatus>> pairingRejected = () =>
            {
                // A rejection unpairs the replay app before Disconnected is emitted.
                return remote.Api.PairingRejected().Do(_ => replay.UnPair()).Do(_ => Logger.LogInfo("Pairing was rejected", remote.Host))
                             .Select(_ => RemoteConnectionStatus.Disconnected)
                             .FirstOrDefaultAsync();
            };

            // StartWith makes Handshaking the first status a subscriber sees, before the remote
            // answers anything.
            return pairingAccepted().Merge(pairingRejected()).StartWith(RemoteConnectionStatus.Handshaking);
        }

        /// <summary>
        /// Traced outcomes: if TryToPair reports UnPaired, the result is UnPaired. If it pairs and
        /// CompletePreparation returns true, the result is Prepared. If it pairs and
        /// CompletePreparation returns false, the result is Paired. The continuations yield a task
        /// of a task, and SelectMany flattens it into one status.
        /// </summary>
        public static IObservable<RemoteConnectionStatus> StartPairingWorkflow(RemoteConnection remote)
        {
            return Rxn.Create(() =>
            {
                Logger.LogInfo("Attempting to pair", remote.Host);

                // Captured so a failed preparation check still reports Paired rather than
                // Handshaking.
                var status = RemoteConnectionStatus.Handshaking;
                return TryToPair(remote).ContinueWith(result =>
                {
                    if (result.Result == RemoteConnectionStatus.UnPaired)
                        return Task.FromResult(RemoteConnectionStatus.UnPaired);

                    status = RemoteConnectionStatus.Paired;
                    Logger.LogInfo($"Checking if we are prepared using {remote.Configuration.PreparedWith}", remote.Host);
                    return remote.Api.CompletePreparation(remote.Configuration.PreparedWith).ContinueWith(p =>
                    {
                        if(p.Result)
                        {
                            status = RemoteConnectionStatus.Prepared;
                        }

                        return status;
                    });
                });
            }).SelectMany(p => p);
        }

        /// <summary>
        /// The returned disposable covers every subscription made here. SearchAndConnect disposes
        /// it whenever a different connection is paired.
        /// </summary>
        public static IDisposable ListenForCommandsAndMaintainStatus(RemoteConnection remote, IReplayApp replay)
        {
            Logger.LogInfo("Listening for commands", remote.Host);
            var api = remote.Api;
            var disposables = new List<IDisposable>();
            remote.UpdateStatus(remote.Status.Value());

            // Only false values from IsConnected count, and each one sets the status to
            // Disconnected.
            api.IsConnected.Where(c => !c).Do(_ => remote.UpdateStatus(RemoteConnectionStatus.Disconnected))
                             .Do(_ => Logger.LogInfo("Remote disconnected us for some reason", remote.Host))
                             .Subscribe()
                             .DisposedBy(disposables);


            // A test package moves the status to Preparing. The replay app's preparation result
            // then sets it to Prepared on success or back to Paired on failure.
            api.PrepareForTestRequested()
                .Do(testPkg => Logger.LogInfo("Test package recevied", remote.Host))
                .Do(_ => remote.UpdateStatus(RemoteConnectionStatus.Preparing))
                .SelectMany(pkg => replay.PrepareWith(pkg))
                .If(didPrepare => didPrepare, _ => remote.UpdateStatus(RemoteConnectionStatus.Prepared))
                .If(didPrepare => !didPrepare, _ => remote.UpdateStatus(RemoteConnectionStatus.Paired))
                .Subscribe().DisposedBy(disposables);

            // A rejection during the session also clears the remote's name, unlike a rejection
            // during the handshake.
            api.PairingRejected()
                .Do(_ => replay.UnPair())
                .Do(_ => remote.UpdateStatus(RemoteConnectionStatus.Disconnected))
                .Do(_ => remote.UpdateName(null))
                .Do(_ => Logger.LogInfo("Pairing has been terminated", remote.Host))
                .Subscribe().DisposedBy(disposables);

            api.LockDownBrowser()
                .Do(msg => replay.LockDownBrowser(msg))
                .Subscribe().DisposedBy(disposables);

            api.SecondaryRemoteInfo()
                .Do(msg => replay.SecondaryRemoteInfo(msg, remote.Host))
                .Subscribe().DisposedBy(disposables);

            // Registered with the other subscriptions so the stop of listening is logged when the
            // group is disposed.
            Disposable.Create(() => Logger.LogInfo("Disconnected listening for commands", remote.Host))
                      .DisposedBy(disposables);

            return disposables.ToDisposable();
        }

        /// <summary>
        /// The remote's reported name is stored whether or not pairing succeeded.
        /// </summary>
        static Task<RemoteConnectionStatus> TryToPair(RemoteConnection remote)
        {
            return remote.Api.TryToPair().ContinueWith(resp =>
            {
                var status = resp.Result.IsPaired ? RemoteConnectionStatus.Paired : RemoteConnectionStatus.UnPaired;
                remote.UpdateName(resp.Result.Name);
                return status;
            });
        }

        public static IEnumerable<string> AddressFromRemoteCode(string remoteCode, IIPAddressProvider localIps)
        {
            var availableIPs = localIps.CurrentIpV4;
            var codeSegments = new List<string>();
            foreach (Match octet in Regex.Matches(remoteCode, ".{1,2}"))
            {
                codeSegments.Add(Convert.ToInt32(octet.Value, 16).ToString());
            }

            var possibleIps = availableIPs.Where(a =>
            {
                var networkAddressChunks = a.Subnet.Split('.').Where(octet => octet == "255").ToArray().Length;
                return codeSegments.Count == 4 || networkAddressChunks == (4 - codeSegments.Count);
            });
            // Four octets already form a full address, so the local networks are not consulted.
            if (codeSegments.Count == 4)
            {
                return FormatRawIpAddress(string.Join(".", codeSegments));
            }
            var addressFromCode = string.Join(".", codeSegments);
            // possibleIps is lazy, so the subnet filter only runs when the caller enumerates the
            // result.
            return possibleIps.SelectMany(a =>
                                              FormatRawIpAddress(string.Join(".", a.IPAddress.Split('.').Take(4 - codeSegments.Count)).Trim('.') + "." + addressFromCode));
        }

        public static IEnumerable<string> FormatRawIpAddress(string ipAddress)
        {
            return new[] {"443", "4433", "8443", "80", "8080", "8008"}.Select(p => "https://" + ipAddress + ":" + p + "/");
        }
    }
}
