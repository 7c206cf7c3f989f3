/*
 * Generates a random password using ASP.NET Membership's password generator.
 */
using System.Web.Security;

namespace Seq.Administration.Util
{
    internal static class PasswordGenerator
    {
        public static string GenerateServiceAccountPassword()
        {
            // Yields 36 characters, at least 11 of them non-alphanumeric.
            return Membership.GeneratePassword(36, 11);
        }
    }
}
