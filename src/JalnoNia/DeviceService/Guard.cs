/*
 * Builds its watch list once, in the constructor, from services that are running in a process that
 * can be opened. After Start, a background thread waits on those processes' exit handles in 500 ms
 * slices and polls their service state between waits. Each entry fires at most once, turning an
 * exit, a non-running state, a vanished service or a changed process ID into a forensics finding
 * handed to Reaction. The agent's entry also gets a ping-age check, reported once. Dispose stops
 * the thread, and releases the handles and the service status reader only once it has ended.
 */
using System.Diagnostics;
using System.ServiceProcess;

using JalnoNia._Bus.DeviceService;
using JalnoNia._Bus.Model;
using JalnoNia.DeviceService.Forensics;

namespace JalnoNia.DeviceService
{
	/// <summary>
	/// Watches the processes of a fixed set of services, and their state in the SCM.
	/// </summary>
	internal sealed class Guard : IDisposable
	{
		private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

		private readonly Native.ServiceStatusReader scm = new Native.ServiceStatusReader();
		private readonly List<Entry> entries = new List<Entry>();
		private readonly Reaction reaction;
		private readonly Func<long> lastAgentPing;
		private readonly TimeSpan agentPingTimeout;
		/// <summary>
		/// Stays null when the agent service is not among the watched services or is not running.
		/// </summary>
		private readonly Entry agent;
		private readonly Thread thread;
		private volatile bool stopped;
		/// <summary>
		/// Used only on the guard thread and never reset, so an unresponsive agent is reported once
		/// per Guard.
		/// </summary>
		private bool agentUnresponsiveReported;

		public Guard(IEnumerable<DeviceServiceWatchedService> services, string agentServiceName, Reaction reaction,
			Func<long> lastAgentPing, TimeSpan agentPingTimeout)
		{
			this.reaction = reaction;
			this.lastAgentPing = lastAgentPing;
			this.agentPingTimeout = agentPingTimeout;

			foreach (var service in services)
			{
				var status = scm.Query(service.ServiceName);
				// Services that are not running when the guard is built are logged and skipped,
				// not reported.
				if (status is null || status.Value.CurrentState != ServiceControllerStatus.Running || status.Value.ProcessId == 0)
				{
					Log.Warning($"{service.ServiceName} is not running, so it is not watched.");
					continue;
				}

				var exitHandle = Native.OpenProcessExitHandle(status.Value.ProcessId);
				if (exitHandle is null)
				{
					Log.Warning($"The process of {service.ServiceName} ({status.Value.ProcessId}) could not be opened, " +
						"so it is not watched.");
					continue;
				}

				var entry = new Entry(
					service.ServiceName,
					service.Source,
					status.Value.ProcessId,
					ImageFileName(status.Value.ProcessId, service.ServiceName),
					exitHandle);

				entries.Add(entry);

				// Compared without regard to case, as service names are.
				if (string.Equals(service.ServiceName, agentServiceName, StringComparison.OrdinalIgnoreCase))
					agent = entry;
			}

			Log.Info("Watching " + string.Join(", ",
				entries.Select(e => $"{e.ServiceName} ({e.ImageFileName}, {e.ProcessId})")) + ".");

			thread = new Thread(Run)
			{
				IsBackground = true,
				Name = "Guard",
				Priority = ThreadPriority.AboveNormal,
			};
		}

		public void Start()
		{
			thread.Start();
		}

		private void Run()
		{
			while (!stopped)
			{
				try
				{
					// A snapshot of the unfired entries, so the index returned by WaitAny maps
					// straight back to an entry.
					var pending = entries.Where(e => !e.Fired).ToArray();
					if (pending.Length == 0)
					{
						// Everything has fired; only the agent ping remains to be checked.
						Thread.Sleep(PollInterval);
					}
					else
					{
						var index = WaitHandle.WaitAny(pending.Select(e => e.ExitHandle).ToArray(), PollInterval);
						if (stopped)
							break;

						if (index != WaitHandle.WaitTimeout)
						{
							var entry = pending[index];
							var exitCode = Native.GetExitCode(entry.ExitHandle);
							Fire(entry, $"The process of {entry.ServiceName} ({entry.ProcessId}) exited with code " +
								$"{FormatExitCode(exitCode)}.", exitCode, stoppedThroughScm: exitCode == 0);
							// Skipping Poll lets the next pass pick up any other process that
							// exited at the same moment.
							continue;
						}
					}

					// Reached after a wait timeout, or after the sleep once every entry has fired.
					Poll();
				}
				catch (Exception ex) when (!stopped)
				{
					Log.Error("Watch pass failed.", ex);
					Thread.Sleep(PollInterval);
				}
			}
		}

