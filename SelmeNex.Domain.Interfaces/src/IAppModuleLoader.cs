/*
 * Loads modules with progress text and restart flags, shows them on a host form, and unloads them,
 * optionally restarting after running the given actions.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IAppModuleLoader
    {
        IAppForm Host { get; }

        void Load(Action<string> progress, bool wasRestartedToCompleteOperation, bool shouldClean);

        void Unload(bool restart, bool safeExit, params Action[] runBeforeRestart);

        void Show(IAppForm host);
    }
}
