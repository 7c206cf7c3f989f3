/*
 * One authentication provider: its name, a URL, a challenge link and whether it is an alternative.
 */
namespace Seq.Api.Model.Users {
    public class AuthProviderInfoPart {
        public string Name { get; set; }

        public string Url { get; set; }

        public Link Challenge { get; set; }

        public bool IsAlternative { get; set; }
    }
}
