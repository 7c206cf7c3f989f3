/*
 * Implements the show-key command. It prints a base64 secret key to the output writer. With
 * --generate it prints a brand-new key and never touches configuration. Otherwise it reads the
 * instance's config file and applies environment and key-provider overrides. It then prints the
 * stored key. The exit code is 0 on success and 1 on every failure path, including any exception.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Config;
using Seq.Config.Overrides;
using Seq.Features.Encryption;

namespace Seq.Cli
{
    [Command("show-key", "Print the encryption key ('secret key') used to protect sensitive fields and backup files")]
    class ShowSecretKeyCommand : Command
    {
        readonly StoragePathFeature _storagePath;
        bool _generate;

        public ShowSecretKeyCommand()
        {
            // The storage path feature is built from the instance name feature, so the instance
            // name has to be enabled first.
            var instanceName = Enable<InstanceNameFeature>();

            _storagePath = Enable(new StoragePathFeature(instanceName));

            Options.Add("generate", "Generate and print a new key to use with another Seq instance", _ => _generate = true);
        }

        protected override int Run(TextWriter cout)
        {
            try
            {
                byte[] key;
                if (_generate)
                {
                    key = SecretKeyEncryption.GenerateKey();
                }
                else
                {
                    if (!File.Exists(_storagePath.Layout.ConfigFilePath))
                    {
                        cout.WriteLine("No configuration file could be found at {0}", _storagePath.Layout.ConfigFilePath);
                        return 1;
                    }

                    var config = SeqConfig.ReadFromFile(_storagePath.Layout.ConfigFilePath);
                    // Both override sets are applied before the key is checked, so a key source
                    // set by the environment is taken into account.
                    EnvironmentOverrides.Apply(config);
                    SecretKeyProviderOverrides.Apply(config);
                    // When the key comes from an environment variable, it is not printed and the
                    // command reports failure.
                    if (!string.IsNullOrWhiteSpace(config.Storage.MasterKeyEnvironmentVariableName))
                    {
                        cout.WriteLine("The secret key is configured to be read from the `" + config.Storage.MasterKeyEnvironmentVariableName + "` environment variable.");
                        return 1;
                    }

                    key = config.Storage.SecretKeyBytes;
                }

                // For example, a 3-byte key 0x01 0x02 0x03 prints as AQID.
                var enc = Convert.ToBase64String(key);
                cout.WriteLine(enc);

                return 0;
            }
            catch (Exception ex)
            {
                cout.WriteLine("Could not show secret key: {0}", ex.Message);
                return 1;
            }
        }
    }
}
