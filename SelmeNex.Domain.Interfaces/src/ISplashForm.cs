/*
 * Splash form that shows the version and displays init steps. Each step has a title and an
 * optional failure message, action and delay.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface ISplashForm : IAppForm, IDisposable
    {
        void SetVersion(string version);

        void ShowInitStep(string title, string failMessage = null, Action action = null, TimeSpan? delay = null);
    }
}
