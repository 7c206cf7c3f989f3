/*
 * Wraps the provider list, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Users {
    public class AuthProvidersPart {
        public List<AuthProviderInfoPart> Providers { get; set; } = new List<AuthProviderInfoPart>();
    }
}
