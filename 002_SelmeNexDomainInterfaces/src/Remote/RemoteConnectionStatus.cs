namespace SelmeNex.Domain.Interfaces.Remote
{
    /// <summary>
    /// Order follows the connection lifecycle from discovery to reconciliation.
    /// </summary>
    public enum RemoteConnectionStatus
    {
        Discovery,
        Handshaking,
        UnPaired,
        Paired,
        Preparing,
        Prepared,
        Reconciling,
        Reconciled
    }
}
