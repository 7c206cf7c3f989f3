/*
 * Validates a candidate password against a minimum length and a set of required character classes.
 * It gathers every unmet rule into one space-separated message rather than stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seq.Features.Users.Local.Passwords;

static class PasswordPolicy
{
    public static bool IsValid(string candidate, uint minimumLength, string requiredCharacterClasses, out string error)
    {
        // A null or empty candidate throws ArgumentNullException instead of failing validation, so
        // callers must reject empty input first.
        if (string.IsNullOrEmpty(candidate)) throw new ArgumentNullException(nameof(candidate));
        
        var errors = new List<string>();
        
        if (candidate.Length < minimumLength)
        {
            // For a minimum of 1 this gives "1 character"; for 8 it gives "8 characters".
            var pluralization = minimumLength == 1 ? "" : "s";
            errors.Add($"The password must be at least {minimumLength} character{pluralization} long.");
        }

        // Each character of the string is cast to a CharacterClass value, and a null string means
        // no class is required. Characters that match none of the four checked classes have no
        // effect.
        var required = (requiredCharacterClasses ?? "").Select(ch => (CharacterClass) ch).ToArray();

        CheckRequiredClass(candidate, required, CharacterClass.UppercaseLetter, "uppercase letter", char.IsUpper, errors);
        CheckRequiredClass(candidate, required, CharacterClass.LowercaseLetter, "lowercase letter", char.IsLower, errors);
        CheckRequiredClass(candidate, required, CharacterClass.Digit, "digit", char.IsDigit, errors);
        // This class is satisfied by either punctuation or a symbol, so "+" counts just as "!"
        // does.
        CheckRequiredClass(candidate, required, CharacterClass.Punctuation, "symbol or punctuation character", c => char.IsPunctuation(c) || char.IsSymbol(c), errors);

        if (errors.Any())
        {
            // For example, "abc" checked against a minimum of 8 with digits required fails both
            // rules, and both sentences are joined into one message.
            error = string.Join(" ", errors);
            return false;
        }

        error = null;
        return true;
    }

    static void CheckRequiredClass(string candidate, IEnumerable<CharacterClass> required, CharacterClass characterClass, string description, Func<char, bool> predicate, List<string> errors)
    {
        if (!required.Contains(characterClass)) return;
        // A class is reported only when it is required and no character of the candidate satisfies
        // the predicate.
        if (candidate.Any(predicate)) return;
        errors.Add("The password must contain at least one " + description + ".");
    }
}
