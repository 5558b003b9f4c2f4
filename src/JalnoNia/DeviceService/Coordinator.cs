/*
 * Listens on the local pipe DeviceCoordination, open only to LocalSystem, and serves each
 * connection on its own task, one JSON request and one JSON reply per line. An Arm request is
 * accepted only from the process that the service control manager reports for the named agent
 * service; it builds a reporter, a Reaction and a Guard, replacing any earlier set. Ping and
 * ExpectReboot are then accepted only from that same process. The sync lock guards those objects
 * and the agent process ID, while the last ping time is accessed atomically so the Guard thread
 * can read it without the lock.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;

using JalnoNia._Bus.DeviceService;
using JalnoNia._Bus.Model;
using JalnoNia.DeviceService.Forensics;

namespace JalnoNia.DeviceService
{
	/// <summary>
	/// The pipe side of the service. One connection carries many requests.
	/// </summary>
	internal sealed class Coordinator : IDisposable
	{
		/// <summary>
		/// Cancelled by Dispose, which ends the listen loop and every connection's read loop.
		/// </summary>
		private readonly CancellationTokenSource stopping = new CancellationTokenSource();
		private readonly object sync = new object();

		private ViolationReporter reporter;
		private Reaction reaction;
		private Guard guard;
		private uint agentProcessId;
		/// <summary>
		/// Environment.TickCount64 milliseconds at the agent's last accepted ping or arming.
		/// </summary>
		private long lastAgentPing;

		public void Start()
		{
			// Returns at once; the listener catches its own failures and keeps retrying until
			// cancelled.
			Task.Run(ListenAsync);
		}

		public void OnServiceStop()
		{
			Reaction reaction;
			lock (sync)
			{
				reaction = this.reaction;
			}

			// Never armed, so there is nothing to report.
			if (reaction is null)
				return;

			TerminationFinding finding;
			try
			{
				finding = TerminationForensics.Investigate(
					"DeviceService.exe",
					Environment.ProcessId,
					"DevCoordSvc",
					exitCode: null,
					stoppedThroughScm: true);
			}
			catch (Exception ex)
			{
				Log.Error("Could not work out who stopped the service.", ex);
				// A fallback finding so the stop is still triggered when the investigation fails.
				finding = new TerminationFinding(TerminationCause.ServiceStopped, null, null);
			}

			reaction.Trigger(ViolationSource.DeviceService, "DevCoordSvc was stopped through the SCM.", finding);
			// Runs only after the stop has been passed to Trigger, undoing the SetCritical done at
			// arming.
			reaction.ClearCritical();
		}

		public void OnSystemShutdown()
		{
			lock (sync)
				reaction?.OnSystemShutdown();
		}

		private async Task ListenAsync()
		{
			var first = true;
			while (!stopping.IsCancellationRequested)
			{
				NamedPipeServerStream pipe = null;
				try
				{
					// Only the first instance asks for FirstPipeInstance, so creation fails if
					// another process already owns the name; later instances share the name with
					// this process's own.
					pipe = CreatePipe(first);
					first = false;
					await pipe.WaitForConnectionAsync(stopping.Token);

					// Ownership moves to ServeAsync, and the null stops the finally block from
					// disposing the connected stream; the next pass creates a fresh instance so
					// several clients can be served at once.
					var connected = pipe;
					pipe = null;
					_ = Task.Run(() => ServeAsync(connected));
				}
				catch (OperationCanceledException) when (stopping.IsCancellationRequested)
				{
					break;
				}
				catch (Exception ex)
				{
					Log.Error("The pipe listener failed; retrying.", ex);
					// The pause keeps repeated creation failures from spinning.
					await Task.Delay(TimeSpan.FromSeconds(1));
				}
				finally
				{
					pipe?.Dispose();
				}
			}
		}

		private static NamedPipeServerStream CreatePipe(bool first)
		{
			var security = new PipeSecurity();
			security.AddAccessRule(new PipeAccessRule(
				new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
				PipeAccessRights.FullControl,
				AccessControlType.Allow));

			var options = PipeOptions.Asynchronous |
				(first ? PipeOptions.FirstPipeInstance : 0);

			return NamedPipeServerStreamAcl.Create("DeviceCoordination", PipeDirection.InOut,
				NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
				options, 0, 0, security);
		}

		private async Task ServeAsync(NamedPipeServerStream pipe)
		{
			using (pipe)
			{
				try
				{
					// Zero when the client process cannot be found; Arm refuses zero.
					var clientProcessId = Native.GetPipeClientProcessId(pipe.SafePipeHandle) ?? 0;

					using var reader = new StreamReader(pipe);
					using var writer = new StreamWriter(pipe) { AutoFlush = true };

					while (!stopping.IsCancellationRequested)
					{
						var line = await reader.ReadLineAsync(stopping.Token);
						// Null means the client closed its end.
						if (line is null)
							break;

						DeviceServiceReply reply;
						try
						{
							var request = JsonSerializer.Deserialize<DeviceServiceRequest>(line)
								?? throw new InvalidDataException("Empty request.");

							reply = Handle(request, clientProcessId);
						}
						catch (Exception ex)
						{
							// A malformed or refused request gets an error reply instead of ending
							// the connection.
							reply = new DeviceServiceReply { Ok = false, Error = ex.Message };
						}

						await writer.WriteLineAsync(JsonSerializer.Serialize(reply).AsMemory(), stopping.Token);
					}
				}
				catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
				{
					// The client went away.
				}
				catch (Exception ex)
				{
					Log.Error("Serving a pipe client failed.", ex);
				}
			}
		}

		private DeviceServiceReply Handle(DeviceServiceRequest request, uint clientProcessId)
		{
			switch (request.Kind)
			{
				case DeviceServiceRequestKind.Arm:
					return Arm(request.Arm ?? throw new InvalidDataException("Arm request without its settings."),
						clientProcessId);

				case DeviceServiceRequestKind.Ping:
					lock (sync)
					{
						// Both checks are needed: arming must have happened, and the caller must
						// be the process that armed it.
						if (reaction is null || clientProcessId != agentProcessId)
							return new DeviceServiceReply { Ok = false, Error = "Not armed by this process." };

						// Atomic because the Guard thread reads this field through its delegate
						// without taking the lock.
						Interlocked.Exchange(ref lastAgentPing, Environment.TickCount64);
						return new DeviceServiceReply { Ok = true };
					}

				case DeviceServiceRequestKind.ExpectReboot:
					lock (sync)
					{
						if (reaction is null || clientProcessId != agentProcessId)
							return new DeviceServiceReply { Ok = false, Error = "Not armed by this process." };

						// Negative delays are clamped to zero.
						reaction.ExpectReboot(TimeSpan.FromSeconds(Math.Max(0, request.RebootDelaySeconds)));
						Log.Info($"The agent announced a reboot in {request.RebootDelaySeconds}s.");
						return new DeviceServiceReply { Ok = true };
					}

				default:
					return new DeviceServiceReply { Ok = false, Error = $"Unknown request {request.Kind}." };
			}
		}

		private DeviceServiceReply Arm(DeviceServiceArmRequest request, uint clientProcessId)
		{
			// The caller must be the running process of the agent service.
			using (var scm = new Native.ServiceStatusReader())
			{
				var status = scm.Query(request.AgentServiceName);
				if (clientProcessId == 0 || status is null || status.Value.CurrentState != ServiceControllerStatus.Running
					|| status.Value.ProcessId != clientProcessId)
				{
					Log.Warning($"Refused to arm for process {clientProcessId}: it is not the process of " +
						$"{request.AgentServiceName}.");
					return new DeviceServiceReply
					{
						Ok = false,
						Error = $"The caller is not the process of {request.AgentServiceName}.",
					};
				}
			}

			lock (sync)
			{
				// A repeated Arm from the same process keeps the existing guard and reaction.
				if (reaction is not null && clientProcessId == agentProcessId)
					return new DeviceServiceReply { Ok = true };

				// A different agent instance takes over.
				guard?.Dispose();
				reaction?.ClearCritical();
				reporter?.Dispose();

				agentProcessId = clientProcessId;
				// Resetting the ping time gives the new agent a full timeout before it counts as
				// unresponsive.
				Interlocked.Exchange(ref lastAgentPing, Environment.TickCount64);

				// Without bus settings the reporter stays null, and the Reaction is built with
				// that null.
				reporter = request.Bus is null ? null : new ViolationReporter(request.Bus);
				reporter?.Start();

				reaction = new Reaction(reporter, request.DryRun, request.CriticalProcess);

				guard = new Guard(request.Services, request.AgentServiceName, reaction,
					() => Interlocked.Read(ref lastAgentPing), TimeSpan.FromSeconds(Math.Max(2, request.AgentPingTimeoutSeconds)));
				guard.Start();

				// The process is marked critical only after the guard thread is running.
				reaction.SetCritical();

				Log.Info($"Armed by process {clientProcessId}" + (request.DryRun ? " for a dry run" : string.Empty) + ".");
				return new DeviceServiceReply { Ok = true };
			}
		}

		public void Dispose()
		{
			// Cancelling first ends the listener and the open connections; the reaction is left as
			// it is.
			stopping.Cancel();

			lock (sync)
			{
				guard?.Dispose();
				reporter?.Dispose();
			}
		}
	}
}
