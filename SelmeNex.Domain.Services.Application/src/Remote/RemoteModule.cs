/*
 * Registers the Remote module's services with a StructureMap registry and, on Start, applies
 * process-wide networking settings, logs the device identity, optionally cleans the replay app,
 * then connects the singleton remote client and logs its status changes. The file log writer and
 * the client are gathered into one disposable returned from Start, so disposing it ends file
 * logging and disposes the client. Show does nothing for this module.
 */
using SelmeNex.Common;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Helpers;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive.Linq;
using StructureMap;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public sealed class RemoteModule : AppModule
    {
        public override string Name => "Remote";

        public RemoteModule()
        {
            Configure(this);
        }

        /// <summary>
        /// Registers the Remote module's classes; the stores, the client and the reliability
        /// manager are shared so that every user sees the same state.
        /// </summary>
        public override void Configure(IRegistry cfg)
        {
            cfg.For<IRemoteClientConfigManager>().Use<RemoteClientConfigManager>().Singleton();
            cfg.For<IRemoteClient>().Use<RemoteClient>().Singleton();
            cfg.For<IReplayApp>().Use<ReplayApp>().Singleton();
            cfg.For<IRemoteServiceClientFactory>().Use<RemoteServiceClientFactory>();
            cfg.For<IRemoteServiceManager>().Use<SocketIORemoteServiceManager>();
            cfg.For<ISocketIOClientFactory>().Use<SocketIOClientFactory>();
            cfg.For<ISSDPFactory>().Use<RssdpFactory>();
            cfg.For<IHttpClientWithProxyFactory>().Use<HttpClientWithProxyFactory>().Singleton();
            // Built through the singleton proxy-aware factory's Create instead of a constructor.
            cfg.For<HttpClient>().Use(c => c.GetInstance<IHttpClientWithProxyFactory>().Create());
            cfg.For<IAppReliabilityManager>().Use<AppReliabilityManager>().Singleton();
            // Add rather than Use, so this handler joins other IRequireProxyCredentials
            // registrations instead of replacing them.
            cfg.For<IRequireProxyCredentials>().Add<SocketIOAndHttpProxyAuthHandler>();
            cfg.For<IIPAddressProvider>().Use<WindowsIpAddress>();
        }

        public override IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldClean)
        {
            Logger.LogInfo("Initialising remote module");



            List<IDisposable> resources = new List<IDisposable>();
            // The log file name comes from the config file name with "json" replaced by "log",
            // e.g. "remote.json" becomes "remote.log".
            Logger.WriteToFile(RemoteClientConfigManager.ConfigFilename.Replace("json", "log"))
                .DisposedBy(resources);

            // Process-wide: every ServicePointManager connection is limited to TLS 1.2 from here
            // on.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // The socket.io polling transport starts each request before the previous one has let go
            // of its connection, so any limit of connections per host stalls it after a while.
            System.Net.ServicePointManager.DefaultConnectionLimit = int.MaxValue;

            // Server certificate checks for the whole process now go through
            // RemoteCertificatePinning.IsValid.
            System.Net.ServicePointManager.ServerCertificateValidationCallback= new RemoteCertificatePinning().IsValid;

            IReadOnlyAppConfig cfg = container.GetInstance<IReplayAppConfigManager>().Get();

            Logger.LogInfo($"Device Id: {cfg.DeviceId}");
            Logger.LogInfo($"Device Name: {cfg.DeviceName}");

            // A restart to finish an operation skips cleaning even when shouldClean is true.
            if (wasRestartedToCompleteOperation == false && shouldClean)
            {
                container.GetInstance<IReplayApp>().Clean();
            }

            IRemoteClient client = container.GetInstance<IRemoteClient>();

            // The error callback only logs; after an error this subscription gets no more
            // statuses.
            client.Status.DistinctUntilChanged(s => s)
                .Subscribe(
                    (status) =>
                    {
                        Logger.LogInfo($"Status with Remote: {status}");
                    },
                    (e) =>
                    {
                        Logger.LogError($"Unrecoverable error, remote pipeline failed {e}");
                    });

            // The client is connected before it is added to the returned resources.
            client.Connect();
            client.DisposedBy(resources);

            return resources.ToDisposable();
        }

        public override void Show(IFormFactory formFactory, IAppForm host)
        {
        }
    }
}