		private void Poll()
		{
			foreach (var entry in entries.Where(e => !e.Fired))
			{
				// Checks run in order: gone from the service control manager, not running, then
				// running in another process.
				var status = scm.Query(entry.ServiceName);
				if (status is null)
				{
					Fire(entry, $"{entry.ServiceName} can no longer be found in the SCM.",
						Native.GetExitCode(entry.ExitHandle), stoppedThroughScm: true);
				}
				else if (status.Value.CurrentState != ServiceControllerStatus.Running)
				{
					Fire(entry, $"{entry.ServiceName} is {StateName((uint)status.Value.CurrentState)}.",
						Native.GetExitCode(entry.ExitHandle), stoppedThroughScm: true);
				}
				else if (status.Value.ProcessId != entry.ProcessId)
				{
					// A process ID change such as 1200 to 3400 means the service was restarted or
					// replaced since the guard was built.
					var exitCode = Native.GetExitCode(entry.ExitHandle);
					Fire(entry, $"{entry.ServiceName} runs in another process now " +
						$"({entry.ProcessId} -> {status.Value.ProcessId}).", exitCode, stoppedThroughScm: exitCode == 0);
				}
			}

			if (agent is { Fired: false } && !agentUnresponsiveReported)
			{
				// Age is measured from tick counts: a last ping at 100000 ms and a current count
				// of 131000 ms give 31 s, which passes a 30 s timeout.
				var age = TimeSpan.FromMilliseconds(Environment.TickCount64 - lastAgentPing());
				if (age > agentPingTimeout)
				{
					// Set before Trigger so that a failing Trigger does not cause a second report.
					agentUnresponsiveReported = true;
					reaction.Trigger(ViolationSource.Agent,
						$"{agent.ServiceName} ({agent.ProcessId}) is running but has not answered for {age.TotalSeconds:0}s.",
						new TerminationFinding(TerminationCause.AgentUnresponsive, null, null));
				}
			}
		}

		private void Fire(Entry entry, string detail, long? exitCode, bool stoppedThroughScm)
		{
			// Marked before investigating, so the entry is never reported twice even when the
			// investigation throws.
			entry.Fired = true;

			TerminationFinding finding;
			try
			{
				finding = TerminationForensics.Investigate(entry.ImageFileName, (int)entry.ProcessId,
					entry.ServiceName, exitCode, stoppedThroughScm);
			}
			catch (Exception ex)
			{
				Log.Error($"Could not work out how {entry.ServiceName} ended.", ex);
				finding = new TerminationFinding(TerminationCause.Unknown, null, null);
			}

			reaction.Trigger(entry.Source, detail, finding, exitCode);
		}

		private static string ImageFileName(uint processId, string serviceName)
		{
			try
			{
				using var process = Process.GetProcessById((int)processId);
				// ProcessName has no extension, so .exe is appended; the service name stands in
				// when the process cannot be read.
				return process.ProcessName + ".exe";
			}
			catch
			{
				return serviceName + ".exe";
			}
		}

		public static string FormatExitCode(long? exitCode)
		{
			// For example 1 becomes 0x00000001, and null becomes unknown.
			return exitCode is { } code ? $"0x{code:X8}" : "unknown";
		}

		/// <summary>
		/// Service control manager state codes; 4, running, is missing because this is called only
		/// for services that are not running.
		/// </summary>
		private static string StateName(uint state) => state switch
		{
			1 => "stopped",
			2 => "starting",
			3 => "stopping",
			5 => "resuming",
			6 => "pausing",
			7 => "paused",
			_ => $"in state {state}",
		};

		/// <summary>
		/// Waits up to 2 seconds, four poll intervals, for the thread before releasing the handles
		/// it waits on. A thread still busy after that, say in a slow investigation, may use them
		/// yet, so they are then left open rather than closed under it.
		/// </summary>
		public void Dispose()
		{
			stopped = true;

			if (thread.IsAlive && !thread.Join(PollInterval * 4))
				return;

			foreach (var entry in entries)
				entry.ExitHandle.Dispose();

			scm.Dispose();
		}

		private sealed class Entry
		{
			public Entry(string serviceName, ViolationSource source, uint processId, string imageFileName,
				WaitHandle exitHandle)
			{
				ServiceName = serviceName;
				Source = source;
				ProcessId = processId;
				ImageFileName = imageFileName;
				ExitHandle = exitHandle;
			}

			public string ServiceName { get; }

			public ViolationSource Source { get; }

			public uint ProcessId { get; }

			public string ImageFileName { get; }

			public WaitHandle ExitHandle { get; }

			/// <summary>
			/// Set once by Fire and never cleared.
			/// </summary>
			public bool Fired { get; set; }
		}
	}
}
