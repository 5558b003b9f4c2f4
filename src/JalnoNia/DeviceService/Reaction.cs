/*
 * What happens on a violation: it is logged, reported to the bus and, unless this is a dry run,
 * the device is restarted. Nothing is reacted to once the system is shutting down or while a reboot
 * that the agent announced is expected. Also owns the critical-process mark set at arming. Calls
 * come from the Guard thread, pipe tasks and the SCM at once, so the state sits behind one lock.
 */
using System.Diagnostics;

using JalnoNia._Bus.Model;

namespace JalnoNia.DeviceService
{
	internal sealed class Reaction
	{
		/// <summary>
		/// Added to an announced reboot delay, for the time Windows takes to stop everything.
		/// </summary>
		private static readonly TimeSpan RebootGrace = TimeSpan.FromMinutes(2);
		/// <summary>
		/// How long Trigger waits for the bus, short enough to end within the SCM's stop timeout.
		/// </summary>
		private static readonly TimeSpan DeliveryWait = TimeSpan.FromSeconds(10);

		private readonly object sync = new object();
		private readonly ViolationReporter reporter;
		private readonly bool dryRun;
		private readonly bool criticalProcess;
		private bool shuttingDown;
		private bool critical;
		/// <summary>
		/// Environment.TickCount64 milliseconds until which an announced reboot is expected.
		/// </summary>
		private long rebootExpectedUntil = long.MinValue;

		public Reaction(ViolationReporter reporter, bool dryRun, bool criticalProcess)
		{
			this.reporter = reporter;
			this.dryRun = dryRun;
			this.criticalProcess = criticalProcess;
		}

		public void Trigger(ViolationSource source, string detail, TerminationFinding finding, long? exitCode = null)
		{
			lock (sync)
			{
				if (shuttingDown || Environment.TickCount64 < rebootExpectedUntil)
				{
					Log.Info($"Not reacting, as the device is going down: {detail}");
					return;
				}
			}

			var actor = finding.Actor is not { } a ? "none" :
				$"{a.Image} ({a.ProcessId}), command line {a.CommandLine}, parent {a.ParentImage}, user {a.User}, " +
				$"evidence {a.Evidence}";
			Log.Error($"Violation by {source}: {detail}{Environment.NewLine}Cause: {finding.Cause}; actor: {actor}; " +
				$"notes: {finding.Notes}");

			if (reporter is not null)
			{
				var delivered = reporter.Report(new Violation
				{
					DeviceName = Environment.MachineName,
					Time = DateTimeOffset.Now,
					Source = source,
					Detail = detail,
					ExitCode = exitCode,
					Finding = finding,
					DryRun = dryRun,
				});

				if (!delivered.Wait(DeliveryWait))
					Log.Warning("The violation was not delivered to the bus in time; it stays queued.");
			}

			if (dryRun)
				return;

			try
			{
				Process.Start(new ProcessStartInfo("shutdown.exe", "/r /f /t 0") { CreateNoWindow = true })?.Dispose();
			}
			catch (Exception ex)
			{
				Log.Error("Could not restart the device.", ex);
			}
		}

		public void ExpectReboot(TimeSpan delay)
		{
			lock (sync)
				rebootExpectedUntil = Environment.TickCount64 + (long)(delay + RebootGrace).TotalMilliseconds;
		}

		public void OnSystemShutdown()
		{
			lock (sync)
				shuttingDown = true;

			ClearCritical();
		}

		public void SetCritical()
		{
			if (!criticalProcess || dryRun)
				return;

			lock (sync)
			{
				critical = Native.SetCriticalProcess(true);
				if (!critical)
					Log.Error("Could not mark the process critical.");
			}
		}

		public void ClearCritical()
		{
			lock (sync)
			{
				if (critical && Native.SetCriticalProcess(false))
					critical = false;
			}
		}
	}
}
