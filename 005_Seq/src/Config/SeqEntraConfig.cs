/*
 * Lists extra hosts trusted as Entra ID login authorities and validates each one as a bare DNS
 * host name.
 */
using System;
using System.ComponentModel;

namespace Seq.Config;

class SeqEntraConfig: IValidateConfig
{
    [Description("Credentials will be allowed to be sent to these hosts, when configured as an Entra ID login authority. This extends the default list of known Microsoft cloud hosts.")]
    public string[] AdditionalTrustedAuthorities { get; set; } = Array.Empty<string>();

    public void Validate()
    {
        foreach (var authority in AdditionalTrustedAuthorities)
        {
            // Blank entries are skipped and the others are trimmed first; an IP address, or a
            // value like `login.example.com:443`, is not classed as Dns and so is rejected.
            if (!string.IsNullOrWhiteSpace(authority) &&
                Uri.CheckHostName(authority.Trim()) != UriHostNameType.Dns)
            {
                throw new Exception($"Each entry in `entra.additionalTrustedAuthorities` must be a host name, without a scheme, port, or path; `{authority}` is not.");
            }
        }
    }
}
