/*
 * Browser form that also exposes its dialog result and a flag for bypassing cleanup on safe exit.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Windows.Forms;

    public interface IBrowserForm : IAppForm, IDisposable
    {
        DialogResult DialogResult { get; }
        bool SafeExit_CleanupBypass { get; }
    }
}
