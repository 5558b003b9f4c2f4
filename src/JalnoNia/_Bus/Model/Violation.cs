/*
 * The report of one violation that the bus receives.
 */
namespace JalnoNia._Bus.Model
{
	public sealed class Violation
	{
		public string DeviceName { get; set; }

		public DateTimeOffset Time { get; set; }

		public ViolationSource Source { get; set; }

		public string Detail { get; set; }

		public long? ExitCode { get; set; }

		public TerminationFinding Finding { get; set; }

		public bool DryRun { get; set; }
	}
}
