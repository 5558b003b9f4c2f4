/*
 * Runs the coordination service under the service control manager, refusing interactive launches
 * with exit code 1.
 */
using System.ServiceProcess;

using JalnoNia.DeviceService;

internal class Program
{
	private static int Main(string[] args)
	{
		if (Environment.UserInteractive)
		{
			Console.Error.WriteLine("This program runs as a Windows service only.");
			return 1;
		}

		ServiceBase.Run(new CoordinationService());
		return 0;
	}
}
