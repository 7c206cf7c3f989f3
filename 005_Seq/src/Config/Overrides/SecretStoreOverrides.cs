/*
 * Copies values from a secret store into the config: first for each regular setting key the store
 * holds, then for each stored key starting with "override.".
 */
using Seq.Config.Secrets;
using Seq.Config.Settings;

namespace Seq.Config.Overrides;

static class SecretStoreOverrides
{
    public static void Apply(SeqConfig config, ISecretStore store)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (store == null) throw new ArgumentNullException(nameof(store));

        config.DisallowExport();

        // A key listed by the store but for which TryGetSecret fails is skipped in both loops.
        var settingKeys = new HashSet<string>(store.GetKeys());

        foreach (var (fullKey, _, _) in KeyValueSettings.Inspect(config).ToList())
        {
            if (settingKeys.Contains(fullKey) &&
                store.TryGetSecret(fullKey, out var secretValue))
            {
                KeyValueSettings.Set(config, fullKey, secretValue);
            }
        }

        foreach (var overrideKey in settingKeys)
        {
            if (overrideKey.StartsWith("override.", StringComparison.Ordinal) &&
                store.TryGetSecret(overrideKey, out var secretValue))
            {
                KeyValueSettings.Set(config, overrideKey, secretValue);
            }
        }
    }
}
