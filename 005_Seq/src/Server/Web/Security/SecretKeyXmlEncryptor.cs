/*
 * Encrypts data-protection key XML into a packed string held in an encryptedKey/value element. The
 * encryption service comes from the settable Encryption property, and SecretKeyXmlDecryptor reads
 * this layout back.
 */
using System;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Web.Security;

class SecretKeyXmlEncryptor : IXmlEncryptor
{
    /// <summary>
    /// Stays null until assigned after construction; Encrypt throws while it is null.
    /// </summary>
    public IPortableEncryption? Encryption { get; set; }

    public EncryptedXmlInfo Encrypt(XElement plaintextElement)
    {
        if (Encryption is null)
        {
            throw new InvalidOperationException("`SecretKeyXmlEncryptor` has not been initialized.");
        }

        // The whole element, serialized as text, is encrypted as a single string.
        var protectedField = Encryption.EncryptToPackedString(plaintextElement.ToString());
        var encrypted = new XElement("encryptedKey", new XElement("value", protectedField));

        // Record `SecretKeyXmlDecryptor` as the associated decryptor so the data protection framework knows how to unwrap later.
        return new EncryptedXmlInfo(encrypted, typeof(SecretKeyXmlDecryptor));
    }
}
