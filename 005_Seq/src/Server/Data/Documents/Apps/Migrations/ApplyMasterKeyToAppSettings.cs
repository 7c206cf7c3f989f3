/*
 * Migration 300 encrypts the stored password settings of app instances. For each instance whose
 * app document loads, every Password-typed setting with a non-empty value is replaced by the
 * packed encrypted string from IPortableEncryption. Instances whose app can't be loaded are
 * skipped, and instances with nothing changed are not updated.
 */
using System;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Data.Documents.Apps.Migrations
{
    [Draritro.Migration.Migration(300, "Apply master key to app settings")]
    class ApplyMasterKeyToAppSettings : Draritro.Migration.IMigration
    {
        readonly IPortableEncryption _portableEncryption;

        public ApplyMasterKeyToAppSettings(IPortableEncryption portableEncryption)
        {
            _portableEncryption = portableEncryption;
        }

        public void Apply(Draritro.DraritroSession session)
        {
            foreach (var instance in session.LoadAll<AppInstance>())
            {
                if (session.TryLoad(instance.AppId, out HostedApp app))
                {
                    var migrate = false;
                    foreach (var setting in app.AvailableSettings)
                    {
                        string value;
                        // Settings missing from the instance or holding an empty value are left as
                        // they are, so blank passwords are never encrypted.
                        if (setting.Type == AppSettingType.Password &&
                            instance.Settings.TryGetValue(setting.Name, out value) &&
                            !string.IsNullOrEmpty(value))
                        {
                            instance.Settings[setting.Name] = _portableEncryption.EncryptToPackedString(value);
                            migrate = true;
                        }
                    }

                    // Writes the instance only when at least one value was replaced.
                    if (migrate)
                    {
                        session.Update(instance);
                    }
                }
            }
        }
    }
}
