/*
 * Initializes the browser engine and is disposable.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IBrowserEngineInitializer : IDisposable
    {
        void Initialize();
    }
}
