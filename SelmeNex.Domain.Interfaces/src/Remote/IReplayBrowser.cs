/*
 * Browser whose navigation can be routed through a supplied delegate that takes the URL and the
 * reset flag.
 */
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IReplayBrowser
    {
        string Id { get; set; }

        void NavigateTo(string url, bool triggerReset = true);

        void SetNavigationTo(Action<string, bool> navFunc);
    }
}
