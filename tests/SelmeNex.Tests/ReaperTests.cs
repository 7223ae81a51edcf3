/*
 * Tests ProcessReaper against real processes. Each test copies /bin/sleep to a file with a random
 * name, so the only matching process is one the test started. The reaper takes a list of names. It
 * lists and closes matching processes on demand, and after Start it keeps closing new ones until
 * Stop.
 */
using System;
using System.IO;
using System.Linq;

namespace SelmeNex.Tests
{
    public class ProcessReaperTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();
        /// <summary>
        /// A new random name for each test instance, so two tests never match each other's
        /// processes.
        /// </summary>
        private readonly string _name = "snx" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public void Dispose() => _dir.Dispose();

        /// <summary>A uniquely named copy of sleep, so the reaper can only close what the test started.</summary>
        private StartedProcess StartProhibited()
        {
            var copy = Path.Combine(_dir.Path, _name);
            // The copy is made once per test and made executable; chmod finishes before the copy
            // is run.
            if (!File.Exists(copy))
            {
                File.Copy("/bin/sleep", copy);
                new StartedProcess("chmod", "+x " + copy).Process.WaitForExit();
            }
            // A 300-second sleep, so an exit within the test's waits can only mean the reaper
            // closed it.
            return new StartedProcess(copy, "300");
        }

        [Fact]
        public void Prohibited_processes_are_listed_and_closed_by_name_without_extension_or_case()
        {
            using (var process = StartProhibited())
            {
                // Names are matched case-insensitively and without the .exe ending. The padded "
                // other.exe.mui " entry must neither break parsing nor match anything, and the
                // listed name is the process's own lowercase name.
                var reaper = new ProcessReaper(new[] { _name.ToUpperInvariant() + ".exe", " other.exe.mui " });

                Assert.Equal(new[] { _name }, reaper.GetCurrentProhibitedProcessNames().ToArray());
                reaper.CloseProhibitedProcesses();

                Assert.True(process.Process.HasExited);
                Assert.Empty(reaper.GetCurrentProhibitedProcessNames());
            }
        }

        [Fact]
        public void Once_started_the_reaper_closes_a_process_that_starts_later_until_stopped()
        {
            var reaper = new ProcessReaper(new[] { _name });
            reaper.Start();
            using (var first = StartProhibited())
            {
                // Fifteen seconds allows for the background pass to notice the process after
                // Start.
                Assert.True(first.Process.WaitForExit(15000));
            }
            reaper.Stop();
            using (var second = StartProhibited())
            {
                // Still running after four seconds shows that Stop ended the background closing.
                Assert.False(second.Process.WaitForExit(4000));
            }
        }
    }
}
