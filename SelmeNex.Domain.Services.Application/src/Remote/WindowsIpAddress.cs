/*
 * Lists the machine's IPv4 unicast addresses with their subnet masks across all network
 * interfaces, and logs each one when the provider is constructed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using SelmeNex.Common.Analyser;
using SelmeNex.Domain.Interfaces.Remote;
namespace SelmeNex.Domain.Services.Application.Remote
{
    public class WindowsIpAddress : IIPAddressProvider
    {

        public WindowsIpAddress()
        {
            foreach (var ip in CurrentIpV4)
                Logger.LogInfo("NIC Found: " + ip.IPAddress + " / " + ip.Subnet);
        }

        /// <summary>
        /// The interfaces are queried again on every enumeration, and down or loopback interfaces
        /// are not filtered out.
        /// </summary>
        public IEnumerable<IPInfo> CurrentIpV4 => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(w => w.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(n => new IPInfo()
            {
                IPAddress = n.Address.ToString(),
                Subnet = n.IPv4Mask.ToString()
            });
        
    }
}
