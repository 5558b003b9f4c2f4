/*
 * Works out why a watched service process ended by querying the Sysmon operational log and the
 * Application log with XPath filters, then classifying the result as a TerminationFinding.
 * Investigate polls InvestigateOnce until a pass returns a verdict. Each pass gets a fresh Look
 * that collects record counts, skipped candidates and read errors, and the Look from the deciding
 * pass becomes the finding's Notes. Every event read goes through Read, which yields the parsed
 * Data fields newest first and records failures in the Look instead of throwing.
 */
namespace JalnoNia.DeviceService.Forensics;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using JalnoNia._Bus.Model;

[SupportedOSPlatform("windows")]
public static class TerminationForensics
{
	private const string SysmonLog = "Microsoft-Windows-Sysmon/Operational";
	private const string ApplicationLog = "Application";
	private const int SysmonProcessCreate = 1;
	private const int SysmonProcessAccess = 10;
	/// <summary>
	/// Bit tested in Sysmon's GrantedAccess mask. It is the Windows PROCESS_TERMINATE access right.
	/// </summary>
	private const int ProcessTerminateRight = 0x0001;
	private const int LookbackMilliseconds = 60000;
	/// <summary>
	/// Search windows for the XPath timediff filters. Access records get a narrower window than
	/// launches and crash reports.
	/// </summary>
	private const int AccessLookbackMilliseconds = 15000;

	/// <summary>
	/// Together with LookInterval, this sets when a pass is final: at an elapsed 1.8 s, adding 0.25
	/// s exceeds 2 s, so that pass must decide.
	/// </summary>
	private static readonly TimeSpan EvidenceWait = TimeSpan.FromSeconds(2);
	private static readonly TimeSpan LookInterval = TimeSpan.FromMilliseconds(250);

	/// <summary>
	/// Matched as path suffixes that include the backslash, so "\net.exe" matches
	/// C:\Windows\System32\net.exe but not dotnet.exe.
	/// </summary>
	private static readonly string[] StopTools =
	[
		@"\sc.exe",
		@"\net.exe",
		@"\net1.exe",
		@"\taskkill.exe",
		@"\wmic.exe"
	];
	/// <summary>
	/// Images whose access to the process is never reported as the terminator.
	/// </summary>
	private static readonly string[] SystemSources =
	[
		@"\csrss.exe",
		@"\services.exe",
		@"\lsass.exe",
		@"\wininit.exe",
		@"\smss.exe",
		@"\conhost.exe"
	];
	/// <summary>
	/// Event XML puts its Data elements in this namespace. Without it, ParseData would find no
	/// fields.
	/// </summary>
	private static readonly XNamespace EventNamespace =
		"http://schemas.microsoft.com/win/2004/08/events/event";

	/// <summary>
	/// Diagnostics for a single pass. They go only into the note text and never affect the verdict.
	/// </summary>
	private sealed class Look
	{
		public HashSet<string> AccessWithoutTerminate { get; } = new(StringComparer.OrdinalIgnoreCase);
		public HashSet<string> SkippedSources { get; } = new(StringComparer.OrdinalIgnoreCase);
		public HashSet<string> OtherStopTools { get; } = new(StringComparer.OrdinalIgnoreCase);
		public int AccessRecords { get; set; }
		public int LaunchRecords { get; set; }
		public HashSet<string> Errors { get; } = new(StringComparer.Ordinal);

		/// <summary>
		/// Builds a semicolon-joined summary. Optional parts appear only when their set is
		/// non-empty.
		/// </summary>
		public string Describe(int looks, TimeSpan elapsed)
		{
			var parts = new List<string>
			{
				$"{looks} look(s) in {elapsed.TotalMilliseconds:0} ms",
				$"Sysmon access records for the process: {AccessRecords}"
			};

			if (AccessWithoutTerminate.Count > 0)
			{
				parts.Add("without terminate right: " + string.Join(",", AccessWithoutTerminate));
			}

			if (SkippedSources.Count > 0)
			{
				parts.Add("skipped sources: " + string.Join(",", SkippedSources));
			}

			parts.Add($"Sysmon launch records: {LaunchRecords}");

			if (OtherStopTools.Count > 0)
			{
				parts.Add("stop tools for something else: " + string.Join(",", OtherStopTools));
			}

			if (Errors.Count > 0)
			{
				parts.Add("errors: " + string.Join(" | ", Errors));
			}

			return string.Join("; ", parts);
		}
	}

