/*
 * Holds the server's license text under a single fixed document id.
 */
namespace Seq.Server.Data.Documents.License
{
    public class License : Document
    {
        public static string ServerLicenseId = "license-server";

        public string LicenseText { get; set; }
    }
}
