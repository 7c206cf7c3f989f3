/*
 * Lists password character classes, plus None with value zero.
 */
namespace Seq.Server.Features.Users.Local.Passwords;

enum CharacterClass : short
{
    None = 0,
    UppercaseLetter = 65,
    LowercaseLetter = 97,
    Digit = 48,
    Punctuation = 33
}
