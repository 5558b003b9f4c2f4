/*
 * Stand-in for the agent service, another program of the maker's that cannot be had here. Started
 * by the SCM (as the service DeviceAgent), it connects to the pipe DeviceCoordination, sends the
 * lines of requests.jsonl beside its exe in order, a second apart, and writes each reply to
 * replies.txt beside it, then idles until stopped. Started from a console with a file's path, it
 * sends that file's requests the same way and prints the replies.
 */
using System.IO.Pipes;
using System.ServiceProcess;

internal class Program
{
	private static void Main(string[] args)
	{
		if (args.Length > 0)
			Send(args[0], Console.Out);
		else
			ServiceBase.Run(new AgentService());
	}

	public static void Send(string requestsFile, TextWriter replies)
	{
		using var pipe = new NamedPipeClientStream(".", "DeviceCoordination", PipeDirection.InOut);
		pipe.Connect(10000);
		using var reader = new StreamReader(pipe);
		using var writer = new StreamWriter(pipe) { AutoFlush = true };

		foreach (var request in File.ReadLines(requestsFile))
		{
			// The pause also lets the SCM report the service as running before the first Arm.
			Thread.Sleep(1000);
			writer.WriteLine(request);
			replies.WriteLine(reader.ReadLine());
		}
	}

	private sealed class AgentService : ServiceBase
	{
		public AgentService()
		{
			ServiceName = "DeviceAgent";
		}

		protected override void OnStart(string[] args)
		{
			new Thread(() =>
			{
				using var replies = new StreamWriter(Path.Combine(AppContext.BaseDirectory, "replies.txt")) { AutoFlush = true };
				try
				{
					Send(Path.Combine(AppContext.BaseDirectory, "requests.jsonl"), replies);
				}
				catch (Exception ex)
				{
					replies.WriteLine(ex.Message);
				}
			}) { IsBackground = true }.Start();
		}
	}
}
