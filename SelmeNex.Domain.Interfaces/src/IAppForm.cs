/*
 * Minimal form abstraction matching the Windows Forms Show, Close, ShowDialog and Invoke calls, so
 * forms can be driven and disposed through an interface.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Windows.Forms;

    public interface IAppForm : IDisposable
    {
        void Show();

        void Close();

        DialogResult ShowDialog(IWin32Window owner);

        object Invoke(Delegate toInvoke);
    }
}
