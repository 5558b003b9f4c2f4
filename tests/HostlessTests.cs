/*
 * Tests that need no Windows: the refusal of a console launch, the forensics branches that hold
 * without any event log, and a Reaction reporting to a bus listener in a dry run.
 */
using System.Diagnostics;

using JalnoNia._Bus.DeviceService;
using JalnoNia._Bus.Model;
using JalnoNia.DeviceService.Forensics;
using Xunit;

namespace JalnoNia.DeviceService.Tests
{
	public class HostlessTests
	{
		[Fact]
		public void ConsoleLaunchIsRefused()
		{
			// Runs the built service directly with dotnet, outside the service control manager, so
			// it must refuse to start.
			var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DeviceService.dll"))
			{
				RedirectStandardError = true,
			};
			using var process = Process.Start(start);
			// Standard error is read to the end before WaitForExit, so the child cannot block on a
			// full pipe while the test waits.
			var error = process.StandardError.ReadToEnd();
			process.WaitForExit();

			Assert.Equal("This program runs as a Windows service only.", error.Trim());
			Assert.Equal(1, process.ExitCode);
		}

		[Theory]
		[InlineData(true, null, TerminationCause.StoppedThroughServiceControlManager)]
		[InlineData(false, 0xC0000005L, TerminationCause.Crashed)]
		[InlineData(false, 1L, TerminationCause.TerminatedWithoutEvidence)]
		[InlineData(false, 0L, TerminationCause.StoppedNormally)]
		public void ForensicsFallsBackOnTheExitCode(bool stoppedThroughScm, long? exitCode, TerminationCause cause)
		{
			// No event log is read here, so the cause comes from the flags alone: a stop through
			// the SCM wins even without an exit code, and otherwise 0xC0000005 gives Crashed, 1
			// gives TerminatedWithoutEvidence and 0 gives StoppedNormally.
			var finding = TerminationForensics.Investigate("Agent.exe", 4120, "Agent", exitCode, stoppedThroughScm);

			Assert.Equal(cause, finding.Cause);
			Assert.Null(finding.Actor);
			Assert.Contains("errors: Microsoft-Windows-Sysmon/Operational:", finding.Notes);
		}

		[Fact]
		public async Task TriggerReportsToTheBusOnceItAnswers()
		{
			using var bus = new BusListener();
			using var reporter = new ViolationReporter(new DeviceServiceBusSettings { Url = bus.Url });
			reporter.Start();
			var reaction = new Reaction(reporter, dryRun: true, criticalProcess: true);

			// Trigger runs on its own task because it blocks for up to DeliveryWait, ten seconds,
			// while the bus has not taken the report.
			var trigger = Task.Run(() => reaction.Trigger(ViolationSource.Agent, "Agent exited.",
				new TerminationFinding(TerminationCause.Crashed, null, "notes"), 0xC0000005L));
			// The first post is refused, so the report arrives only through a retry.
			await Task.Delay(1000);
			// The refused post is retried after the reporter's three-second pause, so delivery
			// lands about four seconds in. That is within Trigger's ten-second wait, and the dry
			// run then keeps Trigger from starting shutdown.exe.
			bus.Start();
			var violation = await bus.NextAsync(TimeSpan.FromSeconds(10));
			await trigger;

			Assert.Equal(ViolationSource.Agent, violation.Source);
			Assert.Equal("Agent exited.", violation.Detail);
			Assert.Equal(0xC0000005L, violation.ExitCode);
			Assert.Equal(TerminationCause.Crashed, violation.Finding.Cause);
			Assert.True(violation.DryRun);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public async Task NothingIsReportedWhileTheDeviceGoesDown(bool rebootExpected)
		{
			using var bus = new BusListener();
			bus.Start();
			using var reporter = new ViolationReporter(new DeviceServiceBusSettings { Url = bus.Url });
			reporter.Start();
			var reaction = new Reaction(reporter, dryRun: true, criticalProcess: false);

			if (rebootExpected)
				reaction.ExpectReboot(TimeSpan.Zero);
			else
				reaction.OnSystemShutdown();
			reaction.Trigger(ViolationSource.Agent, "Agent exited.", new TerminationFinding(TerminationCause.Unknown, null, null));

			// The listener is already running, so any report would arrive within the second; null
			// shows that Trigger returned before reporting.
			Assert.Null(await bus.NextAsync(TimeSpan.FromSeconds(1)));
		}
	}
}
