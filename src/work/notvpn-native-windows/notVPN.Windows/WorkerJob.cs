/*
 * Wraps an unnamed Windows job object in a SafeHandle, applies extended limit information with one
 * flag set at construction, and adds processes to it through Assign; ReleaseHandle closes the
 * handle when the object is disposed or finalized.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
internal sealed class WorkerJob : SafeHandleZeroOrMinusOneIsInvalid {
	/// <summary>
	/// Both structs are laid out sequentially with UIntPtr fields, so their size follows the
	/// process pointer width; Marshal.SizeOf of Extended is passed as the buffer size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct Limits {
		internal long processUser, jobUser;
		internal uint flags;
		internal UIntPtr minimumSet, maximumSet;
		internal uint processLimit;
		internal UIntPtr affinity;
		internal uint priority, scheduling;
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct Extended {
		internal Limits limits;
		internal ulong reads, writes, other, readBytes, writeBytes, otherBytes;
		internal UIntPtr processMemory, jobMemory, peakProcess, peakJob;
	}
	[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
	private static extern IntPtr CreateJobObject(IntPtr security, string name);
	[DllImport("kernel32.dll", SetLastError=true)]
	private static extern bool SetInformationJobObject(WorkerJob job, int kind,
		ref Extended info, int size);
	[DllImport("kernel32.dll", SetLastError=true)]
	private static extern bool AssignProcessToJobObject(WorkerJob job, IntPtr process);
	[DllImport("kernel32.dll")]
	private static extern bool CloseHandle(IntPtr handle);
	internal WorkerJob() : base(true) {
		SetHandle(CreateJobObject(IntPtr.Zero, null));
		// CreateJobObject returns zero on failure, which IsInvalid catches; Win32Exception then
		// reads the last error.
		if (IsInvalid) throw new Win32Exception();
		var info = new Extended();
		info.limits.flags = 0x2000;
		if (!SetInformationJobObject(this, 9, ref info, Marshal.SizeOf(typeof(Extended))))
			throw new Win32Exception();
	}
	internal void Assign(Process process) {
		if (!AssignProcessToJobObject(this, process.Handle)) throw new Win32Exception();
	}
	protected override bool ReleaseHandle() { return CloseHandle(handle); }
}
