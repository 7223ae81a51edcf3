/*
 * Starts a fixed set of application modules in order against a shared StructureMap container, and
 * ties what each module's Start returns to a shared list of resources. Unloading and showing the
 * host form are left to subclasses. AppModule is the base for each module: as a StructureMap
 * registry it registers itself as a singleton IAppModule and declares the name, configuration,
 * start and show hooks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SelmeNex.Common.Analyser;
using SelmeNex.Domain.Interfaces;
using StructureMap;

namespace SelmeNex.Domain.Services.Application.App
{
    public abstract class AppModuleBootstrapper: IAppModuleLoader
    {
        protected readonly IAppModule[] _modules;
        protected readonly IContainer _container;
        readonly List<IDisposable> _resources = new List<IDisposable>();
        public IAppForm Host { get;  private set; }


        public AppModuleBootstrapper(IAppModule[] modules, IContainer container)
        {
            _modules = modules;
            _container = container;
        }
        
        /// <summary>
        /// Modules start in array order, and progress is passed whatever Logger.LogInfo returns for
        /// each one. The first failure stops the loop and is rethrown with the module's name, so
        /// later modules never start while those already started stay in _resources.
        /// </summary>
        public void Load(Action<string> progress, bool wasRestartedToCompleteOperation, bool shouldClean)
        {
	        foreach (var module in _modules)
	        {
		        try
		        {
			        progress(Logger.LogInfo("Loading module: " + module.Name));
					module.Start(_container, wasRestartedToCompleteOperation, shouldClean)
				        .UnloadWith(module.Name)
				        .DisposedBy(_resources);
		        }
		        catch (Exception ex)
		        {
			        throw new Exception(string.Format("Failed to load module {0} Reason: {1}", module.Name, ex), ex);
		        }
	        }
		}

        public abstract void Unload(bool restart, bool safeExit, params Action[] beforeRestart);
        public abstract void Show(IAppForm host);
    }

    public abstract class AppModule : Registry, IAppModule
    {
        public AppModule()
        {
            // Registers this very instance, so a container built from this registry returns the
            // same module object for IAppModule.
            For<IAppModule>().Use(() => this).Singleton();
        }
        public abstract string Name { get; }
        public abstract void Configure(IRegistry cfg);
        public abstract IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldClean);

        public abstract void Show(IFormFactory formFactory, IAppForm host);
    }
}
