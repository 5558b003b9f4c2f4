/*
 * Where the device service reports violations.
 */
namespace JalnoNia._Bus.DeviceService
{
	public sealed class DeviceServiceBusSettings
	{
		/// <summary>
		/// The bus endpoint that takes violation reports by HTTP POST.
		/// </summary>
		public string Url { get; set; }
	}
}
