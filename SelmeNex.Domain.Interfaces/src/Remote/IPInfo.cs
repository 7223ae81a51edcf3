/*
 * An IP address and its subnet, both as strings.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class IPInfo
    {
        public string IPAddress { get; set; }
        public string Subnet { get; set; }
    }
}
