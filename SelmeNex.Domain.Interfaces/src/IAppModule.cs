/*
 * A pluggable module that registers its services in a StructureMap registry, starts against a
 * container and returns a disposable handle, and shows its UI on a host form.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using StructureMap;

    public interface IAppModule
    {
        string Name { get; }

        void Configure(IRegistry cfg);

        IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldClean);

        void Show(IFormFactory formFactory, IAppForm host);
    }
}
