/*
 * Binds kernel32 LocalFree and CloseHandle; CloseHandle sets the last error, which
 * Marshal.GetLastWin32Error can read.
 */
using System;
using System.Runtime.InteropServices;

namespace Seq.Util.PInvoke;

static class Kernel32
{
    [DllImport("kernel32.dll")]
    public static extern IntPtr LocalFree(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool CloseHandle(IntPtr hObject);
}
