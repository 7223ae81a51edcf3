/*
 * Stages of a remote connection, from discovery and disconnection through pairing, preparation and
 * reconciliation.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public enum RemoteConnectionStatus
    {
        Discovery,
        Disconnected,
        UnPaired,
        Handshaking,
        Completed,
        Paired,
        Preparing,
        Prepared,
        Reconciling,
        Reconciled
    }
}
