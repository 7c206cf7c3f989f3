/*
 * Declares NtQueryInformationProcess from ntdll.dll, together with a sequential struct matching
 * the basic process information it fills. The struct is passed by ref with its size as the length
 * argument. The int result is an NTSTATUS code, and zero means success.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Seq.Server.Util.PInvoke
{
    [SuppressMessage("Interoperability", "CA1401:P/Invokes should not be visible", Justification = "Wrapped in a helper class")]
    static class NtDll
    {
        // https://msdn.microsoft.com/en-gb/library/ms684280(v=vs.85).aspx
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_BASIC_INFORMATION
        {
            /// <summary>
            /// Field order and pointer-sized fields must match the native layout, so the reserved
            /// fields cannot be removed or reordered.
            /// </summary>
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(
            IntPtr processHandle,
            int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation,
            int processInformationLength,
            out int returnLength);
    }
}
