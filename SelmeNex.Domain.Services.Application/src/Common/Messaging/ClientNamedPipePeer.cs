/*
 * Lets the app talk to the companion service over a named pipe in line-delimited JSON.
 * ValidServiceMessageProvider supplies the allowed message types, and ClientNamedPipePeer checks
 * both outgoing requests and incoming messages against that list. Start runs a background loop
 * that connects, reads lines and, when the connection drops, fails pending requests, raises
 * Disconnected and tries again after a second. The loop ends once Stop or the caller's token
 * cancels it. RequestAsync sends an envelope with a fresh id and waits on a TaskCompletionSource
 * in a shared dictionary, which OnLine completes when a reply with that id as ReplyTo arrives.
 * Requests are accepted only while the loop holds a live connection and writer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelmeNexService.Contracts;

namespace SelmeNex.Common.Messaging
{
    /// <summary>
    /// The message types that may cross the pipe.
    /// </summary>
    public interface IValidServiceMessageProvider
    {
        IEnumerable<Type> ValidMessageTypes { get; }
    }

    /// <summary>
    /// Every IValidServiceMessage type of the contracts.
    /// </summary>
    public class ValidServiceMessageProvider : IValidServiceMessageProvider
    {
        /// <summary>
        /// Interfaces count as abstract in reflection, so the marker interface itself is left out
        /// and only concrete classes remain; the scan runs once per provider instance.
        /// </summary>
        public IEnumerable<Type> ValidMessageTypes { get; } = typeof(IValidServiceMessage).Assembly.GetTypes()
            .Where(t => typeof(IValidServiceMessage).IsAssignableFrom(t) && !t.IsAbstract)
            .ToArray();
    }
}

namespace SelmeNex.Common.Messaging.NamedPipePeers
{
    /// <summary>
    /// Client end of a named pipe. Each line on the pipe is one JSON envelope:
    /// {"Id", "Type", "Payload"} for a message, {"Id", "ReplyTo", "Payload", "Error"} for a reply.
    /// Start keeps connecting until Stop; requests wait for the reply with their id.
    /// </summary>
    public class ClientNamedPipePeer : IDisposable
    {
        /// <summary>
        /// Serves both as the connect timeout and as the pause between attempts.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
        private readonly string _serverName;
        private readonly string _pipeName;
        private readonly IValidServiceMessageProvider _provider;
        private readonly Action<object> _onMessage;
        /// <summary>
        /// Requests still awaiting a reply, keyed by envelope id. An entry leaves when its reply
        /// arrives or when the connection drops.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JToken>> _pending =
            new ConcurrentDictionary<string, TaskCompletionSource<JToken>>();
        private CancellationTokenSource _cts;
        private NamedPipeClientStream _pipe;
        private StreamWriter _writer;

        public ClientNamedPipePeer(string serverName, string pipeName, IValidServiceMessageProvider provider, Action<object> onMessage)
        {
            _serverName = serverName;
            _pipeName = pipeName;
            _provider = provider;
            _onMessage = onMessage;
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<Exception> Error;

        public bool IsConnected { get; private set; }

        public void Start(CancellationToken ct)
        {
            // A second Start while a loop runs is ignored; once Stop clears _cts, Start can begin
            // a new loop.
            if (_cts != null)
                return;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _cts.Token;
            Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            _cts?.Cancel();
            _cts = null;
            // ReadLineAsync takes no token, so disposing the pipe is what breaks off a pending
            // read and lets the loop see the cancelled token.
            _pipe?.Dispose();
        }

        public Task RequestAsync(object message)
        {
            return RequestAsync<object>(message);
        }

        public async Task<T> RequestAsync<T>(object message)
        {
            // The check is by exact runtime type, so a subclass of a listed type is refused.
            if (!_provider.ValidMessageTypes.Contains(message.GetType()))
                throw new ArgumentException($"{message.GetType().FullName} is not a valid service message.");
            // Read once into a local, so the loop clearing _writer on a disconnect cannot null it
            // between the check and the write.
            var writer = _writer;
            if (!IsConnected || writer == null)
                throw new InvalidOperationException($"Not connected to the pipe \"{_pipeName}\".");

            var id = Guid.NewGuid().ToString();
            // Continuations run asynchronously, so completing a reply from the read loop does not
            // run the caller's code on the reader and stall reading.
            var reply = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the write, so a fast reply always finds its id.
            _pending[id] = reply;
            var envelope = new JObject
            {
                ["Id"] = id,
                ["Type"] = message.GetType().FullName,
                ["Payload"] = JToken.FromObject(message),
            };
            // The lock keeps lines from concurrent requests from interleaving on the pipe.
            lock (writer)
                writer.WriteLine(envelope.ToString(Formatting.None));

            // There is no timeout: the wait ends only on a reply or when a disconnect fails it.
            var payload = await reply.Task;
            // A missing or null payload gives default(T). For example, a reply without Payload to
            // RequestAsync<bool> yields false.
            return payload == null || payload.Type == JTokenType.Null ? default(T) : payload.ToObject<T>();
        }

        private async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        _pipe = pipe;
                        // Blocks up to one second. If no server answers, TimeoutException is
                        // swallowed below and the loop retries after the delay.
                        pipe.Connect((int)RetryDelay.TotalMilliseconds);
                        var reader = new StreamReader(pipe);
                        // AutoFlush sends each envelope at once, because the server reads line by
                        // line.
                        _writer = new StreamWriter(pipe) { AutoFlush = true };
                        IsConnected = true;
                        Connected?.Invoke(this, EventArgs.Empty);
                        string line;
                        // Null means the server closed its end, which ends the connection just as
                        // an error does.
                        while ((line = await reader.ReadLineAsync()) != null)
                            OnLine(line);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    // Errors are reported only while not stopping. After cancellation, the failure
                    // caused by disposing the pipe falls to the silent clause below.
                    Error?.Invoke(this, e);
                }
                catch (Exception)
                {
                }

                // Runs once per successful connection, however it ended, so Disconnected always
                // pairs with an earlier Connected.
                if (IsConnected)
                {
                    IsConnected = false;
                    _writer = null;
                    // Waiting requests fail with IOException instead of hanging, since their
                    // replies can no longer arrive. TryRemove keeps this from racing with a reply
                    // completing the same entry.
                    foreach (var id in _pending.Keys)
                        if (_pending.TryRemove(id, out var waiting))
                            waiting.TrySetException(new IOException($"The pipe \"{_pipeName}\" was disconnected."));
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }

                try
                {
                    // The token also cuts the delay short, and the while condition then ends the
                    // loop.
                    await Task.Delay(RetryDelay, ct);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private void OnLine(string line)
        {
            // A line that is not JSON throws into RunAsync's handler, which reports it and drops
            // the connection.
            var envelope = JObject.Parse(line);
            var replyTo = (string)envelope["ReplyTo"];
            if (replyTo != null)
            {
                // A reply whose id is unknown or already failed is dropped.
                if (_pending.TryRemove(replyTo, out var waiting))
                {
                    var error = (string)envelope["Error"];
                    // The service's error text reaches the awaiting caller as a plain Exception.
                    if (error != null)
                        waiting.TrySetException(new Exception(error));
                    else
                        waiting.TrySetResult(envelope["Payload"]);
                }
                return;
            }

            var typeName = (string)envelope["Type"];
            // Incoming messages are matched by full type name against the same list used for
            // outgoing ones.
            var type = _provider.ValidMessageTypes.FirstOrDefault(t => t.FullName == typeName);
            if (type == null)
            {
                Error?.Invoke(this, new InvalidDataException($"{typeName} is not a valid service message."));
                return;
            }
            // Runs on the read loop, so a slow handler delays every later reply.
            _onMessage?.Invoke(envelope["Payload"].ToObject(type));
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
