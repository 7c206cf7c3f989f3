/*
 * Overlays settings proposed in a request on the server's current configuration, so a tester can
 * read effective values before anything is saved. The constructor rejects names that are not
 * configuration properties and names the server marks read-only. Reads prefer a proposed value and
 * otherwise fall back to the current configuration property, found by reflection and decrypted
 * when stored as ciphertext. The result is converted to an invariant-culture string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using Seq.Data.Settings;
using Seq.Data.Shared;
using Seq.Features.Encryption;
using Seq.Features.Settings;
using Seq.Web;

namespace Seq.Features.Users;

sealed class ProposedAuthenticationSettings
{
    /// <summary>
    /// Built once from a default Configuration's names and compared ordinally, so setting names are
    /// case-sensitive.
    /// </summary>
    static readonly HashSet<string> SettingNames = new(
        new Configuration().Names,
        StringComparer.Ordinal);
    readonly IReadOnlyConfiguration _current;
    readonly IPortableEncryption _encryption;
    readonly Dictionary<string, object?> _proposed = new(StringComparer.Ordinal);

    public ProposedAuthenticationSettings(
        IEnumerable<KeyValuePair<string, object?>>? settings,
        SystemSettings systemSettings,
        IPortableEncryption encryption)
    {
        if (systemSettings == null) throw new ArgumentNullException(nameof(systemSettings));
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
        _current = systemSettings.Current;
        
        foreach (var (name, value) in settings ?? Array.Empty<KeyValuePair<string, object?>>())
        {
            if (!SettingNames.Contains(name))
                throw new BadRequestException($"The setting `{name}` is not recognized.", HttpStatusCode.BadRequest);
            if (systemSettings.IsReadOnly(name))
                throw new BadRequestException($"The setting `{name}` is overridden in the server configuration, and is read-only.", HttpStatusCode.BadRequest);
            
            // A later duplicate name overwrites the earlier value. A proposed null is also stored,
            // and on read it hides the current value instead of falling back to it.
            _proposed[name] = value;
        }
    }

    public string? GetString(string name)
    {
        var value = GetValue(name);
        // Blank or whitespace-only values read as null, and other values are trimmed, so " example
        // " becomes "example".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public string? GetSecret(string name)
    {
        var value = GetValue(name);
        // Unlike GetString, a secret is returned untrimmed, so any surrounding spaces stay part of
        // it.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    string? GetValue(string name)
    {
        var value = _proposed.TryGetValue(name, out var proposedValue) ? proposedValue : GetCurrentValue(name);
        return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    object? GetCurrentValue(string name)
    {
        // A name with no public instance property on IReadOnlyConfiguration yields null rather
        // than throwing.
        var setting = typeof(IReadOnlyConfiguration).GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        var value = setting?.GetValue(_current);
        return value is SaltedCiphertext ciphertext ? _encryption.Decrypt(ciphertext) : value;
    }
}
