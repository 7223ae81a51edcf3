/*
 * Calls the embedded page makes into the app. The obsolete base interface keeps the legacy init,
 * version, device record and termination calls. The current interface adds request handling by
 * endpoint and event publishing by API and event name.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Threading.Tasks;

    [Obsolete("These operations were deprecated, but are still maintained to support backwards compatible with legacy branches / \"Online\" test players")]
    public interface IReplayJsLegacyBroswerApi
    {
        void NotifyInitialized();

        string GetAppVersionInfo();

        string GetDeviceRecord();

        void RequestTermination();
    }

    /// <summary>
    /// Inheriting the obsolete interface means every implementer still has to provide the legacy
    /// members.
    /// </summary>
    public interface IReplayJsBrowserApi : IReplayJsLegacyBroswerApi
    {
        Task<string> HandleBrowserRequest(string endpoint, string argsJson);

        void Publish(string apiName, string eventName, string argsJson);
    }
}
