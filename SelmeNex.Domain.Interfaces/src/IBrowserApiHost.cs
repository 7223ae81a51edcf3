/*
 * Wraps an embedded browser control. It bridges JavaScript calls to the IBrowserApiHandler
 * instances added with AddApiHandler, reaching them by endpoint through GetHandlingTask. It
 * exposes the address, console output and started state as observable streams, and offers
 * navigation, reload, developer tools and Invoke for running delegates on the control.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Reactive;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public interface IBrowserApiHost
    {
        void SetupJsApiBridge(IReplayJsBrowserApi apiToUse);

        void AddApiHandler(IBrowserApiHandler apiHandler);
        
        Task<string> GetHandlingTask(string endpoint, string argsJson);

        event EventHandler TerminationRequest;

        IObservable<string> Address { get; }

        Control Control { get; }

        object Invoke(Delegate action);

        void ShowDevTools();

        void Reload(bool clearCache);

        /// <summary>
        /// Navigation returns an observable of strings rather than completing synchronously.
        /// </summary>
        IObservable<string> NavigateTo(string url);

        IObservable<string> Console { get; }

        IObservable<bool> IsStarted { get; }
    }
}
