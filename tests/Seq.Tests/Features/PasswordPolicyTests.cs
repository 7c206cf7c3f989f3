/*
 * Checks that the password policy reports every failed rule in a single message, in the order
 * length, uppercase, digit, symbol, and gives a null error for a valid password.
 */
using Seq.Features.Users.Local.Passwords;

namespace Seq.Tests.Features;

public class PasswordPolicyTests
{
    [Fact]
    public void APasswordMustMeetTheLengthAndEveryRequiredCharacterClass()
    {
        // "password" has 8 characters, fewer than 10, and contains only lowercase letters, so the
        // length rule and each of the three classes required by "A0!" fail.
        Assert.False(PasswordPolicy.IsValid("password", 10, "A0!", out var error));
        Assert.Equal(
            "The password must be at least 10 characters long. The password must contain at least one uppercase letter. " +
            "The password must contain at least one digit. The password must contain at least one symbol or punctuation character.",
            error);

        Assert.True(PasswordPolicy.IsValid("Correct-Horse-7", 10, "Aa0!", out error));
        Assert.Null(error);
    }
}
