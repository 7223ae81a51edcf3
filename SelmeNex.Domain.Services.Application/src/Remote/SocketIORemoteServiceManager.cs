/*
 * Opens a socket.io connection to a URL and exposes it as an observable that emits a new remote
 * client every time the socket connects, reconnections included. Socket events drive the stream:
 * connect pushes true into a replayed connection-state subject and emits a client wrapping the
 * socket, and disconnect errors, completes or arms a watchdog depending on its reason. Connect
 * errors are retried or raised according to the reliability manager. Subscribing opens the socket,
 * and disposing the subscription disconnects it. SerilisationExtensions supplies the Newtonsoft
 * JSON helpers used for socket payloads and HTTP bodies.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SelmeNex.Common.Analyser;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Helpers;
using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIORemoteServiceManager : IRemoteServiceManager
    {
        readonly IReplayAppConfigManager _cfg;

        readonly ISocketIOClientFactory _socketClient;
        readonly IAppReliabilityManager _reliabilityManager;
        private readonly IHttpClientWithProxyFactory _httpClientFactory;

        public SocketIORemoteServiceManager(
            IReplayAppConfigManager cfg,
            ISocketIOClientFactory socketClient, IAppReliabilityManager reliabilityManager,
            IHttpClientWithProxyFactory httpClientFactory)
        {
            _cfg = cfg;
            _socketClient = socketClient;
            _reliabilityManager = reliabilityManager;
            _httpClientFactory = httpClientFactory;
        }

        public IObservable<IRemoteServiceClient> Connect(string host)
        {
            return ConnectToRemoteAt(host);
        }
        

        IObservable<IRemoteServiceClient> ConnectToRemoteAt(string url)
        {
            // Everything inside is created per subscription, so each subscriber gets its own
            // socket, its own reconnection flag and its own connection-state subject.
            return Rxn.Create<IRemoteServiceClient>(o =>
            {
                bool isReconnecting = false; //Reconnection State
                IDisposable reconnectWatcher = Disposable.Empty; //Reconnection Watcher
                TimeSpan reconnectionDelayMax = TimeSpan.FromSeconds(5); //Each reconnection attempt will wait for no more than 5 seconds before aborting and trying again
                // A buffer of one lets a client created later see the latest connection state at
                // once.
                var isConnected = new ReplaySubject<bool>( bufferSize: 1);//Known Connection State
                // AutoConnect is off so every handler below is attached before Open runs; delays,
                // attempts and timeout come from the reliability manager, the delay is capped at
                // five seconds, and the transport starts as polling and may upgrade to websocket.
                var socket = _socketClient.Create(url, new IO.Options
                {
                    AutoConnect = false,
                    Reconnection = true,
                    Transports = ImmutableList.Create("polling", "websocket"),
                    ReconnectionDelay = (long)_reliabilityManager.ReconnectionDelay.TotalMilliseconds,
                    ReconnectionDelayMax = (long)reconnectionDelayMax.TotalMilliseconds,
                    ReconnectionAttempts = _reliabilityManager.ReconnectionAttempts,
                    IgnoreServerCertificateValidation = false,
                    Timeout = (long)_reliabilityManager.ConnectionTimeout.TotalMilliseconds,
                    Secure = true,
                    Upgrade = true,
                });

                //https://github.com/Quobject/SocketIoClientDotNet/blob/master/SocketIoClientDotNet.Tests/Manager/ConnectTests.cs
                socket.On(Socket.EVENT_CONNECT, () =>
                {
                    isReconnecting = false;
                    isConnected.OnNext(true);
                    Logger.LogInfo("Connected", url);
                    // Every connect, reconnects included, emits a new client that shares this
                    // socket and the same isConnected subject.
                    o.OnNext(new RemoteEventServiceClient(new SocketIOEventClient(url, socket, _httpClientFactory), _cfg, isConnected));
                });
                socket.On(Socket.EVENT_DISCONNECT, e =>
                {
                    isConnected.OnNext(false);
                    // The reason text picks the outcome: a server-side disconnect errors the
                    // stream, a client-side one completes it, and anything else is treated as a
                    // dropped link.
                    if (e.ToString().Contains("io server disconnect"))
                    {
                        o.OnError(new Exception("Disconnected because the server forcefully terminated the connection, probably due to an error in a the server's message handler"));
                        return;
                    }

                    if (e.ToString().Contains("io client disconnect"))
                    {
                        Logger.LogInfo("Disconnecting", url);
                        o.OnCompleted();
                        return;
                    }

                    Logger.LogError("Disconnected, reconnecting", url, new Exception(e.ToString()));
                    isReconnecting = true;
                    // The watchdog fires six seconds after the drop (five-second maximum delay
                    // plus one) and errors the stream, unless a reconnect event disposes it first.
                    reconnectWatcher = Observable.Timer(reconnectionDelayMax + TimeSpan.FromSeconds(1), ReplayToRemoteBuisnessWorkflow.Scheduler).Do(_ => //Just in case the internal reconnection logic fails, abort for them and use my own
                    {
                        o.OnError(new Exception("Automatic reconnection aborted due to error condition"));
                    }).Subscribe();
                });
                socket.On(Socket.EVENT_CONNECT_ERROR, async e =>
                {
                    // While reconnecting, connect errors are left to the library; otherwise the
                    // reliability manager decides asynchronously whether to call Connect again or
                    // error the stream with the error text.
                    if (isReconnecting) return;
                    if (await _reliabilityManager.ShouldRetryWebSocket(e.ToString()))
                        socket.Connect();
                    else
                        o.OnError(new Exception(e.ToString()));
                });
                // Raised once the library has used up its configured reconnection attempts.
                socket.On(Socket.EVENT_RECONNECT_FAILED, () =>
                {
                    o.OnError(
                        new Exception(
                            $"Failed to reconnect within configured amount of attempts: {_reliabilityManager.ReconnectionAttempts}"));
                });
                // General socket errors are only logged and do not end the stream.
                socket.On(Socket.EVENT_ERROR, e =>
                {
                    Logger.LogError("During socketIO session", url, new Exception(e.ToString()));
                });
                socket.On(Socket.EVENT_RECONNECT, e =>
                {
                    reconnectWatcher.Dispose();
                    Logger.LogDebug($"Reconnecting socketIO session: Attempt #{e}", url);
                });
                Logger.LogInfo("Connecting", url);
                socket.Open();
                return Disposable.Create(() =>
                {
                    Logger.LogInfo("Disconnecting gracefully", url);
                    socket.Disconnect();
                });
            });
        }
    }

    public static class SerilisationExtensions
    {
        public static string ToJson<T>(this T obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }

        public static T FromJson<T>(this string jsonObj)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonObj);
        }

        /// <summary>
        /// Strings pass through unchanged; anything else becomes a JObject, and JObject.FromObject
        /// throws for values that do not serialize to a JSON object, such as numbers or arrays.
        /// </summary>
        public static object ForSocketIO<T>(this T obj)
        {
            var str = obj as string;
            if (str != null)
                return str;
            return Newtonsoft.Json.Linq.JObject.FromObject(obj);
        }
    }
}
