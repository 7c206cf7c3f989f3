/*
 * Overrides configuration values with environment variables. Every setting key that
 * KeyValueSettings.Inspect reports is mapped to a variable name, and each variable that is present
 * is written back through KeyValueSettings.Set. The public overload reads the real process
 * environment, and the internal one accepts any dictionary.
 */
using System;
using System.Collections;

namespace Seq.Server.Config.Settings
{
    static class EnvironmentOverrides
    {
        public static void Apply(SeqConfig config)
        {
            var vars = Environment.GetEnvironmentVariables();
            Apply(config, vars);
        }

        internal static void Apply(SeqConfig config, IDictionary environment)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (environment == null) throw new ArgumentNullException(nameof(environment));

            foreach (var (key, _, _) in KeyValueSettings.Inspect(config))
            {
                var envKey = ToEnvironmentVariableName(key);
                if (environment.Contains(envKey))
                {
                    // A variable that is present but holds null is applied as an empty string.
                    KeyValueSettings.Set(config, key, (string) environment[envKey] ?? "");
                }
            }
        }

        public static string ToEnvironmentVariableName(string key)
        {
            // For example, the key "a.b" becomes SEQ_A_B.
            return "SEQ_" + key.Replace(".", "_").ToUpperInvariant();
        }
    }
}
