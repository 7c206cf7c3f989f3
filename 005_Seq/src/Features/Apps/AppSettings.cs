/*
 * Converts an app's settings between three forms. In the stored form, password-type values are
 * encrypted. In the presented form, each non-empty password is replaced by a sentinel. In the
 * effective form, permitted invocation overrides are applied and passwords are decrypted.
 * MapForStorage undoes MapForPresentation: a sentinel submitted back unchanged is replaced by the
 * previously stored value, so a masked password survives an edit without being re-encrypted.
 * AreValidUserProvidedOverrides checks overrides and audits any attempt to override a setting that
 * is not overridable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Seq.Data.Apps;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Features.Security;
using Seq.Util.Collections;

namespace Seq.Features.Apps;

static class AppSettings
{
    /// <summary>
    /// Sentinel shown in place of a stored password; MapForStorage reads it as "unchanged".
    /// </summary>
    const string PreservePassword = "[seq-preserve]";

    /// <summary>
    /// Yields exactly one entry per declared setting and ignores undeclared keys. Precedence is a
    /// non-empty permitted override, then the instance value, then an empty string. Example: an
    /// overridable Url with instance value a and override b gives b; with override "" it gives a.
    /// </summary>
    [Pure]
    public static IReadOnlyDictionary<string, string> GetEffectiveSettings(HostedApp app, AppInstance appInstance,
        IReadOnlyDictionary<string, string> settingOverrides,
        IPortableEncryption encryption)
    {
        var res = new Dictionary<string, string>();
        // Iterates over defaults to include any missing settings
        foreach (var setting in app.AvailableSettings)
        {
            string value;
            // first check for overridden value. Setting must have permission for override
            if (appInstance.InvocationOverridableSettings.Contains(setting.Name)
                && settingOverrides.TryGetValue(setting.Name, out var effectiveValue)
                && !string.IsNullOrEmpty(effectiveValue))
            {
                value = effectiveValue;
            }
            // Otherwise fall back to instance or system setting
            else if (appInstance.Settings.TryGetValue(setting.Name, out var appValue))
            {
                value = appValue;
            }
            // Otherwise set to an empty string as default
            else
            {
                value = "";
            }

            // Password decoding
            if (setting.Type == AppSettingType.Password && !string.IsNullOrEmpty(value))
            {
                // Blank values skip Decrypt, so an unset password stays empty.
                value = encryption.Decrypt(value);
            }

            // Add throws on a repeated name, so AvailableSettings must list each name once.
            res.Add(setting.Name, value);
        }

        return res;
    }

    [Pure]
    public static Dictionary<string, string> MapForPresentation(HostedApp app,
        IReadOnlyDictionary<string, string> settings)
    {
        var mapped = settings.Copy();
        foreach (var setting in app.AvailableSettings)
        {
            // Only declared password settings are rewritten: to empty when blank, otherwise to the
            // sentinel. Other keys pass through unchanged.
            if (setting.Type == AppSettingType.Password && mapped.TryGetValue(setting.Name, out var passwordValue))
            {
                mapped[setting.Name] = string.IsNullOrEmpty(passwordValue) ? "" : PreservePassword;
            }
        }

        return mapped;
    }

    /// <summary>
    /// Builds the stored form. Undeclared submitted keys are dropped. Omitted declared settings get
    /// MakeDefaultValue, or are left out when specifiedOnly is true, as for a partial update.
    /// </summary>
    public static Dictionary<string, string> MapForStorage(IPortableEncryption encryption, HostedApp app,
        IReadOnlyDictionary<string, string> updatedSettings,
        IReadOnlyDictionary<string, string>? previousSettings = null,
        bool specifiedOnly = false)
    {
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));
        if (app == null) throw new ArgumentNullException(nameof(app));
        if (updatedSettings == null) throw new ArgumentNullException(nameof(updatedSettings));

        var settingValues = new Dictionary<string, string>();
        foreach (var setting in app.AvailableSettings)
        {
            if (updatedSettings.TryGetValue(setting.Name, out var updatedValue))
            {
                if (setting.Type == AppSettingType.Password)
                {
                    // Unedited password: keep the previous stored value as it is. Use empty when
                    // there is no previous value or no previousSettings were passed.
                    if (updatedValue == PreservePassword)
                    {
                        // No change needed.
                        string? previousValue = null;
                        previousSettings?.TryGetValue(setting.Name, out previousValue);
                        settingValues[setting.Name] = previousValue ?? "";
                    }
                    else if (string.IsNullOrEmpty(updatedValue))
                    {
                        // Clearing a password stores empty, which GetEffectiveSettings does not
                        // try to decrypt.
                        settingValues[setting.Name] = updatedValue;
                    }
                    else
                    {
                        settingValues[setting.Name] = encryption.EncryptToPackedString(updatedValue);
                    }
                }
                else
                {
                    settingValues[setting.Name] = updatedValue ?? "";
                }
            }
            else if (!specifiedOnly)
            {
                settingValues[setting.Name] = setting.MakeDefaultValue();
            }
        }

        return settingValues;
    }

    /// <summary>
    /// Stops at the first problem and sets error. First, every override key must be overridable on
    /// the instance; otherwise the attempt is audited as API misuse. Then each required,
    /// overridable setting needs a non-empty instance value or override. For example, a required
    /// Url with instance value "" and no override fails.
    /// </summary>
    public static bool AreValidUserProvidedOverrides(HostedApp app, AppInstance instance, Dictionary<string, string> settingOverrides,
        ISeqPrincipal currentPrincipal, IAuditLog auditLog,
        out string? error)
    {
        foreach (var overrideSetting in settingOverrides.Keys)
        {
            if (!instance.InvocationOverridableSettings.Contains(overrideSetting))
            {
                AuditOperation.Record(auditLog, currentPrincipal, "Integrity", "ApiMisuse",
                    "Attempt to override non-overridable setting {SettingName} on app instance {AppInstanceId}",
                    overrideSetting, instance.Id);

                error = $"The setting override `{overrideSetting}` is not allowed on this app instance.";
                return false;
            }
        }

        // ReSharper disable once LoopCanBeConvertedToQuery
        foreach (var appSetting in app.AvailableSettings)
        {
            if (!appSetting.IsOptional
                && instance.InvocationOverridableSettings.Contains(appSetting.Name)
                && (!instance.Settings.TryGetValue(appSetting.Name, out var instanceSettingValue) ||
                    string.IsNullOrEmpty(instanceSettingValue))
                && (!settingOverrides.TryGetValue(appSetting.Name, out var overrideSettingValue) ||
                    string.IsNullOrEmpty(overrideSettingValue)))
            {
                error =
                    $"A value must be provided for the '{appSetting.DisplayName ?? appSetting.Name}' setting.";
                return false;
            }
        }

        error = null;
        return true;
    }
}
