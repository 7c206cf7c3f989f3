/*
 * Names password character classes, each valued by a representative character such as 'A' or '0',
 * with None as zero.
 */
namespace Seq.Features.Users.Local.Passwords;

enum CharacterClass: short
{
    None = 0,
    UppercaseLetter = (short)'A',
    LowercaseLetter = (short)'a',
    Digit = (short)'0',
    Punctuation = (short)'!'
}
