/*
 * Installs a native guard policy through nvt_windows_tun.dll and swaps it for a new one on each
 * Replace, alternating between two slots. The new guard is installed before the old handle is
 * closed, so a failed install throws PolicyFailure and leaves the previous guard and slot
 * unchanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
internal sealed class ConnectionGuard : IDisposable {
	/// <summary>
	/// Indexed by the stage number that the native call reports; PolicyFailure maps any number past
	/// the end to "unknown".
	/// </summary>
	private static readonly string[] stages = { "input", "engineOpen", "descriptor",
		"transactionBegin", "sublayer", "engineAppId", "routerAppId", "excludedAppId",
		"filtersV4", "filtersV6", "commit" };
	internal sealed class PolicyFailure : Win32Exception {
		internal readonly string Stage;
		internal readonly uint ExcludedIndex;
		internal PolicyFailure(uint error, uint stage, uint index)
			: base((int)error) {
			ExcludedIndex = index;
			Stage = stage < stages.Length ? stages[stage] : "unknown";
		}
	}
	private IntPtr handle;
	private uint slot;
	[DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32),
	 DllImport("nvt_windows_tun.dll", EntryPoint="nvt_guard_install_v3",
		CharSet=CharSet.Unicode, ExactSpelling=true)]
	private static extern uint nvt_guard_install_v3(uint slot, ulong tun, ulong split,
		string paths, uint length, out IntPtr next, out uint failedStage, out uint excludedIndex);
	[DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32),
	 DllImport("nvt_windows_tun.dll", EntryPoint="nvt_guard_close", ExactSpelling=true)]
	private static extern void nvt_guard_close(IntPtr handle);

	public void Replace(ulong tun, ulong split, string[] excluded) {
		var combined = string.Join("\n", excluded);
		IntPtr next;
		uint stage, excludedIndex;
		var error = nvt_guard_install_v3(slot, tun, split, combined, (uint)combined.Length,
			out next, out stage, out excludedIndex);
		if (error != 0) throw new PolicyFailure(error, stage, excludedIndex);
		Dispose();
		handle = next;
		// Flips slot between 0 and 1, so the next install targets the slot that the now-current
		// guard does not use.
		slot ^= 1;
	}
	public void Dispose() {
		if (handle == IntPtr.Zero) return;
		nvt_guard_close(handle);
		handle = IntPtr.Zero;
	}
}
