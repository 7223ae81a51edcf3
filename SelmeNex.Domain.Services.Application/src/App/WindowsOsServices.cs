/*
 * Thin wrappers over Process and Environment so that process lookup, launching and argument
 * reading can be swapped out. The argument array starts with the executable path, which
 * AppServices skips.
 */
using System;
using System.Diagnostics;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class WindowsOsServices : IOsServices
    {
        public Process GetCurrentProcess()
        {
            return Process.GetCurrentProcess();
        }

        public Process Run(ProcessStartInfo startInfo)
        {
            return Process.Start(startInfo);
        }
        
        public string[] GetCurrentProcessCommandLineArgs()
        {
            return Environment.GetCommandLineArgs();
        }
    }
}
