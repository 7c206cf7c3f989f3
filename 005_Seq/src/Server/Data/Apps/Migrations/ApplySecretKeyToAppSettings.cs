/*
 * Migration that encrypts the stored password settings of app instances. An instance is handled
 * only when its hosted app can be loaded. Each setting that the app declares with the Password
 * type and that holds a non-empty value is replaced with the packed-string output of the injected
 * portable encryption. The instance is stored only when at least one value changed.
 */
using Newtonsoft.Json.Linq;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Data.Apps.Migrations
{
    [Draritro.Migration.Migration(300, "Apply master key to app settings")]
    class ApplySecretKeyToAppSettings : Draritro.Migration.IMigration
    {
        readonly IPortableEncryption _portableEncryption;

        public ApplySecretKeyToAppSettings(IPortableEncryption portableEncryption)
        {
            _portableEncryption = portableEncryption;
        }

        public void Apply(Draritro.DocumentSession session)
        {
            foreach (var appInstance in session.LoadAll<AppInstance>())
            {
                HostedApp hostedApp;
                // Instances whose app is missing are left as they are, because without the app's
                // setting list there is no way to tell which values are passwords.
                if (!session.TryLoad(appInstance.AppId, out hostedApp))
                    continue;

                var modified = false;

                // Loop over all settings that are secured
                foreach (var setting in hostedApp.AvailableSettings)
                {
                    string value;
                    if (setting.Type != AppSettingType.Password ||
                        !appInstance.Settings.TryGetValue(setting.Name, out value) ||
                        string.IsNullOrEmpty(value))
                        continue;

                    appInstance.Settings[setting.Name] = _portableEncryption.EncryptToPackedString(value);
                    modified = true;
                }

                if (modified)
                {
                    session.Store(appInstance);
                }
            }
        }
    }
}
