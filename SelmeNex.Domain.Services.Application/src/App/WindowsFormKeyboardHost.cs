/*
 * Adapts a WinForms control to IKeyboardHost. Invoke uses Control.Invoke to run the delegate on
 * the control's UI thread, blocking until it returns.
 */
using System;
using System.Windows.Forms;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class WindowsFormKeyboardHost : IKeyboardHost
    {
        private readonly Control _host;

        public WindowsFormKeyboardHost(Control host)
        {
            _host = host;
        }

        public object Invoke(Delegate d)
        {
            return _host.Invoke(d);
        }
    }
}
