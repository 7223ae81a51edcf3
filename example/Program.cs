/*
 * Wires up and runs the example host. A StructureMap container supplies every service, and the
 * service client gets up to three seconds to connect. The module loader then loads its modules and
 * shows them with the host form, and the loader is unloaded and the client stopped after
 * formFactory.Show returns. The form factory is initialised before any form is resolved or shown.
 */
using System;
using System.Linq;
using System.Threading;
using SelmeNex.Common.Messaging;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;
using StructureMap;

namespace SelmeNex.Example
{
    /// <summary>
    /// The host program's part: builds the container, starts the service client, loads the
    /// modules, runs the host window and unloads when it closes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var container = BuildContainer();
            var formFactory = container.GetInstance<IFormFactory>();
            formFactory.Init();

            var service = container.GetInstance<ISelmeNexServiceClient>();
            // Starts set if the client is already connected, so the wait below returns at once;
            // otherwise the Connected handler sets it.
            var connected = new ManualResetEventSlim(service.IsConnected);
            service.Connected += (s, e) => connected.Set();
            service.Start();
            // The result is ignored, so after three seconds startup continues without the service.
            connected.Wait(TimeSpan.FromSeconds(3));

            var loader = container.GetInstance<IAppModuleLoader>();
            // The restart flag comes only from the --is-restart argument, and the loader's
            // progress lines go to the console.
            loader.Load(Console.WriteLine, args.Contains("--is-restart"), container.GetInstance<IAppServices>().ShouldClean());

            var host = container.GetInstance<HostForm>();
            loader.Show(host);
            formFactory.Show(host);

            loader.Unload(restart: false, safeExit: false);
            service.Stop();
        }

        /// <summary>
        /// The Remote module and the app-wide services; overrides replace any of them.
        /// </summary>
        public static IContainer BuildContainer(Action<ConfigurationExpression> overrides = null)
        {
            var container = new Container(c =>
            {
                c.AddRegistry(new RemoteModule());
                c.For<IReplayAppConfigManager>().Use<ReplayAppConfigManager>().Singleton();
                // Use with an instance hands this one FormFactory to every consumer.
                c.For<IFormFactory>().Use(new FormFactory(CreateForm));
                c.For<IAppModuleLoader>().Use<ReplayAppModuleBoostrapper>().Singleton();
                c.For<IProfileManager>().Use(() => ProfileManager.Create()).Singleton();
                c.For<IReplayBrowser>().Use<ReplayBrowser>().Singleton();
                c.For<ILockedDownBrowserService>().Use<LockedDownBrowserService>().Singleton();
                c.For<IValidServiceMessageProvider>().Use<ValidServiceMessageProvider>();
                // Only the constructor argument named serverName is fixed here; the client's other
                // dependencies come from the container.
                c.For<ISelmeNexServiceClient>().Use<SelmeNexServiceClient>().Ctor<string>("serverName").Is("selmeNex").Singleton();
                c.For<IAppServices>().Use<AppServices>().Singleton();
                c.For<IOsServices>().Use<WindowsOsServices>();
                c.For<HostForm>().Use<HostForm>().Singleton();
            });
            if (overrides != null)
                container.Configure(overrides);
            return container;
        }

        private static IAppForm CreateForm(Type type, System.Collections.Generic.IDictionary<string, object> args)
        {
            // Only the auth dialog is built here; any other requested type gives null.
            return type == typeof(IHttpAuthDialog) ? new HttpAuthDialog() : null;
        }
    }
}
