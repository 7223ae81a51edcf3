/*
 * Types for the remote control channel. They include a client interface that connects, optionally
 * with a code, and reports status; message and acknowledgement payloads; and the event names used
 * on the channel. RemoteConnection tracks one connection's name, host, API, config and command
 * subscription and publishes its status, and its Update and Setup methods return the same instance
 * so calls chain. TestPackage and RemoteClientConfig carry settings for a test run and for
 * pairing.
 */
using System;
using SelmeNexService.Contracts;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;

namespace SelmeNex.Domain.Interfaces.Remote
{
    /// <summary>
    /// Exposes the current connection and a status stream; Connect has a no-argument form and one
    /// taking a remote code.
    /// </summary>
    public interface IRemoteClient : IDisposable
    {
        RemoteConnection Connection { get; }

        IObservable<RemoteConnectionStatus> Status { get; }

        void Connect();

        void Connect(string remoteCode);
    }

    /// <summary>
    /// Wraps a raw JSON string; DebugValue shortens long values for display.
    /// </summary>
    public class JsonHolder
    {
        public JsonHolder(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        /// <summary>
        /// Null or empty values return as is, and values under 100 characters come back whole.
        /// Longer ones keep the first and last 50 characters joined by an ellipsis, plus the
        /// length. For example, a 250-character value becomes 50 characters, "...", 50 characters
        /// and " (Length: 250)".
        /// </summary>
        public string DebugValue()
        {
            if (string.IsNullOrEmpty(this.Value)) return this.Value;

            return this.Value.Length < 100
                       ? this.Value
                       : $"{this.Value.Substring(0, 50)}...{this.Value.Substring(this.Value.Length - 50, 50)} (Length: {this.Value.Length})";

        }
    }

    /// <summary>
    /// Generic message pairing an action name with untyped data.
    /// </summary>
    public class Msg : IValidReplayMessage, IValidServiceMessage
    {
        public string action { get; set; }

        public object data { get; set; }
    }

    /// <summary>
    /// Acknowledgement carrying an id and its arguments as a string.
    /// </summary>
    public class Ack : IValidReplayMessage, IValidServiceMessage
    {
        public string id { get; set; }
        public string args { get; set; }
    }



    /// <summary>
    /// Tracks a single remote connection. Its values are plain settable properties, and each fluent
    /// method sets one of them and returns this for chaining.
    /// </summary>
    public class RemoteConnection
    {
        /// <summary>
        /// BehaviorSubject starts at Discovery and replays the latest status to each new
        /// subscriber, so late subscribers still get the current state.
        /// </summary>
        readonly BehaviorSubject<RemoteConnectionStatus> _status = new BehaviorSubject<RemoteConnectionStatus>(RemoteConnectionStatus.Discovery);

        public string Name { get; set; }

        public string Host { get; set; }

        public IRemoteServiceClient Api { get; set; }

        public IRemoteConfig Configuration { get; set; }

        public IDisposable RemoteCommandSubscription { get; set; }

        /// <summary>
        /// Exposed only as IObservable; new values go in through UpdateStatus.
        /// </summary>
        public IObservable<RemoteConnectionStatus> Status => _status;

        public RemoteConnection UpdateStatus(RemoteConnectionStatus status)
        {
            _status.OnNext(status);
            return this;
        }

        public RemoteConnection UpdateCfg(IRemoteConfig cfg)
        {
            Configuration = cfg;
            return this;
        }

        public RemoteConnection UpdateName(string name)
        {
            Name = name;
            return this;
        }

        /// <summary>
        /// Replaces the stored subscription; the previous one is not disposed here.
        /// </summary>
        public RemoteConnection SetupRemoteCommands(IDisposable sub)
        {
            RemoteCommandSubscription = sub;
            return this;
        }
    }

    /// <summary>
    /// Event name strings used on the remote channel; all but LockDownBrowser are get-only
    /// properties returning a constant.
    /// </summary>
    public static class RemoteApiEvents
    {
        public static string AdvertiseForPairing => "replay.advertise";

        public static string Prepared => "prepared";

