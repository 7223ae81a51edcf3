/*
 * Holds a remote device's address as a string.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{

    public class RemoteDeviceInfo
    {
        public string Address { get; set; }

    }
}
