/*
 * Sends requests from this process to the notVPN Windows service over a named pipe, and turns
 * native and key bytes into lowercase hex identifiers. Call connects and asks the service control
 * manager for the running service's process id. Only a pipe served by that process gets the
 * request. Call then sends one encoded request, reads one reply and answers it with an empty
 * object. Static fields shared across calls record the last operation whose reply or
 * acknowledgement failed, and whether the last decoded reply reported a disconnected phase;
 * WasUnanswered reads both back. Trace writes IPC outcomes to the optional Journal.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
internal static class Broker {
	/// <summary>
	/// While this is null, Trace records nothing.
	/// </summary>
	internal static DiagnosticJournal Journal;
	private static readonly object traceGate = new object();
	/// <summary>
	/// Last outcome written, used to drop consecutive duplicates.
	/// </summary>
	private static string lastIpc;
	/// <summary>
	/// Holds the op whose failure came after its request was written.
	/// </summary>
	private static string unansweredOp;
	private static bool lastDisconnected;
	[DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32),
	 DllImport("nvt_windows_tun.dll", EntryPoint="nvt_split_profile", ExactSpelling=true)]
	[return: MarshalAs(UnmanagedType.I1)]
	private static extern bool nvt_split_profile([Out] byte[] network);
	[DllImport("kernel32.dll", SetLastError=true)]
	private static extern bool GetNamedPipeServerProcessId(SafePipeHandle handle, out uint pid);
	[DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
	private static extern IntPtr OpenSCManager(string machine, string database, uint access);
	[DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
	private static extern IntPtr OpenService(IntPtr scm, string service, uint access);
	[StructLayout(LayoutKind.Sequential)]
	private struct ServiceStatus {
		public uint type, state, controls, exit, serviceExit, checkpoint, wait, pid, flags;
	}
	[DllImport("advapi32.dll", SetLastError=true)]
	private static extern bool QueryServiceStatusEx(IntPtr service,
		int level, out ServiceStatus status, int size, out int bytes);
	[DllImport("advapi32.dll")]
	private static extern bool CloseServiceHandle(IntPtr handle);

	/// <summary>
	/// The native call fills 16 bytes; on success they become 32 lowercase hex characters (bytes 0A
	/// FF start "0aff"), otherwise null.
	/// </summary>
	internal static string SplitProfile() {
		var value = new byte[16];
		return nvt_split_profile(value)
			? BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant()
			: null;
	}
	/// <summary>
	/// Opens the manager with connect access and the service with query-status access, then reads
	/// the extended status (level 0).
	/// </summary>
	private static uint ServicePid() {
		var manager = OpenSCManager(null, null, 0x0001);
		var service = IntPtr.Zero;
		try {
			if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
			service = OpenService(manager, "notVPN", 0x0004);
			if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
			ServiceStatus status; int required;
			if (!QueryServiceStatusEx(service, 0,
				out status, Marshal.SizeOf(typeof(ServiceStatus)), out required))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			// State 4 is running; any other state throws, so a stopped service also fails the
			// identity check in Call.
			if (status.state != 4) throw new IOException("notVPN service is unavailable");
			return status.pid;
		} finally {
			if (service != IntPtr.Zero) CloseServiceHandle(service);
			if (manager != IntPtr.Zero) CloseServiceHandle(manager);
		}
	}
	internal static object Call(
		string op, string digest = null, object excluded = null,
		bool desktopOwner = false, object excludedIps = null) {
		var phase = "pipe.connect";
		try {
			using (var pipe = new NamedPipeClientStream(
				".", Wire.Pipe, PipeAccessRights.ReadWrite, PipeOptions.Asynchronous,
				TokenImpersonationLevel.Identification, HandleInheritability.None)) {
				// Waits at most 3000 ms for a server.
				pipe.Connect(3000);
				phase = "pipe.identity";
				uint serverProcess;
				// Rejects a pipe served by any process other than the running service, before any
				// request data is written.
				if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverProcess) ||
					serverProcess != ServicePid()) throw new IOException("Unexpected service");
				phase = "pipe.write";
				Wire.Write(pipe, Wire.Encode(new {
					op, keyDigest = digest, excluded, excludedIps, desktopOwner }));
				phase = "pipe.reply";
				var reply = Wire.Decode(Wire.Read(pipe));
				object replyPhase;
				// Cleared only once a reply decodes, so a failure at the ack step still marks op
				// as unanswered.
				unansweredOp = null;
				lastDisconnected = reply != null && reply.TryGetValue("phase", out replyPhase) &&
					replyPhase as string == "disconnected";
				phase = "pipe.ack";
				Wire.Write(pipe, "{}");
				Trace("IPC ready"); return reply;
			}
		} catch (Exception e) {
			// The request was already written at these steps, so the op is recorded as unanswered.
			if (phase == "pipe.reply" || phase == "pipe.ack") unansweredOp = op;
			Trace("IPC " + op + " failed at " + phase + " " +
				DiagnosticJournal.ErrorCode(e) +
				(phase == "pipe.connect" ? " SCM=" + DiagnosticJournal.ServiceState("notVPN") : string.Empty));
			throw;
		}
	}
	/// <summary>
	/// disconnected comes from the last decoded reply, whichever call produced it.
	/// </summary>
	internal static bool WasUnanswered(string op, out bool disconnected) {
		disconnected = lastDisconnected;
		return unansweredOp == op;
	}
	/// <summary>
	/// Any decode exception yields false.
	/// </summary>
	internal static bool SupportPayloadOnly(string body) {
		try {
			return Wire.Decode(body) != null;
		} catch (Exception) {
			return false;
		}
	}
	private static void Trace(string outcome) {
		lock (traceGate) {
			// Consecutive identical outcomes are written once, e.g. repeated "IPC ready".
			if (Journal == null || outcome == lastIpc) return;
			Journal.Add(outcome);
			lastIpc = outcome;
		}
	}
	internal static string Digest(string key) {
		// Accepts only 8 to 8192 letters, digits, underscores or hyphens; null or anything else
		// throws InvalidDataException.
		if (key == null || !Regex.IsMatch(key, "\\A[A-Za-z0-9_-]{8,8192}\\z")) throw new InvalidDataException();
		// Returns SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
		using (var sha = SHA256.Create())
			return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", string.Empty).ToLowerInvariant();
	}
}