	/// <summary>
	/// The loop has no count limit. It still ends, because InvestigateOnce returns a finding on
	/// both of its paths whenever final is true.
	/// </summary>
	public static TerminationFinding Investigate(
		string imageFileName,
		int processId,
		string serviceName,
		long? exitCode,
		bool stoppedThroughScm)
	{
		var watch = Stopwatch.StartNew();
		var looks = 0;

		while (true)
		{
			looks++;
			var look = new Look();
			var final = watch.Elapsed + LookInterval > EvidenceWait;
			var finding = InvestigateOnce(
				look,
				imageFileName,
				processId,
				serviceName,
				exitCode,
				stoppedThroughScm,
				final);

			if (finding is not null)
			{
				// Produces a copy of the record with Notes set to this pass's diagnostics.
				return finding with { Notes = look.Describe(looks, watch.Elapsed) };
			}

			Thread.Sleep(LookInterval);
		}
	}

	/// <summary>
	/// A null return means "no verdict yet, look again". Only the final pass may fall back to the
	/// exit code.
	/// </summary>
	private static TerminationFinding? InvestigateOnce(
		Look look,
		string imageFileName,
		int processId,
		string serviceName,
		long? exitCode,
		bool stoppedThroughScm,
		bool final)
	{
		// For an SCM stop the cause is fixed. The search only attaches the stop tool as the actor,
		// and the final pass returns even without one.
		if (stoppedThroughScm)
		{
			var launch = FindStopToolLaunch(look, serviceName, imageFileName, processId);
			return launch is not null || final
				? new TerminationFinding(TerminationCause.StoppedThroughServiceControlManager, launch, null)
				: null;
		}

		// Terminate-right access evidence is preferred over a matching stop-tool launch.
		var terminator = FindTerminator(look, processId)
			?? FindStopToolLaunch(look, serviceName, imageFileName, processId);

		if (terminator is not null)
		{
			return new TerminationFinding(
				TerminationCause.TerminatedWithoutEvidence,
				terminator,
				null);
		}

		if (HasCrashReport(look, imageFileName))
		{
			return new TerminationFinding(TerminationCause.Crashed, null, null);
		}

		if (!final)
		{
			return null;
		}

		// Exit codes from 0xC0000000 to 0xFFFFFFFE count as crashes, e.g. 0xC0000005. 0xFFFFFFFF
		// and -1 are the same 32-bit value in unsigned and signed form. A null exit code falls
		// through to StoppedNormally.
		return exitCode switch
		{
			>= 0xC0000000L and <= 0xFFFFFFFEL
				=> new TerminationFinding(TerminationCause.Crashed, null, null),
			0xFFFFFFFFL or -1L or 1L
				=> new TerminationFinding(TerminationCause.TerminatedWithoutEvidence, null, null),
			_ => new TerminationFinding(TerminationCause.StoppedNormally, null, null)
		};
	}

	private static ViolationActor? FindTerminator(Look look, int processId)
	{
		// Selects ProcessAccess events from the last 15 s whose target is the ended process.
		var query = $"*[System[(EventID={SysmonProcessAccess}) and TimeCreated[timediff(@SystemTime) <= {AccessLookbackMilliseconds}]]] " +
					$"and *[EventData[Data[@Name='TargetProcessId']='{processId}']]";

		var selfProcessId = Environment.ProcessId;

		foreach (var data in Read(look, SysmonLog, query))
		{
			look.AccessRecords++;
			var accessText = data.GetValueOrDefault("GrantedAccess");
			// Example: "0x1410" lacks bit 0, so it is only noted, while "0x1FFFFF" has it and
			// qualifies. Unparseable values are noted as well.
			if (!TryParseHex(accessText, out var access) || (access & ProcessTerminateRight) == 0)
			{
				look.AccessWithoutTerminate.Add(accessText ?? "?");
				continue;
			}

			var sourceImage = data.GetValueOrDefault("SourceImage");
			var sourceProcessId = int.TryParse(data.GetValueOrDefault("SourceProcessId"), out var parsedSource)
				? parsedSource
				: (int?)null;

			// Skips this service itself, the dying process, and system images. A source id that
			// did not parse is null, so it never equals either id.
			if (sourceProcessId == selfProcessId ||
				sourceProcessId == processId ||
				IsSystemSource(sourceImage))
			{
				look.SkippedSources.Add(Path.GetFileName(sourceImage) ?? "?");
				continue;
			}

			var actor = new ViolationActor
			{
				Image = sourceImage,
				User = data.GetValueOrDefault("SourceUser"),
				ProcessId = sourceProcessId,
				Evidence = "Sysmon ProcessAccess " + accessText
			};

			// The launch lookup by GUID adds the command line and parent. User is taken from it
			// only when the access record had none.
			var sourceGuid = data.GetValueOrDefault("SourceProcessGUID");
			if (!string.IsNullOrEmpty(sourceGuid))
			{
				var launch = FindLaunch(look, sourceGuid);
				if (launch is not null)
				{
					actor.CommandLine = launch.GetValueOrDefault("CommandLine");
					actor.ParentImage = launch.GetValueOrDefault("ParentImage");
					actor.User ??= launch.GetValueOrDefault("User");
				}
			}

			// Read returns records newest first, so the most recent qualifying access wins.
			return actor;
		}

		return null;
	}

