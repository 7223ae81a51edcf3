/*
 * Wraps OS process calls: the current process, starting a process from a ProcessStartInfo, and the
 * command-line arguments.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System.Diagnostics;

    public interface IOsServices
    {
        Process GetCurrentProcess();

        Process Run(ProcessStartInfo startInfo);

        string[] GetCurrentProcessCommandLineArgs();
    }
}
