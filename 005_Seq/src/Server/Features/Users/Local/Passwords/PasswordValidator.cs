/*
 * Ties PasswordPolicy to the current system settings, reading the minimum length and required
 * classes on each call so changed settings apply to the next validation.
 */
using System;
using Seq.Server.Features.Settings;

namespace Seq.Server.Features.Users.Local.Passwords;

class PasswordValidator
{
    readonly SystemSettings _settings;

    public PasswordValidator(SystemSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public bool IsValid(string candidate, out string? error)
    {
        return PasswordPolicy.IsValid(candidate, _settings.Current.MinimumPasswordLength, _settings.Current.PasswordRequiredCharacterClasses, out error);
    }
}
