/*
 * Binds the kernel32 call that reports a named-pipe client's process ID.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

static class Native
{
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle handle, out uint pid);
}
