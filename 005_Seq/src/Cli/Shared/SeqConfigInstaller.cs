/*
 * Creates the storage root if it is missing, builds a new configuration with a freshly generated
 * secret key, and writes it to the layout's config file path.
 */
using System.IO;
using System.Linq;
using Seq.Cli.Features;
using Seq.Config;
using Seq.Features.Encryption;

namespace Seq.Cli.Shared
{
    static class SeqConfigInstaller
    {
        public static SeqConfig CreateDefaultConfig(StorageLayout storageLayout, ListenUrisFeature listenUris)
        {
            if (!Directory.Exists(storageLayout.StorageRootPath))
                Directory.CreateDirectory(storageLayout.StorageRootPath);

            var config = new SeqConfig
            {
                Api =
                {
                    ListenUris = listenUris.ListenUris.DefaultIfEmpty("http://localhost:5341").ToArray()
                },
                Storage =
                {
                    SecretKeyBytes = SecretKeyEncryption.GenerateKey()
                }
            };

            // The file is written before the same object is returned, so the caller's config
            // matches what is on disk.
            SeqConfig.Write(storageLayout.ConfigFilePath, config);
            return config;
        }
    }
}
