/*
 * Converts app instance settings between stored, displayed and runtime forms, with password-type
 * settings handled specially throughout. Stored passwords are encrypted: MapForPresentation hides
 * them behind a placeholder, and MapForStorage turns that placeholder back into the previously
 * stored ciphertext while encrypting any new value. GetEffectiveSettings decrypts passwords when
 * building the values an app runs with. AreValidUserProvidedOverrides checks per-invocation
 * overrides, which GetEffectiveSettings then merges. Each method except MapForPresentation walks
 * the app's AvailableSettings, so names the app does not declare are ignored or dropped;
 * MapForPresentation copies every entry it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data.Apps;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Security;
using Seq.Util.Collections;

namespace Seq.Server.Features.Apps;

static class AppSettings
{
    /// <summary>
    /// Sent to clients in place of a non-empty password; when it comes back unchanged,
    /// MapForStorage keeps the stored value instead of encrypting the placeholder text.
    /// </summary>
    const string PreservePassword = "[seq-preserve]";

    public static IReadOnlyDictionary<string, string> GetEffectiveSettings(
        HostedApp app,
        AppInstance appInstance,
        IReadOnlyDictionary<string, string> settingOverrides,
        IPortableEncryption encryption)
    {
        var values = new Dictionary<string, string>();

        foreach (var setting in app.AvailableSettings)
        {
            string? value;
            // An override wins only if the instance lists the setting as invocation-overridable
            // and the override is non-empty. An empty override falls back to the stored value,
            // then to an empty string.
            if (appInstance.InvocationOverridableSettings.Contains(setting.Name) &&
                settingOverrides.TryGetValue(setting.Name, out var overrideValue) &&
                !string.IsNullOrEmpty(overrideValue))
                value = overrideValue;
            else if (appInstance.Settings.TryGetValue(setting.Name, out var finalValue))
                value = finalValue;
            else
                value = "";

            if (setting.Type == AppSettingType.Password && !string.IsNullOrEmpty(value))
            {
                // Stored password values are ciphertext; empty values skip decryption, so an unset
                // password stays empty.
                value = encryption.Decrypt(value);
            }

            // Add throws if AvailableSettings lists the same name twice.
            values.Add(setting.Name, value);
        }

        return values;
    }

    public static Dictionary<string, string> MapForPresentation(HostedApp app, IReadOnlyDictionary<string, string> settings)
    {
        var presentation = settings.Copy();
        
        foreach (var setting in app.AvailableSettings)
        {
            if (setting.Type == AppSettingType.Password &&
                presentation.TryGetValue(setting.Name, out var existingValue))
            {
                // Example: a stored password "abc" becomes the placeholder, while an empty one
                // stays empty, so the client can tell set from unset without seeing the value.
                presentation[setting.Name] = string.IsNullOrEmpty(existingValue) ? "" : PreservePassword;
            }
        }
        
        return presentation;
    }

    public static Dictionary<string, string> MapForStorage(
        IPortableEncryption encryption,
        HostedApp app,
        IReadOnlyDictionary<string, string> updatedSettings,
        IReadOnlyDictionary<string, string>? previousSettings = null,
        bool specifiedOnly = false)
    {
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));
        if (app == null) throw new ArgumentNullException(nameof(app));
        if (updatedSettings == null) throw new ArgumentNullException(nameof(updatedSettings));

        var mapped = new Dictionary<string, string>();

        foreach (var setting in app.AvailableSettings)
        {
            if (updatedSettings.TryGetValue(setting.Name, out var newValue))
            {
                if (setting.Type == AppSettingType.Password)
                {
                    if (newValue == PreservePassword)
                    {
                        string? previousValue = null;
                        // The previous value is already encrypted, so it is copied as is; with no
                        // previous settings or no entry for this name, the password becomes empty.
                        previousSettings?.TryGetValue(setting.Name, out previousValue);
                        mapped[setting.Name] = previousValue ?? "";
                    }
                    else if (string.IsNullOrEmpty(newValue))
                    {
                        mapped[setting.Name] = newValue;
                    }
                    else
                    {
                        mapped[setting.Name] = encryption.EncryptToPackedString(newValue);
                    }
                }
                else
                {
                    mapped[setting.Name] = newValue ?? "";
                }
            }
            else if (!specifiedOnly)
            {
                // Settings absent from the update get their default, so the result covers every
                // declared setting; with specifiedOnly the result holds only declared names
                // present in updatedSettings.
                mapped[setting.Name] = setting.MakeDefaultValue();
            }
        }

        return mapped;
    }

    public static bool AreValidUserProvidedOverrides(
        HostedApp app,
        AppInstance instance,
        Dictionary<string, string> settingOverrides,
        ISeqPrincipal currentPrincipal,
        IAuditLog auditLog,
        out string? error)
    {
        // Only permit overriding `CanBeOverriddenOnInvocation` settings
        foreach (var name in settingOverrides.Keys)
        {
            if (!instance.InvocationOverridableSettings.Contains(name))
            {
                // A single non-overridable name fails the whole set, and the attempt is recorded
                // in the audit log before returning.
                AuditOperation.Record(auditLog, currentPrincipal, "Integrity", "ApiMisuse",
                    "Attempt to override non-overridable setting {SettingName} on app instance {AppInstanceId}",
                    name, instance.Id);
                error = $"The setting override `{name}` is not allowed on this app instance.";
                return false;
            }
        }

        // Check progressively for the presence of values for non-optional settings
        foreach (var setting in app.AvailableSettings
                     .Where(s => !s.IsOptional && instance.InvocationOverridableSettings.Contains(s.Name)))
        {
            // A required overridable setting passes if either the stored value or the override is
            // non-empty. For example, stored "" with no override fails, while stored "" with
            // override "x" passes.
            if (!instance.Settings.TryGetValue(setting.Name, out var value) || string.IsNullOrEmpty(value))
            {
                if (!settingOverrides.TryGetValue(setting.Name, out var valueOverride) || string.IsNullOrEmpty(valueOverride))
                {
                    error = $"A value must be provided for the '{setting.DisplayName ?? setting.Name}' setting.";
                    return false;
                }
            }
        }

        error = null!;
        return true;
    }
}
