/*
 * Lists the current IPv4 addresses, with their subnets, as IPInfo items.
 */
using System.Collections.Generic;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IIPAddressProvider
    {
        IEnumerable<IPInfo> CurrentIpV4 { get; }
    }
}
