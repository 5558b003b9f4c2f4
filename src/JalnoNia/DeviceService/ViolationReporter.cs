/*
 * Posts violation reports, as JSON, to the bus URL of the Arm request. Reports are queued and sent
 * in order by one background loop, which retries a failed post every few seconds until it is
 * delivered or the reporter is disposed, so a bus that is down for a while loses nothing.
 */
using System.Net.Http.Json;
using System.Threading.Channels;

using JalnoNia._Bus.DeviceService;
using JalnoNia._Bus.Model;

namespace JalnoNia.DeviceService
{
	internal sealed class ViolationReporter : IDisposable
	{
		private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

		private readonly DeviceServiceBusSettings bus;
		private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		private readonly Channel<(Violation Violation, TaskCompletionSource Delivered)> queue =
			Channel.CreateUnbounded<(Violation, TaskCompletionSource)>();
		/// <summary>
		/// Cancelled by Dispose, which ends the loop and any post or retry pause in progress.
		/// </summary>
		private readonly CancellationTokenSource stopping = new CancellationTokenSource();

		public ViolationReporter(DeviceServiceBusSettings bus)
		{
			this.bus = bus;
		}

		public void Start()
		{
			Task.Run(RunAsync);
		}

		/// <summary>
		/// The task completes once the bus has taken the report.
		/// </summary>
		public Task Report(Violation violation)
		{
			var delivered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			queue.Writer.TryWrite((violation, delivered));
			return delivered.Task;
		}

		private async Task RunAsync()
		{
			try
			{
				await foreach (var (violation, delivered) in queue.Reader.ReadAllAsync(stopping.Token))
				{
					while (true)
					{
						try
						{
							using var response = await http.PostAsJsonAsync(bus.Url, violation, stopping.Token);
							response.EnsureSuccessStatusCode();
							delivered.SetResult();
							break;
						}
						catch (Exception ex) when (!stopping.IsCancellationRequested)
						{
							Log.Warning($"Could not report a violation to {bus.Url}; retrying. {ex.Message}");
							await Task.Delay(RetryDelay, stopping.Token);
						}
					}
				}
			}
			catch (Exception) when (stopping.IsCancellationRequested)
			{
				// Disposed, which may also end a post with the client disposed under it; what is
				// still queued is given up.
			}
		}

		public void Dispose()
		{
			stopping.Cancel();
			http.Dispose();
		}
	}
}
