/*
 * Handles proxy authentication failures by prompting the user for credentials on the host form and
 * passing them to every credential consumer, including its own HTTP handler. HTTP traffic uses
 * HttpHandler, which wraps the shared handler in HttpErrorReliabilityHandler so that a 407
 * response calls ShouldRetryHttp. Websocket errors arrive as text through ShouldRetryWebSocket.
 * Both paths go through AttemptToSetProxyCredentials, which waits for a host form, gets
 * credentials on its UI thread and applies them with SetCredentials. Cached credentials are handed
 * out once before the dialog is shown again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Services.Application.App
{
    public class AppReliabilityManager : IAppReliabilityManager, IWebProxyProvider, IDisposable
    {
        private readonly IFormFactory _formFactory;
        private readonly IAppModuleLoader _app;
        private readonly IRequireProxyCredentials[] _setAuth;
        /// <summary>
        /// One handler instance sits under every wrapper HttpHandler returns, and it is added to
        /// _setAuth so that credential updates reach it.
        /// </summary>
        private readonly HttpMessageHandlerWithProxyAuth _handler = new HttpMessageHandlerWithProxyAuth();
        /// <summary>
        /// True while a credential request is in flight; only the websocket path checks it.
        /// </summary>
        private bool _isPrompting = false;
        private ICredentials _cacheCredentials;
        /// <summary>
        /// Records that the cached credentials were already handed out once, so the next request
        /// shows the dialog again.
        /// </summary>
        private bool _usedCachedCredentials;

        public int ReconnectionAttempts { get { return 10000; } }
        public TimeSpan ReconnectionDelay { get { return TimeSpan.FromSeconds(30); } }
        public HttpMessageHandler HttpHandler
        {
            // Each read builds a new wrapper around the same _handler, so all resulting clients
            // share its credentials.
            get { return new HttpErrorReliabilityHandler(this, _handler); }
        }

        public TimeSpan ConnectionTimeout { get { return TimeSpan.FromMinutes(5); } }

        public AppReliabilityManager(IFormFactory formFactory, IAppModuleLoader app, IRequireProxyCredentials[] setAuth)
        {
            _formFactory = formFactory;
            _app = app;
            // Appending _handler means SetCredentials updates the HTTP handler as well as the
            // injected consumers.
            _setAuth = setAuth.Concat(new [] {_handler}).ToArray();
        }

        public Task<bool> ShouldRetryWebSocket(string error)
        {
            // Only error text containing the 407 message triggers a prompt. Any other error, or a
            // prompt already running, returns false and no retry happens.
            if (_isPrompting || !error.Contains("(407) Proxy Authentication Required", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(false);
            }

            return AttemptToSetProxyCredentials();
        }
        
        public Task<bool> ShouldRetryHttp(HttpStatusCode error)
        {
            if (error != HttpStatusCode.ProxyAuthenticationRequired)
            {
                return Task.FromResult(false);
            }

            return AttemptToSetProxyCredentials();
        }

        private Task<bool> AttemptToSetProxyCredentials()
        {
            // If GetCredentials faults, reading c.Result throws and faults the continuation. The
            // await rethrows it into the catch, which clears the flag and returns false. A null
            // result (dialog cancelled) also returns false.
            return Task.Run(async () =>
            {
                try
                {
                    _isPrompting = true;
                    return await GetCredentials()
                        .ContinueWith(c =>
                        {
                            _isPrompting = false;
                            if (c.Result == null)
                            {
                                Logger.LogInfo("No credentials supplied - aborting");
                                return false;
                            }

                            SetCredentials(c.Result);
                            return true;
                        });
                }
                catch (Exception e)
                {
                    _isPrompting = false;
                    Logger.LogError("While obtaining proxy credentials", e);
                    return false;
                }
            });
        }

        public void SetCredentials(ICredentials credentials)
        {
            // Reads the credential for a fixed localhost URI only to log the user name and domain;
            // the password is not logged.
            var cred = credentials.GetCredential(new Uri("http://localhost/"), "");
            Logger.LogInfo("Setting proxy authentication credentials to " + cred.UserName + "@" + cred.Domain);
            foreach (var c in _setAuth)
            {
                c.SetCredentials(credentials);
            }
        }

        public Task<ICredentials> GetCredentials()
        {
            return WhenAppHostReady()
                .SelectMany(host =>
                {
                    var getCredentials = new TaskCompletionSource<ICredentials>();

                    // Runs on the form's UI thread, where the dialog has to be shown.
                    host.Invoke(new Action(() =>
                    {
                        ICredentials credentials = _cacheCredentials;

                        // Trace with an empty cache: the first call shows the dialog, the second
                        // returns the cached value and sets the flag, and the third shows the
                        // dialog again. A cancelled dialog caches null, so the next call prompts
                        // again.
                        if (_cacheCredentials == null || _usedCachedCredentials)
                        {
                            var dialog = _formFactory.Create<IHttpAuthDialog>();
                            credentials = _formFactory.ShowDialogOnHost(dialog, host) == DialogResult.OK
                                ? new NetworkCredential(dialog.Username, dialog.Password, dialog.Domain)
                                : null;
                            _usedCachedCredentials = false;
                        }
                        else
                        {
                            _usedCachedCredentials = true;
                        }

                        getCredentials.SetResult(credentials);
                        _cacheCredentials = credentials;
                    }));

                    return getCredentials.Task;
                })
                .ToTask();
        }

        private IObservable<IAppForm> WhenAppHostReady()
        {
            // Polls the host every second until the first one that is not null.
            var hostPoller = Observable.Interval(TimeSpan.FromSeconds(1), ReplayToRemoteBuisnessWorkflow.Scheduler)
                .Select(_ => _app.Host);

            // FirstOrDefaultAsync completes on the first non-null host and then unsubscribes,
            // which stops the polling. The first check happens one second after subscription.
            return hostPoller
                .Where(host => host != null)
                .FirstOrDefaultAsync();
        }

        public void Dispose()
        {
            _handler?.Dispose();
        }
    }
}
