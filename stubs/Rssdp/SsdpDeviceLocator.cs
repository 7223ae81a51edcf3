// Stand-in for the Rssdp library's device locator (the package is not served here): sends a real
// SSDP M-SEARCH over UDP to SSDP_ENDPOINT (127.0.0.1:1900 when unset) and raises DeviceAvailable
// once per answering device whose type (ST) passes NotificationFilter, with its LOCATION header as
// DescriptionLocation.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Rssdp
{
    public class DiscoveredSsdpDevice
    {
        public Uri DescriptionLocation { get; set; }
    }

    public class DeviceAvailableEventArgs : EventArgs
    {
        public DeviceAvailableEventArgs(DiscoveredSsdpDevice discoveredDevice, bool isNewlyDiscovered)
        {
            DiscoveredDevice = discoveredDevice;
            IsNewlyDiscovered = isNewlyDiscovered;
        }

        public DiscoveredSsdpDevice DiscoveredDevice { get; }

        public bool IsNewlyDiscovered { get; }
    }

    public class SsdpDeviceLocator : IDisposable
    {
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        private readonly HashSet<string> _seen = new HashSet<string>();
        private volatile bool _disposed;

        public string NotificationFilter { get; set; }

        public event EventHandler<DeviceAvailableEventArgs> DeviceAvailable;

        public static IPEndPoint Endpoint
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("SSDP_ENDPOINT");
                var parts = (string.IsNullOrWhiteSpace(setting) ? "127.0.0.1:1900" : setting).Split(':');
                return new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            }
        }

        /// <summary>Starts receiving answers on this locator's socket.</summary>
        public void StartListeningForNotifications()
        {
            Task.Run(async () =>
            {
                while (!_disposed)
                {
                    UdpReceiveResult received;
                    try
                    {
                        received = await _udp.ReceiveAsync();
                    }
                    catch (Exception)
                    {
                        if (_disposed) return;
                        continue;
                    }
                    OnMessage(Encoding.UTF8.GetString(received.Buffer));
                }
            });
        }

        public Task SearchAsync(string searchTarget)
        {
            var request = "M-SEARCH * HTTP/1.1\r\n" +
                          "HOST: 239.255.255.250:1900\r\n" +
                          "MAN: \"ssdp:discover\"\r\n" +
                          "MX: 1\r\n" +
                          "ST: " + searchTarget + "\r\n\r\n";
            var bytes = Encoding.UTF8.GetBytes(request);
            return _udp.SendAsync(bytes, bytes.Length, Endpoint);
        }

        private void OnMessage(string message)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Only search answers are read and NOTIFY announcements are dropped, whereas Rssdp's
            // locator also reports devices that announce themselves with ssdp:alive.
            if (lines.Length == 0 || !lines[0].StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase))
                return;
            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            if (!headers.TryGetValue("LOCATION", out var location) || !Uri.TryCreate(location, UriKind.Absolute, out var uri))
                return;
            headers.TryGetValue("ST", out var type);
            if (!string.IsNullOrEmpty(NotificationFilter) && NotificationFilter != "ssdp:all" && type != NotificationFilter)
                return;
            headers.TryGetValue("USN", out var usn);
            bool isNew;
            lock (_seen)
                isNew = _seen.Add(usn ?? location);
            DeviceAvailable?.Invoke(this, new DeviceAvailableEventArgs(
                new DiscoveredSsdpDevice { DescriptionLocation = uri }, isNew));
        }

        public void Dispose()
        {
            _disposed = true;
            _udp.Dispose();
        }
    }
}