        public static string SecondaryRemoteInfo => "secondary.remote.info";

        public static string Prepare => "replay.preparation.payload";

        public static string Unpair => "replay.pairing.unpair";

        public static string PairingRejected => "replay.pairing.rejected";
        
        public static string PairingAccepted => "replay.pairing.accepted";

        public static string Testplayer => "testplayer";

        public static string TestPlayerPrepare => "testplayer.prepare";

        public static string ReplayControl => "replay.control";

        /// <summary>
        /// Declared as a static field with an initializer rather than a getter, so it reads like
        /// the others but is assignable.
        /// </summary>
        public static string LockDownBrowser = "replay.control.lockdown";
    }

    /// <summary>
    /// Result of an acknowledged request: a message and an exception text.
    /// </summary>
    public class AckResponse
    {
        public string Message { get; set; }

        public string Exception { get; set; }
    }

    /// <summary>
    /// Adds the paired name and whether the device is paired and prepared.
    /// </summary>
    public class PairResult : AckResponse
    {
        public string Name { get; set; }
        public bool IsPaired { get; set; }
        public bool IsPrepared { get; set; }
    }

    /// <summary>
    /// Settings for a test run; only Id has a setter, and the rest are fixed in the constructor.
    /// </summary>
    public class TestPackage : IMapToExternalDependency
    {
        public string Id { get; set; }
        public string StartUrl { get; }

        public bool ShouldClean { get; }
        public string TestPackageUrl { get; }
        public string Password { get; }

        /// <summary>
        /// Excluded from JSON because it is a delegate.
        /// </summary>
        [JsonIgnore]
        public Action<object> ReportProgress { get; }

        public TestPackage(string id,
                           string testPackageUrl,
                           string password,
                           string startUrl,
                           bool shouldClean,
                           Action<object> progress)
        {
            Id = id;
            StartUrl = startUrl;
            ShouldClean = shouldClean;
            TestPackageUrl = testPackageUrl;
            // Wraps the given callback so it fires at most once. After the first call the captured
            // progress variable is replaced with a no-op, so later reports are dropped; a null
            // callback is skipped.
            ReportProgress = msg =>
                             {
                                 progress?.Invoke(msg);
                                 progress = _ => { };
                             };
            Password = password;
        }
    }

    /// <summary>
    /// Lockdown command carrying an Unlock flag and a callback for acknowledging it.
    /// </summary>
    public class LockDownBrowserMsg : IValidReplayMessage, IValidServiceMessage
    {
        public bool Unlock { get; set; }

        public Action<object> Ack { get; set; }
    }

    /// <summary>
    /// Info on a secondary remote: its IP address, whether it is promoted, and an acknowledgement
    /// callback.
    /// </summary>
    public class SecondaryRemoteInfoMsg : IValidReplayMessage, IValidServiceMessage
    {
        public string IpAddress { get; set; }

        public bool IsPromoted { get; set; }

        public Action<object> Ack { get; set; }
    }

    /// <summary>
    /// Pairing request identifying the device, its address and the test package.
    /// </summary>
    public class PairRequest : IValidReplayMessage, IValidServiceMessage
    {
        public string deviceId { get; set; }

        public string deviceName { get; set; }

        public string address { get; set; }

        public string testPackageId { get; set; }
    }

    /// <summary>
    /// Preparation result naming the device and the test package.
    /// </summary>
    public class PrepareResult : IValidReplayMessage, IValidServiceMessage
    {
        public string deviceId { get; set; }

        public string testPackageId { get; set; }
    }

    /// <summary>
    /// Remote client settings: pairing state and date, primary and secondary remote URLs, what it
    /// was prepared with, and the start URL and path.
    /// </summary>
    public class RemoteClientConfig : IRemoteConfig, IMapToExternalDependency
    {
        public bool IsParied { get; set; }

        public string RemoteUrl { get; set; }

        public string SecondaryRemoteUrl {get;set;}
        public DateTime? LastPairedDate { get; set; }

        public string PreparedWith { get; set; }

        public string StartUrl { get; set; }

        public string StartupPath { get; set; }
    }
}
