/*
 * Binds ntdll's NtQueryInformationProcess together with the PROCESS_BASIC_INFORMATION layout it
 * fills, whose InheritedFromUniqueProcessId field holds the parent process id.
 */
using System;
using System.Runtime.InteropServices;

namespace Seq.Util.PInvoke;

static class NtDll
{
    /// <summary>
    /// The field order and pointer-sized fields must match the native struct exactly, or the
    /// marshaller fills the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_BASIC_INFORMATION
    {
        public IntPtr Reserved1;
        public IntPtr PebBaseAddress;
        public IntPtr Reserved2_0;
        public IntPtr Reserved2_1;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }
    
    /// <summary>
    /// Returns an NTSTATUS, where zero means success.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQueryInformationProcess(
        IntPtr processHandle,
        int processInformationClass,
        ref PROCESS_BASIC_INFORMATION processInformation,
        int processInformationLength,
        out int returnLength);
}
