/*
 * The reply line to each request on the DeviceCoordination pipe; Error says why when Ok is false.
 */
namespace JalnoNia._Bus.DeviceService
{
	public sealed class DeviceServiceReply
	{
		public bool Ok { get; set; }

		public string Error { get; set; }
	}
}
