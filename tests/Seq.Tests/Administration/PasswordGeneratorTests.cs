/*
 * Checks that a generated service-account password is not flagged as possibly very weak by the
 * strength check, while a common word ending in one digit is flagged.
 */
using Seq.Administration.Util;
using Xunit;

namespace Seq.Tests.Administration;

public class PasswordGeneratorTests
{
    [Fact]
    public void GeneratedServiceAccountPasswordPassesTheStrengthCheck()
    {
        var password = PasswordGenerator.GenerateServiceAccountPassword();

        Assert.False(PasswordStrength.MayBeVeryWeak(password));
    }

    [Fact]
    public void AWeakPasswordFailsTheStrengthCheck()
    {
        Assert.True(PasswordStrength.MayBeVeryWeak("password1"));
    }
}
