/*
 * Service shell that maps the service control manager's start, stop and shutdown callbacks onto
 * one Coordinator, disposing it once each stop or shutdown notice has been handled.
 */
using System.ServiceProcess;

namespace JalnoNia.DeviceService
{
	internal sealed class CoordinationService : ServiceBase
	{
		private readonly Coordinator coordinator = new Coordinator();

		public CoordinationService()
		{
			ServiceName = "DevCoordSvc";
			CanStop = true;
			CanShutdown = true;
			AutoLog = false;
		}

		protected override void OnStart(string[] args)
		{
			coordinator.Start();
			Log.Info("Started.");
		}

		protected override void OnStop()
		{
			coordinator.OnServiceStop();
			coordinator.Dispose();
		}

		protected override void OnShutdown()
		{
			coordinator.OnSystemShutdown();
			coordinator.Dispose();
		}
	}
}