	private static ViolationActor? FindStopToolLaunch(
		Look look,
		string serviceName,
		string imageFileName,
		int processId)
	{
		var query = $"*[System[(EventID={SysmonProcessCreate}) and TimeCreated[timediff(@SystemTime) <= {LookbackMilliseconds}]]]";
		var imageStem = Path.GetFileNameWithoutExtension(imageFileName);
		var processIdText = processId.ToString(CultureInfo.InvariantCulture);

		foreach (var data in Read(look, SysmonLog, query))
		{
			look.LaunchRecords++;
			var image = data.GetValueOrDefault("Image") ?? string.Empty;

			if (!StopTools.Any(tool => image.EndsWith(tool, StringComparison.OrdinalIgnoreCase)))
			{
				continue;
			}

			var commandLine = data.GetValueOrDefault("CommandLine") ?? string.Empty;

			// The launch matches if its command line names the service, the image stem, or the pid
			// as a whole token. For "taskkill /PID 4321 /F", splitting gives "4321", which matches
			// pid 4321 but not pid 14321.
			if (!commandLine.Contains(serviceName, StringComparison.OrdinalIgnoreCase) &&
				!commandLine.Contains(imageStem, StringComparison.OrdinalIgnoreCase) &&
				!commandLine.Split([' ', '/', '"', '='], StringSplitOptions.RemoveEmptyEntries)
					.Contains(processIdText))
			{
				look.OtherStopTools.Add(Path.GetFileName(image));
				continue;
			}

			var actor = new ViolationActor
			{
				Image = image,
				CommandLine = commandLine,
				ParentImage = data.GetValueOrDefault("ParentImage"),
				User = data.GetValueOrDefault("User")
			};

			// Left null when the record's ProcessId does not parse.
			actor.ProcessId = int.TryParse(data.GetValueOrDefault("ProcessId"), out var launchId)
				? launchId
				: null;
			actor.Evidence = "Sysmon ProcessCreate";

			return actor;
		}

		return null;
	}

	private static Dictionary<string, string>? FindLaunch(Look look, string processGuid)
	{
		// Has no time window, because the source process may have started long before the access.
		var query = $"*[System[(EventID={SysmonProcessCreate})]] and " +
					$"*[EventData[Data[@Name='ProcessGuid']='{processGuid}']]";

		return Read(look, SysmonLog, query).FirstOrDefault();
	}

	private static bool HasCrashReport(Look look, string imageFileName)
	{
		// A crash report counts when any Data field of an Application Error or .NET Runtime event
		// contains the image name, ignoring case.
		var query = "*[System[Provider[@Name='Application Error' or @Name='.NET Runtime'] and " +
					$"(EventID=1000 or EventID=1026) and TimeCreated[timediff(@SystemTime) <= {LookbackMilliseconds}]]]";

		return Read(look, ApplicationLog, query).Any(data =>
			data.Values.Any(value => value?.Contains(imageFileName, StringComparison.OrdinalIgnoreCase) == true));
	}

	/// <summary>
	/// Reading stops after 200 records, so older matches are never seen. On an exception, the
	/// records read so far are kept and the message is stored once in the Look's error set.
	/// </summary>
	private static List<Dictionary<string, string>> Read(Look look, string log, string query)
	{
		var records = new List<Dictionary<string, string>>();

		try
		{
			var queryObject = new EventLogQuery(log, PathType.LogName, query)
			{
				ReverseDirection = true
			};
			using var reader = new EventLogReader(queryObject);
			var record = reader.ReadEvent();

			while (record is not null && records.Count < 200)
			{
				// Each record is disposed right after its XML is converted.
				using (record)
				{
					records.Add(ParseData(record.ToXml()));
				}
				record = reader.ReadEvent();
			}
		}
		catch (Exception e)
		{
			look.Errors.Add($"{log}: {e.GetType().Name}: {e.Message}");
		}

		return records;
	}

	private static Dictionary<string, string> ParseData(string xml)
	{
		var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var index = 0;

		foreach (var element in XDocument.Parse(xml).Descendants(EventNamespace + "Data"))
		{
			// Unnamed Data elements get positional keys "#0", "#1" and so on. A repeated name
			// keeps the last value.
			var name = element.Attribute("Name")?.Value ?? $"#{index++}";
			data[name] = element.Value;
		}

		return data;
	}

	private static bool IsSystemSource(string? image) =>
		image is not null && SystemSources.Any(
			source => image.EndsWith(source, StringComparison.OrdinalIgnoreCase));

	private static bool TryParseHex(string? value, out int result)
	{
		result = 0;
		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}

		// Strips an optional "0x" prefix, so "0x1FFFFF" parses as hex 1FFFFF.
		return int.TryParse(
			value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value,
			NumberStyles.HexNumber,
			CultureInfo.InvariantCulture,
			out result);
	}
}
