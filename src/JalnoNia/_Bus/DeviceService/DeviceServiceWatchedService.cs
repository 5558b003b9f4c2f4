/*
 * A service that the guard watches, and the source that its violations are reported under.
 */
using JalnoNia._Bus.Model;

namespace JalnoNia._Bus.DeviceService
{
	public sealed class DeviceServiceWatchedService
	{
		public string ServiceName { get; set; }

		public ViolationSource Source { get; set; }
	}
}
