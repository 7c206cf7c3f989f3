using System;
using System.Runtime.InteropServices;

namespace Seq.Util.PInvoke;

static class AdvApi32
{
    public enum TokenInformationClass
    {
        TokenUser = 1
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_USER
    {
        public SID_AND_ATTRIBUTES User;
    }

    /// <summary>
    /// On failure, read the error with Marshal.GetLastWin32Error. This call is available only on
    /// Windows.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
        int dwLogonType, int dwLogonProvider, out IntPtr phToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr tokenHandle, TokenInformationClass tokenInformationClass,
        IntPtr tokenInformation, uint tokenInformationLength, out uint returnLength);

    /// <summary>
    /// The string is allocated with LocalAlloc; release it with Kernel32.LocalFree.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool ConvertSidToStringSid(IntPtr pSid, out IntPtr ptrSid);
}
