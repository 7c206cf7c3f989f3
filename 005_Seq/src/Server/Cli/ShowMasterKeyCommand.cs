/*
 * Prints a master encryption key as Base64. With `--generate`, a fresh random key is printed and
 * the config file is not read. Otherwise, the key comes from the config after environment
 * overrides are applied. Returns 1 if the config file is missing, if the key is set to come from
 * an environment variable, or on any exception.
 */
using System;
using System.IO;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Config;
using Seq.Server.Config.Settings;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Cli
{
	[Command("show-key", "Print the master encryption key used to protect sensitive fields and backup files")]
	class ShowMasterKeyCommand : Command
	{
		readonly StoragePathFeature _storagePath;

		bool _generate;

		public ShowMasterKeyCommand()
		{
			var instanceName = Enable<InstanceNameFeature>();
			_storagePath = Enable<StoragePathFeature>(new StoragePathFeature(instanceName));

			Options.Add("generate", "Generate and print a new key to use with another Seq instance", _ => _generate = true);
		}

		protected override int Run(TextWriter cout)
		{
			try
			{
				byte[] key;
				if (_generate)
				{
					key = MasterKeyEncryption.GenerateKey();
				}
				else
				{
					if (!File.Exists(_storagePath.ConfigFilePath))
					{
						cout.WriteLine("No configuration file could be found at {0}", _storagePath.ConfigFilePath);
						return 1;
					}

					var config = SeqConfig.Read(_storagePath.ConfigFilePath);
					// Overrides are applied before the check below, so environment settings can
					// switch the key source to an environment variable.
					EnvironmentOverrides.Apply(config);

					if (config.Storage.UseEnvironmentForMasterKey)
					{
						cout.WriteLine($"The master key is configured to be read from the `{config.Storage.MasterKeyEnvironmentVariableName}` environment variable.");
						return 1;
					}
					
					key = config.Storage.MasterKeyBytes;
				}

				// A 32-byte generated key encodes to 44 Base64 characters.
				var b64 = Convert.ToBase64String(key);
				cout.WriteLine(b64);
				return 0;
			}
			catch (Exception ex)
			{
				cout.WriteLine("Could not show master key: {0}", ex.Message);
				return 1;
			}
		}
	}
}
