/*
 * Holds first-run administrator and authentication settings as plain properties, with no
 * validation in this class; per their descriptions, they matter only when a new instance is first
 * started.
 */
using System.ComponentModel;

namespace Seq.Config;

class SeqFirstRunConfig
{
    [Description("A salted, cryptographically-hashed, Base64-encoded default password for the administrator account, ignored after the first time Seq is run. Use `seq config hash` to compute a value that can be stored in this setting. Alternatively, consider using the `--default-admin-password-stdin` argument to the `seq run` command. The default when no password is supplied is to not enable authentication.")]
    public object? AdminPasswordHash { get; set; }

    [Description("A less-secure, convenience alternative to the `firstRun.adminPasswordHash` setting, which overrides this setting when present. A plain text password for the administrator account, ignored after the first time Seq is run. Leading and trailing whitespace in the value will be trimmed.")]
    public string? AdminPassword { get; set; }

    [Description("A default username for the administrator account, ignored after the first time Seq is run. The default is `admin`.")]
    public string? AdminUsername { get; set; }

    /// <summary>
    /// As a bool this defaults to false, so HTTP/S ingestion stays open unless it is set
    /// explicitly.
    /// </summary>
    [Description("If `true`, API keys or user authentication will be required for HTTP/S ingestion; ignored after thefirst time Seq is run.")]
    public bool RequireAuthenticationForHttpIngestion { get; set; }

    /// <summary>
    /// This is also false by default, so a first start with no admin credentials and no existing
    /// data store fails unless it is set.
    /// </summary>
    [Description("If `true`, and no admin username or password is supplied, the new Seq instance is allowed to start without authentication enabled. The default is `false`, and Seq will fail to start unless an initialized data store is already present. For security reasons, prefer setting `firstRun.adminPassword` or an equivalent instead.")]
    public bool NoAuthentication { get; set; }
}
