/*
 * What forensics found: the cause, the actor where the logs show one, and notes on how it looked.
 */
namespace JalnoNia._Bus.Model
{
	public sealed record TerminationFinding(TerminationCause Cause, ViolationActor Actor, string Notes);
}
