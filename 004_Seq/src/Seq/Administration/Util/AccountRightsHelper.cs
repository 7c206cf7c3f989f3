/*
 * Grants named user rights to one local account through the Windows LSA API. It resolves the
 * account name to a SID with a two-pass LookupAccountName call, opens the local policy, builds
 * unmanaged UTF-16 strings for the rights and adds them. Native status codes are converted to
 * Win32 error codes, with 0 meaning success, and a failure surfaces as an exception from
 * AddAccountRights.
 */
namespace Seq.Administration.Util;

using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Principal;

public class AccountRightsHelper
{
    /// <summary>
    /// Account as passed by the caller, e.g. a machine-qualified name such as
    /// MACHINE\SeqDefaultInstance.
    /// </summary>
    readonly string _accountName;

    [DllImport("advapi32.dll", PreserveSig = true)]
    static extern uint LsaOpenPolicy(
        ref LSA_UNICODE_STRING systemName,
        ref LSA_OBJECT_ATTRIBUTES objectAttributes,
        int desiredAccess,
        out nint policyHandle);

    [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
    static extern long LsaAddAccountRights(
        nint policyHandle,
        nint accountSid,
        LSA_UNICODE_STRING[] userRights,
        long countOfRights);

    /// <summary>
    /// Access rights combined into a single mask when the policy is opened.
    /// </summary>
    [Flags]
    enum LSA_AccessPolicy : long
    {
        POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
        POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
        POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
        POLICY_TRUST_ADMIN = 0x00000008L,
        POLICY_CREATE_ACCOUNT = 0x00000010L,
        POLICY_CREATE_SECRET = 0x00000020L,
        POLICY_CREATE_PRIVILEGE = 0x00000040L,
        POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
        POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
        POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
        POLICY_SERVER_ADMIN = 0x00000400L,
        POLICY_LOOKUP_NAMES = 0x00000800L,
        POLICY_NOTIFICATION = 0x00001000L
    }

    [DllImport("advapi32")]
    static extern void FreeSid(nint pSid);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LookupAccountName(
        string? lpSystemName,
        string lpAccountName,
        nint psid,
        ref int cbsid,
        StringBuilder? domainName,
        ref int cbdomainLength,
        ref int use);

    [DllImport("advapi32.dll")]
    static extern long LsaClose(nint objectHandle);

    [DllImport("kernel32.dll")]
    private static extern int GetLastError();

    [DllImport("advapi32.dll")]
    static extern long LsaNtStatusToWinError(long status);


    public AccountRightsHelper(string accountName)
    {
        _accountName = accountName;
    }

    /// <summary>
    /// On a nonzero result, the exception is built from the last Win32 error recorded by the
    /// marshaller rather than from the returned code.
    /// </summary>
    public void AddAccountRights(params string[] privilegeNames)
    {
        if (DoAddAccountRights(_accountName, privilegeNames) != 0)
        {
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
    }

    static long DoAddAccountRights(string accountName, string[] privilegeNames)
    {
        var localsid = IntPtr.Zero;
        var cbsid = 0;
        var domainName = new StringBuilder();
        var cbdomainLength = 0;
        var use = 0;

        // The first call passes zero sizes and a null SID, and serves only to report the needed
        // SID and domain buffer sizes through cbsid and cbdomainLength.
        LookupAccountName(string.Empty, accountName, localsid, ref cbsid, domainName, ref cbdomainLength, ref use);
        domainName = new StringBuilder(cbdomainLength);
        localsid = Marshal.AllocHGlobal(cbsid);

        // The second call fills the sized buffers; on failure the Win32 error code becomes the
        // result.
        if (!LookupAccountName(string.Empty, accountName, localsid, ref cbsid, domainName, ref cbdomainLength, ref use))
        {
            return GetLastError();
        }

        var realSystem = new LSA_UNICODE_STRING {
            // write zero-ed
        };

        // LsaOpenPolicy requires these attributes zero-initialized and does not use them.
        var objectAttributes = new LSA_OBJECT_ATTRIBUTES {
            Length = 0,
            RootDirectory = IntPtr.Zero,
            Attributes = 0,
            SecurityDescriptor = IntPtr.Zero,
            SecurityQualityOfService = IntPtr.Zero
        };

        // The NTSTATUS result is converted to a Win32 error, so 0 means the policy opened; all
        // thirteen access flags are requested together.
        var ret = LsaNtStatusToWinError(LsaOpenPolicy(ref realSystem, ref objectAttributes, (int)(
            LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION |
            LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
            LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
            LSA_AccessPolicy.POLICY_TRUST_ADMIN |
            LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
            LSA_AccessPolicy.POLICY_CREATE_SECRET |
            LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
            LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
            LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
            LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
            LSA_AccessPolicy.POLICY_SERVER_ADMIN |
            LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
            LSA_AccessPolicy.POLICY_NOTIFICATION), out var policyHandle));

        if (ret == 0)
        {
            // Each name is copied to unmanaged UTF-16 memory; Length counts bytes without a
            // terminator and MaximumLength includes it, e.g. "SeDenyBatchLogonRight" (21 chars)
            // gives 42 and 44.
            var privileges = new LSA_UNICODE_STRING[privilegeNames.Length];
            for (var i = 0; i < privilegeNames.Length; i++)
            {
                var p = privilegeNames[i];
                privileges[i] = new LSA_UNICODE_STRING {
                                                           Buffer = Marshal.StringToHGlobalUni(p),
                                                           Length = (ushort)(p.Length * 2),
                                                           MaximumLength = (ushort)((p.Length + 1) * 2)
                                                       };
            }

            // The status is converted the same way and becomes the method's result.
            ret = LsaNtStatusToWinError(LsaAddAccountRights(policyHandle, localsid, privileges, privilegeNames.Length));

            // The handle is closed only on the branch where the policy opened.
            LsaClose(policyHandle);
        }

        // The SID buffer is released whether or not the policy opened.
        FreeSid(localsid);

        return ret;
    }

    /// <summary>
    /// Field order mirrors the native structure, since it is passed by reference to LsaOpenPolicy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public nint RootDirectory;
        public LSA_UNICODE_STRING ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    /// <summary>
    /// Native counted string: lengths are in bytes and Buffer points to unmanaged UTF-16 text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }
}
