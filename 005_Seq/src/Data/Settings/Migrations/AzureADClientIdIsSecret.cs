/*
 * Migration that replaces a plaintext Azure AD client key in the current configuration with its
 * encrypted form, and stores the document only when it made that change.
 */
using Seq.Features.Encryption;
using Seq.Metastore.Migration;
using System;

namespace Seq.Data.Settings.Migrations;

[Migration(605, "Azure Active Directory client key is protected")]
class AzureADClientIdIsSecret : IMigration
{
    private readonly IPortableEncryption _encryption;

    public AzureADClientIdIsSecret(IPortableEncryption encryption)
    {
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
    }

    public void Apply(Metastore.DocumentSession session)
    {
        var configuration = session.Load<Configuration>(Configuration.CurrentConfigurationId);
        // Only a string value is encrypted; a missing key or a non-string value, such as a
        // SaltedCiphertext from an earlier run, is left unchanged.
        if (configuration.Items.TryGetValue("AzureADClientKey", out var clientKey) && clientKey is string plaintext)
        {
            configuration.Items["AzureADClientKey"] = _encryption.Encrypt(plaintext);
            session.Store(configuration);
        }
    }
}
