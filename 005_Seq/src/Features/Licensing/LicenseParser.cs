using System;
using Seq.Web;

namespace Seq.Features.Licensing;

/// <summary>
/// Reads and verifies license text. This build holds no key to verify a license signature with, so
/// no license can be verified and every one is refused; without an applied license the server runs
/// under the free Individual license.
/// </summary>
static class LicenseParser
{
    public static SeqLicense ParseAndValidate(string licenseText)
    {
        if (licenseText == null) throw new ArgumentNullException(nameof(licenseText));
        throw new BadRequestException("The license signature could not be verified.");
    }
}
