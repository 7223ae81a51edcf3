/*
 * Lets navigation be requested before a browser is attached. SetNavigationTo stores the function
 * that performs it, and NavigateTo forwards to that function, doing nothing until one is set.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    using System;

    public class ReplayBrowser : IReplayBrowser
    {
        Action<string, bool> _navFunc;

        public string Id { get; set; }
        
        /// <summary>
        /// triggerReset defaults to true and is passed through unchanged.
        /// </summary>
        public void NavigateTo(string url, bool triggerReset = true)
        {
            _navFunc?.Invoke(url, triggerReset);
        }

        public void SetNavigationTo(Action<string, bool> navFunc)
        {
            _navFunc = navFunc;
        }
    }
}
