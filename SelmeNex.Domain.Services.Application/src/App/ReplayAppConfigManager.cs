/*
 * Config manager bound to the relative path "SelmeNex\config.json"; loading and saving live in the
 * base class.
 */
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class ReplayAppConfigManager : AppConfigManager<AppConfig, IReadOnlyAppConfig>, IReplayAppConfigManager
    {
        public ReplayAppConfigManager()
            : base("SelmeNex\\config.json")
        {
            
        }
    }
}
