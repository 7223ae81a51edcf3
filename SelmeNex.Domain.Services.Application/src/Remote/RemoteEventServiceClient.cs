/*
 * Adapts an event service to the remote pairing and test API. Outgoing requests go out with Ask,
 * and their reply arrays are mapped to results. Incoming events are filtered by name and parsed
 * into typed messages. A malformed incoming payload is logged, acknowledged with error text and
 * dropped, so subscribers only receive parsed messages. Device id and name are read from the app
 * config on every call.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteEventServiceClient : IRemoteServiceClient
    {
        private readonly IEventService _ws;
        private readonly IReplayAppConfigManager _cfg;
        public IObservable<bool> IsConnected {get;}
        public IEventService Messages { get; }

        public RemoteEventServiceClient(IEventService ws, IReplayAppConfigManager cfg, IObservable<bool> connectionStatus)
        {
            IsConnected = connectionStatus;
            _ws = ws;
            _cfg = cfg;
            Messages = ws;
        }

        /// <summary>
        /// The first reply element is parsed as the paired flag and the last as the name; a reply
        /// of [true, "Lab"] gives IsPaired true and Name "Lab". A failed Ask or an unparsable flag
        /// makes the returned task fault.
        /// </summary>
        public Task<PairResult> TryToPair()
        {
            var device = _cfg.Get();
            return _ws
                .Ask(RemoteApiEvents.AdvertiseForPairing, new PairRequest { deviceId = device.DeviceId, deviceName = device.DeviceName })
                .ContinueWith(t => new PairResult { IsPaired = bool.Parse(t.Result.First().ToString()), Name = t.Result.Last().ToString() });
        }

        public Task Unpair()
        {
            var device = _cfg.Get();
            return _ws.Ask(RemoteApiEvents.Unpair, new PairRequest {deviceId = device.DeviceId});
        }

        public Task<bool> CompletePreparation(string testPackageId)
        {
            var device = _cfg.Get();
            // The short-circuit yields false for a faulted Ask without reading Result. Otherwise
            // the first reply element is cast to bool.
            return _ws.Ask(RemoteApiEvents.Prepared, new PrepareResult {deviceId = device.DeviceId, testPackageId = testPackageId})
                .ContinueWith(p => p.IsCompleted && !p.IsFaulted && (bool)p.Result[0]);
        }

        public IObservable<TestPackage> PrepareForTestRequested()
        {
            return _ws.Where(RemoteApiEvents.Prepare).Select(prepare => {
                try {
                    // The package object sits at [0][0] of the payload. A missing id or
                    // shouldClean falls back to a default, while a missing url, password or
                    // startUrl throws and lands in the catch.
                    var data = JObject.FromObject(JArray.FromObject(prepare.Data)[0][0]);
                    return new TestPackage(
                    (data["id"]?.ToString()) ?? "no id from remote",
                    data["testPackageUrl"].ToString(),
                    data["password"].ToString(),
                    data["startUrl"].ToString(),
                    bool.Parse((data["shouldClean"]?.ToString()) ?? false.ToString()),
                    msg => {
                        // The consumer acknowledges the original event later through this
                        // callback.
                        prepare.Ack(msg);
                    });
                } catch(Exception e) {
                    Logger.LogError("Invalid testpackage received from remote: " + prepare.ToJson(), e);
                    prepare.Ack(e.Message);
                    return default(TestPackage);
                }
            }).Where(t => t != default(TestPackage));
        }

        /// <summary>
        /// Both an unpair event and an explicit rejection count as rejection;
        /// RemoteConnectionManager uses this stream to forget the host.
        /// </summary>
        public IObservable<Unit> PairingRejected()
        {
            return _ws.Where(RemoteApiEvents.Unpair)
                .Merge(_ws.Where(RemoteApiEvents.PairingRejected))
                .Select(_ => Unit.Default);
        }

        public IObservable<IEvent> PairingAccepted()
        {
            return _ws.Where(RemoteApiEvents.PairingAccepted);
        }

        public IObservable<SecondaryRemoteInfoMsg> SecondaryRemoteInfo()
        {
            return _ws.Where(RemoteApiEvents.SecondaryRemoteInfo)
                .Select(msg => {
                    try {
                        // This message is read from [0][0], whereas LockDownBrowser reads
                        // [0]["data"].
                        var data = (JArray.FromObject(msg.Data)[0][0]).ToObject<SecondaryRemoteInfoMsg>();
                        // Routes the handler's acknowledgement back to the original event.
                        data.Ack = o => {
                            msg.Ack(o);
                        };
                        return data;
                    } catch(Exception e) {
                        Logger.LogError("Invalid message received from remote: " + msg.ToJson(), e);
                        msg.Ack("Invalid message received");
                        return default(SecondaryRemoteInfoMsg);
                    }
                })
                .Where(msg => msg != default(SecondaryRemoteInfoMsg));
        }

        public IObservable<LockDownBrowserMsg> LockDownBrowser()
        {
            return _ws.Where(RemoteApiEvents.LockDownBrowser)
                .Select(msg => {
                    try {
                        var data = (JArray.FromObject(msg.Data)[0]["data"]).ToObject<LockDownBrowserMsg>();
                        data.Ack = o => {
                            msg.Ack(o);
                        };
                        return data;
                    } catch(Exception e) {
                        Logger.LogError("Invalid message received from remote: " + msg.ToJson(), e);
                        msg.Ack("Invalid message received");
                        return default(LockDownBrowserMsg);
                    }
                })
                .Where(msg => msg != default(LockDownBrowserMsg));
        }
    }
}
