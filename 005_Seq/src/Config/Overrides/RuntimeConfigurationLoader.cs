/*
 * Builds the runtime config in a fixed order: file, environment variables, secret key provider,
 * secret store, then validation.
 */
using Seq.Cli.Features;
using Seq.Config.Secrets;
using Seq.Config.Overrides;
using Seq.Engine.Internal.OS;
using Seq.Features.Encryption;
using Serilog;

namespace Seq.Config.Overrides;

static class RuntimeConfigurationLoader
{
    public static SeqConfig Load(StorageLayout storageLayout)
    {
        if (storageLayout == null) throw new ArgumentNullException(nameof(storageLayout));

        var config = SeqConfig.ReadFromFile(storageLayout.ConfigFilePath);
        EnvironmentOverrides.Apply(config);
        SecretKeyProviderOverrides.Apply(config);

        // The store is decrypted with the secret key as it stands after the two earlier steps, so
        // they must run first.
        var secretKeyEncryption = new SecretKeyEncryption(config.Storage.SecretKeyBytes);
        var secretStore = new SecretStore(storageLayout.SecretsPath, secretKeyEncryption);
        SecretStoreOverrides.Apply(config, secretStore);

        config.Validate();

        return config;
    }
}
