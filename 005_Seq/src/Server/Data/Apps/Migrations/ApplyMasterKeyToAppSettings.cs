/*
 * Migration that encrypts stored password-type app settings with the master key. For each app
 * instance whose hosted app can be loaded, every setting declared as Password that has a non-empty
 * value is replaced by its packed ciphertext. The instance is updated only if at least one value
 * changed.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Data.Apps.Migrations
{
	[Migration(300, "Apply master key to app settings")]
	class ApplyMasterKeyToAppSettings : IMigration
	{
		readonly IPortableEncryption _portableEncryption;

		public ApplyMasterKeyToAppSettings(IPortableEncryption portableEncryption)
		{
			_portableEncryption = portableEncryption;
		}

		public void Apply(DocumentSession session)
		{
			foreach (var app in session.LoadAll<AppInstance>())
			{
				if (session.TryLoad<HostedApp>(app.AppId, out var hostedApp))
				{
					var isChanged = false;
					foreach (var appSetting in hostedApp.AvailableSettings)
					{
						if (appSetting.Type != AppSettingType.Password)
							continue;

						string v;
						if (!app.Settings.TryGetValue(appSetting.Name, out v))
							continue;

						// Empty values must be skipped because EncryptToPackedString throws on an
						// empty string.
						if (string.IsNullOrEmpty(v))
							continue;

						app.Settings[appSetting.Name] = _portableEncryption.EncryptToPackedString(v);
						isChanged = true;
					}

					if (isChanged)
						session.Update(app);
				}
			}
		}
	}
}
