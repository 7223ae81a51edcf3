/*
 * Wraps a disposable so that disposing it first logs "Unloading" with the given name and then
 * disposes the original.
 */
using System;
using System.Reactive.Disposables;

namespace SelmeNex.Domain.Services.Application.App
{
    public static class BootstrapExtensions
    {
        public static IDisposable UnloadWith(this IDisposable action, string name)
        {
            return Disposable.Create(() =>
            {
                Logger.LogInfo("Unloading " + name);
                action.Dispose();
            });
        }
    }
}
