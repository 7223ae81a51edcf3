/*
 * Starts and stops the reaper, lists the current prohibited process names, and closes prohibited
 * processes on demand.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System.Collections.Generic;

    public interface IProcessReaper
    {
        void Start();

        void Stop();

        IEnumerable<string> GetCurrentProhibitedProcessNames();

        void CloseProhibitedProcesses();
    }
}
