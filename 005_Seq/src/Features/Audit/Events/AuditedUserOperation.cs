/*
 * Catalogs the User audit category: the account lifecycle (create, update, remove, deactivate,
 * reactivate), local login, logout and password changes, remote-provider sign-in steps, and
 * automatic linking or updating of local users from remote identity data. The four events that
 * only report remote-provider activity (token validation, user information receipt, sign-in and
 * sign-out) are tagged Advise. Every other operation here is tagged Begin.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("User")]
static class AuditedUserOperation
{
    [Description("Events relating to Seq users.")]
    public const string Category = "User";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A user is created.")]
    public const string Create = "Create";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A user is updated.")]
    public const string Update = "Update";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A user is removed.")]
    public const string Remove = "Remove";

    /// <summary>
    /// This covers both username/password and Active Directory logins; identities from a remote
    /// provider are recorded under RemoteSignIn instead.
    /// </summary>
    [AuditSequence(AuditEventSequence.Begin)]
    [Description("Establishment of a local Seq user session (either username/password or Active Directory " +
                 "authentication).")]
    public const string LocalLogin = "LocalLogin";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("Local user session logged out.")]
    public const string LocalLogout = "LocalLogout";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("A login token from a remote authentication provider was successfully validated.")]
    public const string OidcTokenValidated = "OidcTokenValidated";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("User information was received from the remote authentication provider.")]
    public const string OidcUserInformationReceived = "OidcUserInformationReceived";

    /// <summary>
    /// Its description says a remote sign-in may have no matching Seq account, so this entry on its
    /// own does not identify a local user.
    /// </summary>
    [AuditSequence(AuditEventSequence.Advise)]
    [Description("An identity from a remote authentication provider is signed in. This does not always " +
                 "indicate that an existing Seq user account matches the identity.")]
    public const string RemoteSignIn = "RemoteSignIn";

    /// <summary>
    /// Automatic linking and updating are tagged Begin, like manual user edits, unlike the
    /// Advise-kind remote events around them.
    /// </summary>
    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A local user is linked to an identity from a remote provider by matching identity " +
                 "information.")]
    public const string AutomaticLinkUser = "AutomaticLinkUser";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A local user is updated based on new information from a remote provider.")]
    public const string AutomaticUpdateUser = "AutomaticUpdateUser";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("Requests to sign out from a remote authentication provider. This does not conclusively " +
                 "imply that a remote session is authenticated.")]
    public const string RemoteSignOut = "RemoteSignOut";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("Local user password change attempts.")]
    public const string PasswordChange = "PasswordChange";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("Disassociation of a user account from an identity managed by a remote provider.")]
    public const string UnlinkAuthenticationProvider = "UnlinkAuthenticationProvider";

    /// <summary>
    /// Its description says deactivation revokes the user's sessions and stops their API keys;
    /// Reactivate below undoes the deactivated state.
    /// </summary>
    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A user account is deactivated; the user's sessions are revoked and API keys owned by " +
                 "the user stop working.")]
    public const string Deactivate = "Deactivate";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A deactivated user account is reactivated.")]
    public const string Reactivate = "Reactivate";
}
