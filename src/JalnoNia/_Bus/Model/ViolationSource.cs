/*
 * Which side a violation is charged to; travels by name in JSON.
 */
using System.Text.Json.Serialization;

namespace JalnoNia._Bus.Model
{
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum ViolationSource
	{
		Agent,
		DeviceService,
	}
}
