/*
 * Applies PasswordPolicy using the minimum length and required character classes read from the
 * system settings' Current value each time IsValid is called, passing the policy's result and
 * error message straight back.
 */
using System;
using Seq.Features.Settings;

namespace Seq.Features.Users.Local.Passwords;

class PasswordValidator
{
    readonly SystemSettings _settings;

    public PasswordValidator(SystemSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }
    
    public bool IsValid(string candidate, out string? error)
    {
        var current = _settings.Current;
        return PasswordPolicy.IsValid(candidate, current.MinimumPasswordLength, current.PasswordRequiredCharacterClasses, out error);
    }
}
