/*
 * Starts, shows and stops the app's modules and decides what happens on exit. Load starts each
 * module in array order and keeps a name-tagged disposable for each in _resources. Show stores the
 * host form, which IAppModuleLoader exposes as Host. Unload disposes those resources, runs the
 * caller's actions, and then restarts, registers for restart, or cleans the cache. Load and Show
 * rethrow the first module failure wrapped with the module name, while Unload logs each failure
 * and carries on.
 */
using System;
using System.Collections.Generic;
using StructureMap;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class ReplayAppModuleBoostrapper : AppModuleBootstrapper, IAppModuleLoader
    {
        private readonly IAppModule[] _modules;
        private readonly IContainer _container;
        private readonly IFormFactory _formFactory;
        private readonly IAppServices _appServices;
        private readonly IReplayAppConfigManager _appConfigManager;
        private readonly ISelmeNexServiceClient _serviceClient;
        /// <summary>
        /// Filled by Load; disposed and then cleared by Unload.
        /// </summary>
        private readonly List<IDisposable> _resources = new List<IDisposable>();
        /// <summary>
        /// Null until Show is called.
        /// </summary>
        public IAppForm Host { get; private set; }

        public ReplayAppModuleBoostrapper(IAppModule[] modules, IContainer container,
            IFormFactory formFactory, ISelmeNexServiceClient serviceClient,
            IReplayAppConfigManager appConfigManager, IAppServices appServices) : base(modules, container)
        {
            _modules = modules;
            _container = container;
            _formFactory = formFactory;
            _serviceClient = serviceClient;
            _appConfigManager = appConfigManager;
            _appServices = appServices;
        }

        public void Load(Action<string> progress, bool wasRestartedToCompleteOperation, bool shouldClean)
        {
            foreach (var module in _modules)
            {
                try
                {
                    // progress receives the value that Logger.LogInfo returns for the message.
                    progress(Logger.LogInfo($"Loading module: {module.Name}"));
                    
                    // The disposable returned by Start is wrapped with unload logging and handed
                    // to _resources, so Unload disposes it.
                    module
                        .Start(_container, wasRestartedToCompleteOperation, shouldClean)
                        .UnloadWith(module.Name)
                        .DisposedBy(_resources);
                }
                catch (Exception e)
                {
                    // The first failure stops the loop; modules already started stay in
                    // _resources.
                    throw new Exception($"Failed to load module {module.Name} Reason: {e}", e);
                }
            }
        }

        public override void Unload(bool restart, bool safeExit, params Action[] beforeRestart)
        {
            RunAndLogErrors("While uploading modules", () =>
            {
                _resources.ToDisposable().Dispose();
                // Clearing the list keeps a second Unload from disposing the same resources again.
                _resources.Clear();
            });

            // Runs after module disposal. Each action has its own try, so one failure does not
            // skip the rest.
            foreach (var action in beforeRestart)
            {
                RunAndLogErrors("While running unload actions", action);
            }
            
            RunAndLogErrors("While shutting down", () =>
            {
                // A restart skips both the restart registration and the cleaning.
                if (restart)
                {
                    Logger.LogInfo("Restarting");
                    _appServices.RestartApp();
                    return;
                }

                var config = _appConfigManager.Get();
                
                Logger.LogInfo($"ShouldClean: {config.ShouldClean} Bypass: {safeExit}");

                // Nested so that cleanup failures get their own log message inside the shutdown
                // step.
                RunAndLogErrors("Failed to cleanup", () =>
                {
                    // A safe exit registers for restart with the service instead of cleaning.
                    // AppServices.ShouldClean later returns false while that registration is
                    // reported.
                    if (safeExit)
                    {
                        Logger.LogInfo("Bypassing clean");
                        _serviceClient.RegisterForRestart().Wait();
                        return;
                    }
                    
                    if (config.ShouldClean)
                    {
                        Logger.LogInfo("Cleaning on exit");
                        _appServices.CleanCache();
                    }
                });
            });
        }

        /// <summary>
        /// Each operation is isolated, so an exception is logged and does not stop the operations
        /// after it.
        /// </summary>
        private static void RunAndLogErrors(string msg, params Action[] operations)
        {
            foreach (var operation in operations)
            {
                try
                {
                    operation();
                }
                catch (Exception e)
                {
                    Logger.LogError(msg, e);
                }
            }
        }

        public override void Show(IAppForm host)
        {
            // Host is set before any module is shown, so it stays non-null even if a module
            // throws.
            Host = host;
            foreach (var module in _modules)
            {
                try
                {
                    module.Show(_formFactory, host);
                }
                catch (Exception e)
                {
                    throw new Exception($"Failed to show module {module.Name} Reason: {e}", e);
                }
            }
        }
    }
}
