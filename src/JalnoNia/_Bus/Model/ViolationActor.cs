/*
 * The process that the event logs show behind a termination, and the record that shows it.
 */
namespace JalnoNia._Bus.Model
{
	public sealed class ViolationActor
	{
		public string Image { get; set; }

		public string CommandLine { get; set; }

		public string ParentImage { get; set; }

		public string User { get; set; }

		public int? ProcessId { get; set; }

		public string Evidence { get; set; }
	}
}
