/*
 * Imports LocalFree from kernel32.dll, which releases a local memory handle. SetLastError is off,
 * so Marshal.GetLastWin32Error does not reflect this call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Seq.Server.Util.PInvoke
{
    [SuppressMessage("Interoperability", "CA1401:P/Invokes should not be visible", Justification = "Wrapped in a helper class")]
    static class Kernel32
    {
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern IntPtr LocalFree(IntPtr hMem);
    }
}
