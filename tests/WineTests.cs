/*
 * The service's jobs as it runs under Wine, the stand-in for Windows: DevCoordSvc is published and
 * installed as a Wine service by start-under-wine.sh, the agent stand-in is the armed agent, and a
 * listener inside the test is the bus. Each test starts with DevCoordSvc running and the agent
 * stopped, and leaves them so.
 */
using System.Diagnostics;
using System.Text.Json;

using JalnoNia._Bus.DeviceService;
using JalnoNia._Bus.Model;
using Xunit;

namespace JalnoNia.DeviceService.Tests
{
	public sealed class WineHost : IDisposable
	{
		public readonly string Home = Path.Combine(Path.GetTempPath(), $"devcoord-test-{Environment.ProcessId}");

		public WineHost()
		{
			Directory.CreateDirectory(Home);
			var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../start-under-wine.sh"));
			Assert.Equal(0, Run($"bash {script} prepare"));
			Run("wine sc start DevCoordSvc");
		}

		/// <summary>
		/// Runs a shell command with its output in a file, as Wine's background processes would keep
		/// a pipe open.
		/// </summary>
		public int Run(string command)
		{
			var start = new ProcessStartInfo("bash", ["-c", $"({command}) >> {Home}/test.log 2>&1"]);
			start.Environment["DEVCOORD_HOME"] = Home;
			start.Environment["WINEPREFIX"] = Home + "/prefix";
			start.Environment["WINEDEBUG"] = "-all";
			using var process = Process.Start(start);
			process.WaitForExit();
			return process.ExitCode;
		}

		public void WaitForState(string service, string state)
		{
			Assert.True(SpinWait.SpinUntil(() =>
			{
				Run($"wine sc query {service} > {Home}/query.txt");
				return File.ReadAllText($"{Home}/query.txt").Contains(state);
			}, TimeSpan.FromSeconds(30)), $"{service} is not {state}.");
		}

		/// <summary>
		/// Starts the agent stand-in as a service with these request lines, and waits for its replies.
		/// </summary>
		public DeviceServiceReply[] StartAgent(params string[] requests)
		{
			File.WriteAllLines($"{Home}/agent/requests.jsonl", requests);
			File.Delete($"{Home}/agent/replies.txt");
			Run("wine sc start DeviceAgent");
			string[] replies = [];
			SpinWait.SpinUntil(() => File.Exists($"{Home}/agent/replies.txt") &&
				(replies = File.ReadAllLines($"{Home}/agent/replies.txt")).Length >= requests.Length, TimeSpan.FromSeconds(30));
			return replies.Select(reply => JsonSerializer.Deserialize<DeviceServiceReply>(reply)).ToArray();
		}

		public void StopAgent()
		{
			Run("wine sc stop DeviceAgent");
			WaitForState("DeviceAgent", "STOPPED");
		}

		public void Dispose()
		{
			Run("wineserver -k");
			Directory.Delete(Home, true);
		}
	}

	public class WineTests : IClassFixture<WineHost>
	{
		private static readonly TimeSpan ReportWait = TimeSpan.FromSeconds(20);
		private const string Ping = """{"Kind":"Ping"}""";

		private readonly WineHost host;

		public WineTests(WineHost host)
		{
			this.host = host;
		}

		private static string Arm(BusListener bus, int agentPingTimeoutSeconds) => $$$"""
			{"Kind":"Arm","Arm":{"AgentServiceName":"DeviceAgent","Services":[{"ServiceName":"DeviceAgent","Source":"Agent"}],
			"Bus":{"Url":"{{{bus.Url}}}"},"DryRun":true,"AgentPingTimeoutSeconds":{{{agentPingTimeoutSeconds}}}}}
			""".Replace("\n", string.Empty);

		[Fact]
		public async Task AgentAndServiceStopsAreReported()
		{
			using var bus = new BusListener();
			bus.Start();

			Assert.All(host.StartAgent(Arm(bus, 600), Arm(bus, 600), Ping), reply => Assert.True(reply.Ok, reply.Error));
			host.StopAgent();
			var violation = await bus.NextAsync(ReportWait);

			Assert.Equal(ViolationSource.Agent, violation.Source);
			// Null when the guard saw the service stopping before its process exited.
			Assert.True(violation.ExitCode is null or 0, violation.Detail);
			Assert.Equal(TerminationCause.StoppedThroughServiceControlManager, violation.Finding.Cause);
			Assert.True(violation.DryRun);

			host.Run("wine sc stop DevCoordSvc");
			violation = await bus.NextAsync(ReportWait);
			host.WaitForState("DevCoordSvc", "STOPPED");
			host.Run("wine sc start DevCoordSvc");

			Assert.Equal(ViolationSource.DeviceService, violation.Source);
		}

		[Fact]
		public async Task SilentAgentIsReportedOnceAsUnresponsive()
		{
			using var bus = new BusListener();
			bus.Start();

			Assert.True(host.StartAgent(Arm(bus, 2)).Single().Ok);
			var violation = await bus.NextAsync(ReportWait);
			var second = await bus.NextAsync(TimeSpan.FromSeconds(3));
			host.StopAgent();

			Assert.Equal(TerminationCause.AgentUnresponsive, violation.Finding.Cause);
			Assert.Null(second);
		}

		[Fact]
		public async Task AgentStopIsNotReportedAfterExpectReboot()
		{
			using var bus = new BusListener();
			bus.Start();

			Assert.All(host.StartAgent(Arm(bus, 600), """{"Kind":"ExpectReboot","RebootDelaySeconds":60}"""),
				reply => Assert.True(reply.Ok, reply.Error));
			host.StopAgent();

			Assert.Null(await bus.NextAsync(TimeSpan.FromSeconds(5)));
		}

		[Fact]
		public void ConsoleProcessIsRefused()
		{
			using var bus = new BusListener();
			File.WriteAllLines($"{host.Home}/console.jsonl", [Arm(bus, 600), Ping, "{"]);
			var windowsHome = "Z:" + host.Home.Replace('/', '\\');
			host.Run($@"wine '{windowsHome}\agent\Agent.exe' '{windowsHome}\console.jsonl' > {host.Home}/console.txt");
			var replies = File.ReadAllLines($"{host.Home}/console.txt")
				.Select(reply => JsonSerializer.Deserialize<DeviceServiceReply>(reply)).ToArray();

			Assert.Equal("The caller is not the process of DeviceAgent.", replies[0].Error);
			Assert.Equal("Not armed by this process.", replies[1].Error);
			Assert.False(replies[2].Ok);
			Assert.NotEmpty(replies[2].Error);
		}
	}
}
