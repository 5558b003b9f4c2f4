/*
 * How a watched service or process ended, as forensics or the guard worked it out; travels by name
 * in JSON.
 */
using System.Text.Json.Serialization;

namespace JalnoNia._Bus.Model
{
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum TerminationCause
	{
		Unknown,
		StoppedNormally,
		StoppedThroughServiceControlManager,
		ServiceStopped,
		TerminatedWithoutEvidence,
		Crashed,
		AgentUnresponsive,
	}
}
