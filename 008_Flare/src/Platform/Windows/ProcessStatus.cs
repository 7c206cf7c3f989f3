/*
 * Reads system-wide performance figures through the psapi GetPerformanceInfo call. On other
 * operating systems it returns false with a default struct and never calls into the library.
 */
using System;
using System.Runtime.InteropServices;

namespace Flare.Platform.Windows
{
    /// <summary>
    /// The system's memory figures from the Windows process status API. Elsewhere no figures are
    /// available.
    /// </summary>
    public static class ProcessStatus
    {
        /// <summary>
        /// Sequential layout makes the fields follow the native structure in order, so their order
        /// and types must not change. The IntPtr fields are pointer-sized, so their width follows
        /// the process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PerformanceInformation
        {
            public int Size;
            public IntPtr CommitTotal;
            public IntPtr CommitLimit;
            public IntPtr CommitPeak;
            /// <summary>
            /// Per the Windows API, the commit and physical figures count pages of PageSize bytes,
            /// not bytes.
            /// </summary>
            public IntPtr PhysicalTotal;
            public IntPtr PhysicalAvailable;
            public IntPtr SystemCache;
            public IntPtr KernelTotal;
            public IntPtr KernelPaged;
            public IntPtr KernelNonPaged;
            public IntPtr PageSize;
            public int HandlesCount;
            public int ProcessCount;
            public int ThreadCount;
        }

        [DllImport("psapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetPerformanceInfo(out PerformanceInformation performanceInformation, int size);

        /// <summary>
        /// Returns false on non-Windows systems and otherwise the native result. Because
        /// SetLastError is set, a false from the native call leaves its error code for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        public static bool TryGetPerformanceInfo(out PerformanceInformation performanceInformation)
        {
            if (!OperatingSystem.IsWindows())
            {
                performanceInformation = default;
                return false;
            }

            // The marshalled struct size is passed as the size argument.
            return GetPerformanceInfo(out performanceInformation, Marshal.SizeOf<PerformanceInformation>());
        }
    }
}
