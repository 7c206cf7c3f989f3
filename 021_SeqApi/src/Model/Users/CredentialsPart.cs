/*
 * A username and password, plus a new password for a password change.
 */
namespace Seq.Api.Model.Users {
    public class CredentialsPart {
        public string Username { get; set; }

        public string Password { get; set; }

        public string NewPassword { get; set; }
    }
}
