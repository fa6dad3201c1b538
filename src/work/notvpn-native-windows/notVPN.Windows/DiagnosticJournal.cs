/*
 * Appends timestamped lines to a size-capped log from a background thread, and builds a plain-text
 * report from the Windows build, service states, recent Windows events and the tails of the
 * service and desktop logs. Add only enqueues; the writer thread drains the queue and rotates the
 * file to a ".1" copy when it grows too large. The static report helpers read the same two log
 * paths and turn each failure into ErrorCode text in the report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.ServiceProcess;
internal sealed class DiagnosticJournal : IDisposable {
	internal const string Version = "0.9.8";
	internal static readonly string ServicePath = Path.Combine(
		AppDomain.CurrentDomain.BaseDirectory, "service-diagnostics.log");
	internal static readonly string UiPath = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"notVPN", "desktop-diagnostics.log");
	private const int MaxBytes = 64 * 1024;
	/// <summary>
	/// run is a 12-hex-character id created per instance and stamped on every line, so lines from
	/// separate runs in one file can be told apart.
	/// </summary>
	private readonly string path, run = Guid.NewGuid().ToString("N").Substring(0, 12);
	private readonly BlockingCollection<string> pending = new BlockingCollection<string>(128);
	private readonly Thread writer;
	private int dropped;
	internal DiagnosticJournal(string path) {
		this.path = path;
		writer = new Thread(WritePending) { IsBackground = true };
		writer.Start();
	}
	/// <summary>
	/// Describes the innermost exception by type, HRESULT and, when present, Win32 code and policy
	/// stage; a PolicyFailure at stage 8 ends with " win32=&lt;error&gt; wfp=filtersV4", since it
	/// derives from Win32Exception.
	/// </summary>
	internal static string ErrorCode(Exception e) {
		var leaf = e.GetBaseException();
		var win32 = leaf as Win32Exception;
		var policy = leaf as ConnectionGuard.PolicyFailure;
		return leaf.GetType().Name + " hresult=0x" + leaf.HResult.ToString("X8") +
			(win32 == null ? string.Empty : " win32=" + win32.NativeErrorCode) +
			(policy == null ? string.Empty : " wfp=" + policy.Stage);
	}
	internal void Add(string message) {
		try {
			var line = DateTime.UtcNow.ToString(
				"yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + " run=" + run + " " + message;
			// TryAdd returns false at once when 128 lines are queued; the loss is counted and
			// reported on the next written line. After Dispose, TryAdd throws
			// InvalidOperationException, which is ignored so late calls do nothing.
			if (!pending.TryAdd(line)) Interlocked.Increment(ref dropped);
		} catch (InvalidOperationException) {
		}
	}
	private void WritePending() {
		foreach (var line in pending.GetConsumingEnumerable()) {
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				// Takes and resets the drop count, so each batch of dropped lines is reported
				// once.
				var skipped = Interlocked.Exchange(ref dropped, 0);
				var bytes = Encoding.UTF8.GetBytes(line + (skipped > 0
					? " journal_queue_dropped=" + skipped : string.Empty) + "\r\n");
				var current = new FileInfo(path);
				// Once appending would exceed 64 KB, the current file becomes path.1, replacing
				// any older .1, and the append below starts a fresh file.
				if (current.Exists && current.Length + bytes.Length > MaxBytes) {
					if (File.Exists(path + ".1")) File.Replace(path, path + ".1", null);
					else File.Move(path, path + ".1");
				}
				using (var file = new FileStream(
					path, FileMode.Append, FileAccess.Write,
					FileShare.Read | FileShare.Delete)) file.Write(bytes, 0, bytes.Length);
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			} catch (SecurityException) {
			}
		}
	}
	/// <summary>
	/// Stops new lines and waits up to 750 ms for queued ones to be written; the writer is a
	/// background thread, so it does not keep the process alive.
	/// </summary>
	public void Dispose() { pending.CompleteAdding(); writer.Join(750); }
	private static void AppendRecent(StringBuilder report, string path) {
		var lines = new Queue<string>(); var omitted = 0;
		// Reads the rotated file before the current one, so lines come out oldest to newest; a
		// missing file adds nothing.
		foreach (var candidate in new[] { path + ".1", path }) {
			try {
				using (var input = new FileStream(
					candidate, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
					if (input.Length > MaxBytes) continue;
					using (var reader = new StreamReader(input)) {
						string line;
						while ((line = reader.ReadLine()) != null) {
							if (line.Length > 256) continue;
							// Keeps only the newest 240 lines across both files; lines over 256
							// characters are skipped and not counted as omitted.
							if (lines.Count == 240) { lines.Dequeue(); omitted++; }
							lines.Enqueue(line);
						}
					}
				}
			} catch (FileNotFoundException) {
			} catch (DirectoryNotFoundException) {
			} catch (IOException e) { report.AppendLine("log read: " + ErrorCode(e)); }
			catch (UnauthorizedAccessException e) { report.AppendLine("log read: " + ErrorCode(e)); }
			catch (SecurityException e) { report.AppendLine("log read: " + ErrorCode(e)); }
		}
		if (lines.Count == 0) report.AppendLine("(no entries)");
		if (omitted > 0) report.AppendLine("older entries omitted=" + omitted);
		foreach (var line in lines) report.AppendLine(line);
	}
	private static void AppendWindowsEvents(StringBuilder report, string log, string predicate) {
		// predicate must close the System[...] and *[...] brackets this prefix opens, as both
		// calls in Report do; the time condition limits results to the last 86400000 ms, the 24
		// hours named below.
		var xml = "*[System[TimeCreated[timediff(@SystemTime) <= 86400000] and " + predicate;
		try {
			var query = new EventLogQuery(log, PathType.LogName, xml) { ReverseDirection = true };
			int seen = 0;
			using (var reader = new EventLogReader(query)) {
				// ReverseDirection yields the newest events first, and at most 16 are listed per
				// log.
				while (seen < 16) {
					using (var evt = reader.ReadEvent()) {
						if (evt == null) break;
						// Service Control Manager IDs map to labels; any other ID, which the
						// Application query limits to event 1000, falls to applicationFault.
						var classification = evt.Id == 7031 || evt.Id == 7034 ? "unexpectedTermination" :
							evt.Id == 7009 || evt.Id == 7011 || evt.Id == 7000 ? "serviceFailureOrTimeout" :
							evt.Id == 7023 || evt.Id == 7024 ? "stoppedWithError" :
							evt.Id == 7035 ? "controlSent" :
							evt.Id == 7036 ? "stateChange" : evt.Id == 7040 ? "startTypeChanged" :
							"applicationFault";
						var process = string.Empty;
						if (evt.Id == 1000) {
							var values = evt.Properties;
							var name = values.Count > 0 ? values[0].Value as string : null;
							if (string.Equals(name, "notvpn-service.exe", StringComparison.OrdinalIgnoreCase))
								process = " process=service";
							if (string.Equals(name, "notvpn-engine.exe", StringComparison.OrdinalIgnoreCase))
								process = " process=engine";
							if (string.Equals(name, "notVPN.exe", StringComparison.OrdinalIgnoreCase))
								process = " process=desktop";
							uint code;
							// Property 6 is parsed as hex without a 0x prefix; if it is absent or
							// does not parse, no exception field is added.
							if (values.Count > 6 && uint.TryParse(
								values[6].Value as string, NumberStyles.AllowHexSpecifier,
								CultureInfo.InvariantCulture, out code))
								process += " exception=0x" + code.ToString("X8");
						}
						report.AppendLine(string.Format(CultureInfo.InvariantCulture,
							"{0:yyyy-MM-ddTHH:mm:ss.fffZ} {1} id={2} event={3}{4}",
							evt.TimeCreated.GetValueOrDefault().ToUniversalTime(),
							log, evt.Id, classification, process));
						seen++;
					}
				}
			}
			if (seen == 0) report.AppendLine(log + " (no matching events in 24h)");
		} catch (Exception e) {
			report.AppendLine(log + " events unavailable " + ErrorCode(e));
		}
	}
	/// <summary>
	/// Returns the status name, or "unavailable" plus ErrorCode when the service is missing or
	/// cannot be queried.
	/// </summary>
	internal static string ServiceState(string name) {
		try {
			using (var service = new ServiceController(name)) return service.Status.ToString();
		} catch (Exception e) { return "unavailable " + ErrorCode(e); }
	}
	internal static string Report() {
		var report = new StringBuilder("notVPN Windows " + Version + "  UTC\r\n");
		report.AppendLine("captured_utc=" + DateTime.UtcNow.ToString(
			"O", CultureInfo.InvariantCulture));
		try {
			var build = Registry.GetValue(
				@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
				"CurrentBuildNumber", null) as string;
			int value;
			if (int.TryParse(build, out value)) report.AppendLine("Windows build=" + value);
		} catch (Exception e) { report.AppendLine("system status: " + ErrorCode(e)); }
		report.AppendLine("SCM=" + ServiceState("notVPN"));
		report.AppendLine("BFE=" + ServiceState("BFE"));
		report.AppendLine("[Windows events, newest first]");
		AppendWindowsEvents(report, "System", "Provider[@Name='Service Control Manager'] and " +
			"(EventID=7000 or EventID=7009 or EventID=7011 or EventID=7023 or EventID=7024 " +
			"or EventID=7031 or EventID=7034 or EventID=7035 or EventID=7036 or EventID=7040)]] " +
			"and *[EventData[Data='notVPN']]");
		AppendWindowsEvents(report, "Application",
			"Provider[@Name='Application Error'] and EventID=1000]] and " +
			"*[EventData[Data='notvpn-service.exe' or Data='notvpn-engine.exe' or Data='notVPN.exe']]");
		report.AppendLine("[service]"); AppendRecent(report, ServicePath);
		report.AppendLine("[desktop]"); AppendRecent(report, UiPath);
		return report.ToString();
	}
}
