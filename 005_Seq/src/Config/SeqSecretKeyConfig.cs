/*
 * Names an optional external executable that supplies the secret key, plus its arguments; both are
 * plain strings and are not validated here.
 */
using System.ComponentModel;

#nullable enable

namespace Seq.Config;

public class SeqSecretKeyConfig
{
    [Description("An executable that will write the Base64-encoded secret key to `STDOUT` when invoked. If specified, this will override the secret key found in `Seq.json` or any environment variables.")]
    public string? Provider { get; set; }

    [Description("Command-line arguments to pass to the secret key provider executable, if configured.")]
    public string? ProviderArgs { get; set; }
}
