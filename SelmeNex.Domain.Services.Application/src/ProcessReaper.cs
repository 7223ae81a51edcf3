/*
 * Finds running processes whose name matches a configured set and closes them: first by asking the
 * main window to close, then by killing. A match is by process name, or else by the
 * OriginalFilename in the executable's version info, found through WMI, so a renamed executable is
 * still caught. Callers without admin rights only get processes in their own session owned by
 * themselves or by an ordinary account SID. Start runs a background loop that repeats this every
 * three seconds. Stop cancels that loop and waits for it, and the start/stop state is guarded by
 * one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
	public class ProcessReaper : IProcessReaper
	{
		private static readonly TimeSpan ProcessCloseTimeout = TimeSpan.FromSeconds(3);
		private static readonly TimeSpan ProcessKillTimeout = TimeSpan.FromSeconds(5);
		private static readonly TimeSpan ProcessKillingInterval = TimeSpan.FromSeconds(3);

		/// <summary>
		/// Matches SIDs of the form S-1-5-21-...-RID with a RID of four or more digits, so built-in
		/// accounts such as RID 500 are excluded.
		/// </summary>
		private static readonly Regex UserSidRegex =
			new Regex(@"^S-1-5-21-(.*?)-\d{4,}$",
				RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Computed once per process and shared by every instance.
		/// </summary>
		private static readonly Lazy<bool> UserIsAdmin = new Lazy<bool>(IsAdmin, LazyThreadSafetyMode.ExecutionAndPublication);
		private readonly HashSet<string> _prohibitedNames;

		private readonly object _startStopSyncObj = new object();
		private Task _processKillingLoopTask;
		private CancellationTokenSource _processKillingLoopCts;

		public ProcessReaper(IEnumerable<string> prohibitedNames)
		{
			if (prohibitedNames == null)
			{
				throw new ArgumentNullException(nameof(prohibitedNames));
			}

			// Names are trimmed, blanks dropped, then ".mui" and ".exe" stripped and compared
			// case-insensitively, so " Foo.EXE " and "foo" are the same entry.
			_prohibitedNames = new HashSet<string>(
				prohibitedNames
					.Select(n => n?.Trim())
					.Where(n => !string.IsNullOrEmpty(n))
					.Select(RemoveExt)
					.Where(n => !string.IsNullOrEmpty(n))
				, StringComparer.InvariantCultureIgnoreCase);
		}

		public void Start()
		{
			lock (_startStopSyncObj)
			{
				if (_processKillingLoopTask != null)
				{
					return;
				}

				_processKillingLoopCts = new CancellationTokenSource();
				// The async loop runs on the calling thread until its first await, so Start
				// performs the first scan and CloseMainWindow calls while holding the lock.
				_processKillingLoopTask = ProcessKillingLoop(_processKillingLoopCts.Token);
			}
		}

		public void Stop()
		{
			lock (_startStopSyncObj)
			{
				if (_processKillingLoopTask == null)
				{
					return;
				}

				_processKillingLoopCts.Cancel();

				// Does not throw on cancellation: the loop catches OperationCanceledException and
				// exits normally, and the exit waits poll the token every 100 ms.
				_processKillingLoopTask.Wait();
				_processKillingLoopTask.Dispose();
				_processKillingLoopCts.Dispose();
				_processKillingLoopTask = null;
				_processKillingLoopCts = null;
			}
		}

		public IEnumerable<string> GetCurrentProhibitedProcessNames()
		{
			// The process scan runs now, but for non-admins the owner filter runs as the result is
			// enumerated. Distinct compares names case-sensitively.
			return EnumerateRunningProhibitedProcesses(CancellationToken.None)
				.Select(p => p.Name)
				.Distinct();
		}

		public void CloseProhibitedProcesses()
		{
			CloseProhibitedProcessesAsync(CancellationToken.None).Wait();
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Each process is added at most once, because a name match skips the version-info check.
		/// Failures while reading one process are ignored so the rest are still checked.
		/// </summary>
		private IEnumerable<ProhibitedProcess> EnumerateRunningProhibitedProcesses(CancellationToken ct)
		{
			var processIdToExecutablePathMap = GetProcessIdToProcessExePathMap(ct);
			var processesToClose = new List<ProhibitedProcess>();
			var runningProcesses = Process.GetProcesses(".");

			try
			{
				foreach (var runningProcess in runningProcesses)
				{
					ct.ThrowIfCancellationRequested();

					// Try get process name
					try
					{
						var processName = RemoveExt(runningProcess.ProcessName);
						if (_prohibitedNames.Contains(processName))
						{
							processesToClose.Add(new ProhibitedProcess(runningProcess.Id, processName));
							continue;
						}
					}
					catch
					{
						// ignored
					}

					// If prohibited process didn't detected by processName, try get process original name.
					if (!processIdToExecutablePathMap.TryGetValue(runningProcess.Id, out var processExecutablePath))
					{
						continue;
					}

					try
					{
						var processOriginalName =
							RemoveExt(FileVersionInfo.GetVersionInfo(processExecutablePath)
								.OriginalFilename);
						if (_prohibitedNames.Contains(processOriginalName))
						{
							processesToClose.Add(new ProhibitedProcess(runningProcess.Id, processOriginalName));
						}
					}
					catch
					{
						// ignored
					}
				}
			}
			finally
			{
				// Process objects are disposed here; ProhibitedProcess keeps only the id and name,
				// so nothing refers to them afterwards.
				foreach (var process in runningProcesses)
				{
					process?.Dispose();
				}
			}

			return SelectClosableProcesses(processesToClose);
		}

		private static Dictionary<int, string> GetProcessIdToProcessExePathMap(CancellationToken ct)
		{
			var wmiProcesses =
				GetManagedObjects<ManagementObject>("SELECT ProcessId, ExecutablePath FROM Win32_Process");
			try
			{
				var wmiProcessIdToExecutablePath = new Dictionary<int, string>();
				foreach (var process in wmiProcesses)
				{
					ct.ThrowIfCancellationRequested();

					var processPath = (string) process["ExecutablePath"];
					// Processes without a readable path are left out, so they can only match by
					// ProcessName.
					if (!string.IsNullOrEmpty(processPath))
					{
						// WMI gives ProcessId as a boxed uint, so it is unboxed to uint before
						// narrowing; a direct (int) cast would throw InvalidCastException.
						wmiProcessIdToExecutablePath[(int) (uint) process["ProcessId"]] = processPath;
					}
				}

				return wmiProcessIdToExecutablePath;
			}
			finally
			{
				foreach (var process in wmiProcesses)
				{
					process?.Dispose();
				}
			}
		}

		/// <summary>
		/// A lazy iterator, so for non-admins the WMI query and its cleanup run only while the
		/// result is enumerated.
		/// </summary>
		private static IEnumerable<ProhibitedProcess> SelectClosableProcesses(IEnumerable<ProhibitedProcess> processes)
		{
			if (UserIsAdmin.Value)
			{
				foreach (var p in processes)
				{
					yield return p;
				}
			}
			else
			{
				var processesMap =
					processes.ToDictionary(p => p.ProcessId);
				var curSid = WindowsIdentity.GetCurrent().User?.Value;
				var curSessionId = Process.GetCurrentProcess().SessionId;
				var getOwnerSidArgs = new object[1];
				var wmiProcesses =
					GetManagedObjects<ManagementObject>($"Select * from Win32_Process Where SessionId = {curSessionId}");
				try
				{
					foreach (var m in wmiProcesses)
					{
						var id = (int) (uint) m.GetPropertyValue("ProcessId");
						if (processesMap.TryGetValue(id, out var prohibitedProcess))
						{
							try
							{
								// GetOwnerSid writes the owner SID into the first slot of the
								// argument array; a failed call or a non-string result skips the
								// process.
								m.InvokeMethod("GetOwnerSid", getOwnerSidArgs);
							}
							catch
							{
								continue;
							}

							if (!(getOwnerSidArgs[0] is string targetSid))
							{
								continue;
							}

							if (targetSid == curSid)
							{
								yield return prohibitedProcess;
							}
							else
							{
								if (!UserSidRegex.IsMatch(targetSid))
								{
									continue;
								}

								yield return prohibitedProcess;
							}
						}
					}
				}
				finally
				{
					foreach (var w in wmiProcesses)
					{
						w?.Dispose();
					}
				}
			}
		}
		

		private static T[] GetManagedObjects<T>(string query)
		{
			try
			{
				using (var searcher = new ManagementObjectSearcher(new ObjectQuery(query)))
				{
					// Results are copied to an array so callers can enumerate them and dispose
					// each object afterwards.
					return searcher.Get().OfType<T>().ToArray();
				}
			}
			catch (Exception ex)
			{
				throw new Exception($"Unable to execute WMI query \"{query}\".", ex);
			}
		}

		private async Task ProcessKillingLoop(CancellationToken ct)
		{
			while (!ct.IsCancellationRequested)
			{
				try
				{
					var now = DateTime.Now;
					// The target time is taken before the pass, so passes start three seconds
					// apart: a one-second pass is followed by a two-second delay, and a pass of
					// three seconds or more by none.
					var nextKillTime = now + ProcessKillingInterval;

					try
					{
						await CloseProhibitedProcessesAsync(ct);
					}
					catch (Exception e)
					{
					}

					var delayTime = nextKillTime - DateTime.Now;
					if (delayTime.TotalSeconds > 0)
					{
						await Task.Delay(delayTime, ct);
					}
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}

		private async Task CloseProhibitedProcessesAsync(CancellationToken ct)
		{
			var tasks = new List<Task>();

			foreach (var runningProhibitedProcess in EnumerateRunningProhibitedProcesses(ct))
			{
				ct.ThrowIfCancellationRequested();

				// All closes run at the same time, and their bool results are not used.
				tasks.Add(CloseProcessAsync(runningProhibitedProcess.Name, runningProhibitedProcess.ProcessId, ct));
			}

			await Task.WhenAll(tasks);
		}

		private static async Task<bool> CloseProcessAsync(string name, int processId, CancellationToken ct)
		{
			Process process = null;

			try
			{
				// GetProcessById throws if the process has already exited; that exception is not
				// caught here and surfaces through Task.WhenAll.
				using (process = Process.GetProcessById(processId))
				{
					// Пытаемся закрыть процесс с сообщением о закрытии
					try
					{
						process.CloseMainWindow();
						if (await WaitProcessExitAsync(process, ProcessCloseTimeout, ct))
						{
							return true;
						}
					}
					catch (Exception e)
					{
						// ignored
					}

					// Произошел таймаут, зверски убиваем процесс
					try
					{
						// Cancellation makes the first wait return false at once, so the kill
						// still happens.
						process.Kill();

						if (await WaitProcessExitAsync(process, ProcessKillTimeout, ct))
						{
							return true;
						}
					}
					catch (Exception e)
					{
						// ignored
					}

					return false;
				}
			}
			finally
			{
				process?.Dispose();
			}
		}

		private static Task<bool> WaitProcessExitAsync(Process process, TimeSpan timeout, CancellationToken ct)
		{
			// Waits in 100 ms slices so a cancel is seen quickly, e.g. a three-second timeout is
			// at most about 30 waits. A cancel returns false instead of faulting the task.
			return Task.Run(() =>
			{
				var endTime = DateTime.Now + timeout;
				while (!ct.IsCancellationRequested && DateTime.Now < endTime)
				{
					if (process.WaitForExit(100))
					{
						return true;
					}
				}

				return false;
			}, CancellationToken.None);
		}

		private static string RemoveExt(string str)
		{
			// Strips ".mui" first, then ".exe": "a.exe.mui" becomes "a", but "a.mui.exe" becomes
			// "a.mui".
			str = str ?? string.Empty;
			str = str.EndsWith(".mui", StringComparison.OrdinalIgnoreCase) ? str.Substring(0, str.Length - 4) : str;
			return str.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? str.Substring(0, str.Length - 4) : str;
		}

		private static bool IsAdmin()
		{
			try
			{
				return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch
			{
				// Any failure counts as non-admin, which selects the narrower owner-filtered path.
				return false;
			}
		}

		private class ProhibitedProcess
		{
			public ProhibitedProcess(int processId, string name)
			{
				ProcessId = processId;
				Name = name;
			}

			public int ProcessId { get; }

			public string Name { get; }
		}
	}
}
