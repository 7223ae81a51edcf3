/*
 * Runs the container built by Program.BuildContainer against two node processes, an authenticating
 * HTTP proxy on port 3129 and the remote server, to check how a 407 leads to the credential
 * prompt. The constructor routes WebRequest's default proxy through that port and makes the form
 * factory return the same TestDialog for every form. It then shows a windowless TestHost, because
 * the prompt only appears once a host is shown. Dispose restores the process-wide default proxy
 * before stopping the container and the processes, so later tests are not routed through a proxy
 * that has stopped.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Example;
using StructureMap;

namespace SelmeNex.Tests
{
    /// <summary>
    /// The proxy prompt through the start's container, with the proxy stand-in (user alice, password
    /// s3cret) in front of the remote stand-in, and a test host and dialog answering the prompt.
    /// </summary>
    public class ProxyTests : IDisposable
    {
        private const string Package = "https://selmenex-remote.test:8443/packages/test.zip";
        /// <summary>
        /// The arguments give the port and the account the proxy accepts. These match the Username
        /// and Password that TestDialog returns.
        /// </summary>
        private readonly StartedProcess _proxy = new StartedProcess("node", "proxy.js 3129 alice s3cret", Path.Combine(StartedProcess.Stubs, "proxy"));
        private readonly StartedProcess _remote = new StartedProcess("node", "server.js", Path.Combine(StartedProcess.Stubs, "remote"));
        /// <summary>
        /// Saved so Dispose can put the process-wide setting back.
        /// </summary>
        private readonly IWebProxy _defaultProxy = WebRequest.DefaultWebProxy;
        private readonly TestDialog _dialog = new TestDialog();
        private readonly IContainer _container;

        public ProxyTests()
        {
            // Both processes print "listening" once ready. Tests must not send anything before
            // that.
            Assert.True(_proxy.WaitFor("listening") && _remote.WaitFor("listening"));
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3129");
            _container = Program.BuildContainer(c => c.For<IFormFactory>().Use(new FormFactory((type, args) => _dialog)));
            _container.GetInstance<IAppModuleLoader>().Show(new TestHost());
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _defaultProxy;
            _container.Dispose();
            _proxy.Dispose();
            _remote.Dispose();
        }

        /// <summary>
        /// HttpWebRequest throws WebException for error statuses, so the filter pulls the status
        /// out of its response. Failures that come without a response still throw.
        /// </summary>
        private static HttpStatusCode Fetch()
        {
            try
            {
                using (var response = (HttpWebResponse)WebRequest.Create(Package).GetResponse())
                    return response.StatusCode;
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return response.StatusCode;
            }
        }

        [Fact]
        public async Task A_socket_407_prompts_on_the_host_and_the_retry_goes_through_with_the_credentials()
        {
            // The first request has no credentials, so the proxy answers 407.
            Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, Fetch());
            _dialog.Answer = DialogResult.OK;

            // The text contains "(407) Proxy Authentication Required", which is what makes
            // ShouldRetryWebSocket prompt. With OK answered, it keeps the dialog's credentials and
            // returns true.
            var retry = await _container.GetInstance<IAppReliabilityManager>()
                .ShouldRetryWebSocket("xhr poll error: The remote server returned an error: (407) Proxy Authentication Required.");

            Assert.True(retry);
            Assert.Equal(1, _dialog.Shown);
            // The credentials now reach WebRequest's requests, so a plain fetch through the proxy
            // succeeds.
            Assert.Equal(HttpStatusCode.OK, Fetch());
            Assert.True(_proxy.WaitFor("with credentials -> allowed"));
        }

        [Fact]
        public async Task A_cancelled_prompt_gives_up_on_an_http_407()
        {
            // Set only for this test and cleared in finally, because environment variables are
            // shared by every test in the process.
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:3129");
            try
            {
                _dialog.Answer = DialogResult.Cancel;
                var client = _container.GetInstance<IHttpClientWithProxyFactory>().Create();

                var response = await client.GetAsync(Package);

                // After one cancelled prompt, the 407 response reaches the caller instead of an
                // exception.
                Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, response.StatusCode);
                Assert.Equal(1, _dialog.Shown);
            }
            finally
            {
                Environment.SetEnvironmentVariable("https_proxy", null);
            }
        }

        [Fact]
        public async Task A_407_before_the_host_window_shows_prompts_once_it_does()
        {
            _dialog.Answer = DialogResult.OK;
            // A separate container with no host shown yet. The retry starts first, and the prompt
            // may only appear once a host is shown 2.5 seconds later.
            using (var container = Program.BuildContainer(c => c.For<IFormFactory>().Use(new FormFactory((type, args) => _dialog))))
            {
                var retry = container.GetInstance<IAppReliabilityManager>()
                    .ShouldRetryWebSocket("xhr poll error: The remote server returned an error: (407) Proxy Authentication Required.");
                await Task.Delay(2500);
                container.GetInstance<IAppModuleLoader>().Show(new TestHost());

                Assert.True(await retry);
                Assert.Equal(1, _dialog.Shown);
            }
        }

        /// <summary>A host and a prompt without windows, so no WinForms context captures the test's awaits.</summary>
        private class TestHost : IAppForm
        {
            public void Show() { }
            public void Close() { }
            public void Dispose() { }
            public virtual DialogResult ShowDialog(IWin32Window owner) => DialogResult.None;
            /// <summary>
            /// Runs the delegate directly on the calling thread.
            /// </summary>
            public object Invoke(Delegate toInvoke) => toInvoke.DynamicInvoke();
        }

        private class TestDialog : TestHost, IHttpAuthDialog
        {
            /// <summary>
            /// Answer is what the next ShowDialog returns. Shown counts the prompts so tests can
            /// require exactly one.
            /// </summary>
            public DialogResult Answer;
            public int Shown;

            public string Domain => "";
            public string Username => "alice";
            public string Password => "s3cret";

            public override DialogResult ShowDialog(IWin32Window owner)
            {
                Shown++;
                return Answer;
            }
        }
    }
}
