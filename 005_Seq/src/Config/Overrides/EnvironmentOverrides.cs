/*
 * Writes environment variables into a SeqConfig in two passes. First, each key from
 * KeyValueSettings.Inspect is looked up under the name ToEnvironmentVariableName gives it. Then
 * each SEQ_OVERRIDE_ variable is matched case-insensitively to a known override name and stored
 * under an "override." key. The public overload reads the process environment; the internal one
 * accepts any dictionary.
 */
using System.Collections;
using Seq.Config;
using Seq.Config.Settings;
using Seq.Data.Settings;

namespace Seq.Config.Overrides;

static class EnvironmentOverrides
{
    const string OverrideEnvironmentVariablePrefix = "SEQ_OVERRIDE_";
    
    public static void Apply(SeqConfig config)
    {
        var environment = Environment.GetEnvironmentVariables();
        Apply(config, environment);
    }

    internal static void Apply(SeqConfig config, IDictionary environment)
    {
        // Export is disallowed before any environment value is written into the config.
        config.DisallowExport();
        
        // Inspect's results are copied to a list before any Set call changes the config.
        foreach (var (fullKey, _, _) in KeyValueSettings.Inspect(config).ToList())
        {
            var expectedEnvironmentVariableName = ToEnvironmentVariableName(fullKey);
            
            if (!environment.Contains(expectedEnvironmentVariableName))
                continue;

            // A null value is written as an empty string.
            KeyValueSettings.Set(config, fullKey, (string?)environment[expectedEnvironmentVariableName] ?? "");
        }

        var overridenSettings = new Dictionary<string, string>(StringComparer.Ordinal);
        
        // Setting overrides are configured with environment variables of the form `SEQ_OVERRIDE_xyz`.
        foreach (DictionaryEntry kv in environment)
        {
            if (kv.Key is not string environmentVariableName ||
                !environmentVariableName.StartsWith(OverrideEnvironmentVariablePrefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var settingName = environmentVariableName.Substring(OverrideEnvironmentVariablePrefix.Length);

            // We use the override name in its "canonical" casing, but the user can specify it any way they like.
            var canonicalSettingName = SettingOverrides.OverrideNames.FirstOrDefault(n => n.Equals(settingName, StringComparison.OrdinalIgnoreCase)) ??
                throw new ArgumentException($"The environment variable `{environmentVariableName}` does not correspond to any setting.");

            // Two variables can map to one setting when they differ only in case, such as
            // SEQ_OVERRIDE_xyz and seq_override_XYZ; the first one seen is kept for the error
            // message.
            if (!overridenSettings.TryAdd(canonicalSettingName, environmentVariableName))
                throw new ArgumentException($"The `{canonicalSettingName}` setting is overridden by more than one environment variable: `{overridenSettings[canonicalSettingName]}` and `{environmentVariableName}`.");
            
            KeyValueSettings.Set(config, "override." + canonicalSettingName, (string?)kv.Value ?? "");
        }
    }

    public static string ToEnvironmentVariableName(string key)
    {
        // For example, key "a.b" becomes "SEQ_A_B".
        return "SEQ_" + key.Replace(".", "_").ToUpperInvariant();
    }
}
