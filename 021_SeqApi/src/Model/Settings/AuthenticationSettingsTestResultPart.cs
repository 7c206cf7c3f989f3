/*
 * Holds a passed flag and an error string from a settings test.
 */
namespace Seq.Api.Model.Settings {
    public class AuthenticationSettingsTestResultPart {
        public bool Passed { get; set; }

        public string Error { get; set; }
    }
}
