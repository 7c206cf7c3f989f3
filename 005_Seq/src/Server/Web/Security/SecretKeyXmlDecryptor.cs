/*
 * Reverses SecretKeyXmlEncryptor. It reads the value child of an encrypted element, decrypts it
 * with the portable encryption service and parses the plaintext back into the key XML.
 */
using System;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Web.Security;

class SecretKeyXmlDecryptor : IXmlDecryptor
{
    readonly IPortableEncryption _encryption;

    /// <summary>
    /// Used when the instance is resolved from a service provider: the encryption service is looked
    /// up there and passed to the other constructor.
    /// </summary>
    public SecretKeyXmlDecryptor(IServiceProvider services)
        : this(services.GetService<IPortableEncryption>()!)
    {
    }

    public SecretKeyXmlDecryptor(IPortableEncryption encryption)
    {
        _encryption = encryption;
    }

    public XElement Decrypt(XElement encryptedElement)
    {
        // A missing value element yields null, which reaches Decrypt unchanged.
        var protectedPayload = encryptedElement.Element("value")?.Value;
        var decryptedField = _encryption.Decrypt(protectedPayload!);
        var decryptedKey = XElement.Parse(decryptedField);
        return decryptedKey;
    }
}
