/*
 * The settings of an Arm request: the agent service that must send it, the services to watch, where
 * violations are reported (none when Bus is null), and how the device reacts.
 */
namespace JalnoNia._Bus.DeviceService
{
	public sealed class DeviceServiceArmRequest
	{
		public string AgentServiceName { get; set; }

		public List<DeviceServiceWatchedService> Services { get; set; }

		public DeviceServiceBusSettings Bus { get; set; }

		/// <summary>
		/// Reports violations without restarting the device or marking the process critical.
		/// </summary>
		public bool DryRun { get; set; }

		public bool CriticalProcess { get; set; }

		public int AgentPingTimeoutSeconds { get; set; }
	}
}
