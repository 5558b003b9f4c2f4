/*
 * What a request on the DeviceCoordination pipe asks for; travels by name in JSON.
 */
using System.Text.Json.Serialization;

namespace JalnoNia._Bus.DeviceService
{
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum DeviceServiceRequestKind
	{
		Arm,
		Ping,
		ExpectReboot,
	}
}
