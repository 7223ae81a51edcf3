/*
 * Builds the example's main window from three docked rows and ties it to the browser, lock and
 * remote services it is given. Each navigation the browser reports is run through the current URL
 * handler and shown in the address row. Lock status changes appear as text, and the Connect button
 * passes the trimmed code to the remote client. Label updates go through the UI thread once the
 * window has a handle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Example
{
    /// <summary>
    /// Stands in for the browser window: shows the address the browser is sent to, the lock
    /// status, and takes a remote code to connect to.
    /// </summary>
    public class HostForm : Form, IAppForm
    {
        private readonly RemoteUrlHandler _remoteUrls;
        private readonly DefaultAppUrlHandler _defaultUrls;
        public readonly Label Address = new Label { Dock = DockStyle.Top, Height = 40 };
        public readonly Label LockStatus = new Label { Dock = DockStyle.Top, Height = 24 };
        public readonly TextBox RemoteCode = new TextBox { Dock = DockStyle.Fill };
        public readonly Button Connect = new Button { Text = "Connect", Dock = DockStyle.Right };

        public HostForm(IReplayBrowser browser, ILockedDownBrowserService lockService, IRemoteClient remote,
            IRemoteClientConfigManager remoteCfg, IReplayAppConfigManager appCfg)
        {
            _remoteUrls = new RemoteUrlHandler(remoteCfg, appCfg);
            _defaultUrls = new DefaultAppUrlHandler(appCfg);
            Text = "SelmeNex";
            ClientSize = new Size(640, 140);
            Connect.Click += (s, e) => remote.Connect(RemoteCode.Text.Trim());
            var codeRow = new Panel { Dock = DockStyle.Top, Height = 28 };
            // Added first, so this Fill box is laid out last and takes the width left between the
            // label and the button.
            codeRow.Controls.Add(RemoteCode);
            codeRow.Controls.Add(Connect);
            codeRow.Controls.Add(new Label { Text = "Remote code:", Dock = DockStyle.Left, Width = 90 });
            // Top-docked controls are laid out from the last one added, so Address ends up at the
            // top, then LockStatus, then this row.
            Controls.Add(codeRow);
            Controls.Add(LockStatus);
            Controls.Add(Address);

            // The reset flag is ignored. Handler is evaluated on every navigation, so the shown
            // address switches as soon as the remote config gains or loses a startup URL.
            browser.SetNavigationTo((url, reset) => OnUi(() => Address.Text = "URL: " + Handler.Intercept(url)));
            lockService.Status.Subscribe(s => OnUi(() => LockStatus.Text = s.IsLocked ? "Locked" : "Unlocked"));
            browser.NavigateTo(Handler.StartupUrl);
        }

        /// <summary>The remote's startup address while it has one, else the app's own.</summary>
        private IAppUrlHandler Handler => _remoteUrls.StartupUrl != null ? (IAppUrlHandler)_remoteUrls : _defaultUrls;

        private void OnUi(Action action)
        {
            // BeginInvoke throws before a window handle exists, so updates made during
            // construction set the label directly on the calling thread.
            if (IsHandleCreated)
                BeginInvoke(action);
            else
                action();
        }
    }
}
