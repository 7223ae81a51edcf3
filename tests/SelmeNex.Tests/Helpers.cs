/*
 * Test helpers for temporary folders, config stores and child processes. TempDir gives each test
 * its own folder under the temp path and removes it on dispose. The two config stores keep the app
 * and remote configs in a given folder under fixed file names. StartedProcess launches a process
 * with all three streams redirected and gathers output and error lines into one queue, which
 * WaitFor polls. RecordingOsServices keeps the last start request and starts it only when built
 * with startForReal.
 */
using System;
using System.IO;
using System.Linq;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.Tests
{
    /// <summary>A fresh folder under the temp path, deleted on dispose.</summary>
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets a folder name
        /// no other instance uses.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selmenex-test-" + Guid.NewGuid().ToString("N"));

        public TempDir() => Directory.CreateDirectory(Path);

        public string File(string relative, string content = "x")
        {
            var full = System.IO.Path.Combine(Path, relative);
            // This creates any subfolders named in the relative path; for example "a/b.txt"
            // creates Path/a before the file is written.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            // Errors from deletion are ignored, for example a file still held open, so Dispose
            // does not throw.
            try { Directory.Delete(Path, true); } catch { }
        }
    }

    /// <summary>The app's config store, kept in a test folder.</summary>
    public class TempReplayConfig : AppConfigManager<AppConfig, IReadOnlyAppConfig>, IReplayAppConfigManager
    {
        public TempReplayConfig(string dir) : base("config.json", dir) { }
    }

    /// <summary>The remote config store, kept in a test folder.</summary>
    public class TempRemoteConfig : AppConfigManager<RemoteClientConfig, IRemoteConfig>, IRemoteClientConfigManager
    {
        public TempRemoteConfig(string dir) : base("remote.json", dir) { }
    }
}

namespace SelmeNex.Tests
{
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Threading.Tasks;

    /// <summary>A stand-in or tool started by a test, with its output kept; killed on dispose.</summary>
    public sealed class StartedProcess : IDisposable
    {
        /// <summary>The repository's stubs/ folder, seen from the test output folder.</summary>
        public static readonly string Stubs = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

        public readonly Process Process;
        public readonly ConcurrentQueue<string> Output = new ConcurrentQueue<string>();

        public StartedProcess(string file, string args, string dir = null)
        {
            Process = new Process { StartInfo = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                WorkingDirectory = dir ?? AppDomain.CurrentDomain.BaseDirectory,
            } };
            // Both handlers feed the same queue, so output and error lines mix in the order they
            // arrive. A null Data marks the end of a stream and is skipped.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
            Process.ErrorDataReceived += (s, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
            Process.Start();
            // The handlers above only fire once asynchronous reading begins, and that can start
            // only after Start.
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        /// <summary>Types a line at the process's console.</summary>
        public void Type(string line)
        {
            Process.StandardInput.WriteLine(line);
            // Flushing sends the line at once instead of leaving it in the writer's buffer.
            Process.StandardInput.Flush();
        }

        /// <summary>Waits until a line of output contains the text.</summary>
        public bool WaitFor(string text, int seconds = 20)
        {
            // The whole queue is scanned on each poll, so a line received before this call also
            // counts.
            return Until(() => Output.Any(l => l.Contains(text)), seconds);
        }

        public static bool Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so it runs at least once. With seconds
            // = 0, the result is true only if the condition already holds.
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Kill errors are ignored, for example when the process exits between the HasExited
            // check and Kill.
            try { if (!Process.HasExited) Process.Kill(); } catch { }
        }
    }

    /// <summary>Records the processes AppServices would start, and starts them when asked to.</summary>
    public class RecordingOsServices : IOsServices
    {
        public readonly bool StartForReal;
        public ProcessStartInfo Started;
        public Process Process;

        public RecordingOsServices(bool startForReal = false) => StartForReal = startForReal;

        public Process GetCurrentProcess() => Process.GetCurrentProcess();

        public Process Run(ProcessStartInfo startInfo)
        {
            Started = startInfo;
            // Without startForReal the result is null, and Process is reset to null as well.
            return Process = StartForReal ? Process.Start(startInfo) : null;
        }

        /// <summary>
        /// These arguments are fixed and do not depend on the real command line.
        /// </summary>
        public string[] GetCurrentProcessCommandLineArgs() => new[] { "SelmeNex.exe", "--kiosk" };
    }
}
