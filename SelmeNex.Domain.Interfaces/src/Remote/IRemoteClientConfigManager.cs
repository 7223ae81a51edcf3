namespace SelmeNex.Domain.Interfaces.Remote
{
    /// <summary>
    /// The remote pairing config store.
    /// </summary>
    public interface IRemoteClientConfigManager : IAppConfigManager<RemoteClientConfig, IRemoteConfig>
    {
    }
}
