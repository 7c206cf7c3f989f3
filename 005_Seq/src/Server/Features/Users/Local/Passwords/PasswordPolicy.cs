/*
 * Checks a candidate password against a minimum length and a list of required character classes.
 * Every failing rule is collected into one space-separated error rather than stopping at the
 * first, so "abc" with a minimum of 8 and a required digit yields two sentences.
 */
using System;
using System.Collections.Generic;
using System.Linq; 

namespace Seq.Server.Features.Users.Local.Passwords;

static class PasswordPolicy
{
    public static bool IsValid(string candidate, uint minimumLength, string? requiredCharacterClasses, out string? error)
    {
        // An empty password throws rather than producing a length error.
        if (string.IsNullOrEmpty(candidate)) throw new ArgumentNullException(nameof(candidate));

        var errors = new List<string>();
            
        if (candidate.Length < minimumLength)
        {
            // Yields "1 character" but "8 characters".
            var plural = minimumLength == 1 ? "" : "s";
            errors.Add($"The password must be at least {minimumLength} character{plural} long.");
        }

        // Each character of the setting is cast to CharacterClass, so the enum's values must equal
        // those character codes. A null setting requires no class, and a character matching none
        // of the four checks below has no effect.
        var required = (requiredCharacterClasses ?? "").Select(ch => (CharacterClass)ch).ToArray();

        CheckRequiredClass(candidate, required, CharacterClass.UppercaseLetter, "uppercase letter", char.IsUpper, errors);
        CheckRequiredClass(candidate, required, CharacterClass.LowercaseLetter, "lowercase letter", char.IsLower, errors);
        CheckRequiredClass(candidate, required, CharacterClass.Digit, "digit", char.IsDigit, errors);
        CheckRequiredClass(candidate, required, CharacterClass.Punctuation, "symbol or punctuation character", c => char.IsPunctuation(c) || char.IsSymbol(c), errors);
            
        if (errors.Any())
        {
            error = string.Join(" ", errors);
            return false;
        }

        error = null;
        return true;
    }

    static void CheckRequiredClass(string candidate, IEnumerable<CharacterClass> required, CharacterClass characterClass, string description, Func<char, bool> predicate, List<string> errors)
    {
        // A class that is not listed is skipped; a listed class passes if any character satisfies
        // its predicate.
        if (!required.Contains(characterClass))
            return;

        if (candidate.Any(predicate))
            return;

        errors.Add("The password must contain at least one " + description + ".");
    }
}
