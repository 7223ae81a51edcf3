namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The app's own config store.
    /// </summary>
    public interface IReplayAppConfigManager : IAppConfigManager<AppConfig, IReadOnlyAppConfig>
    {
    }
}
