using Newtonsoft.Json;
using Seq.Api.Model.License;
using Seq.Metastore.Documents;

namespace Seq.Data.License;

/// <summary>
/// The single server licence document, stored under a fixed id.
/// </summary>
public class License : Document
{
    
    // The license id must be stable for programmatic application of new licenses
    public static string ServerLicenseId = "license-server"; 
    
    // The mask is stable so the desired license can be compared to one containing a signature
    public static string MaskedSignature = "Signature: ..........";

    public string? LicenseText { get; set; }

    /// <summary>
    /// Replaces everything from the last "Signature" onward with the fixed mask. For example,
    /// "Name: X Signature: abc" becomes "Name: X Signature: ..........". Text with no signature, or
    /// null text, is returned unchanged.
    /// </summary>
    public string? LicenseSignatureMasked()
    {
        var signatureStart = LicenseText?.LastIndexOf("Signature", StringComparison.InvariantCultureIgnoreCase);
        return signatureStart is null or -1 ? LicenseText : LicenseText!.Substring(0, signatureStart.Value) + MaskedSignature;
    }

    public bool AutomaticallyRefresh { get; set; } = true;

}
