/*
 * One request line on the DeviceCoordination pipe. Arm is read only for Arm requests and
 * RebootDelaySeconds only for ExpectReboot.
 */
namespace JalnoNia._Bus.DeviceService
{
	public sealed class DeviceServiceRequest
	{
		public DeviceServiceRequestKind Kind { get; set; }

		public DeviceServiceArmRequest Arm { get; set; }

		public int RebootDelaySeconds { get; set; }
	}
}
