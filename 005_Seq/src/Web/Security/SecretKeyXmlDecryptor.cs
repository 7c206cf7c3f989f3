/*
 * Decrypts data protection key XML stored as an encryptedKey element with a value child. The
 * child's text goes to IPortableEncryption, and the decrypted text is parsed back into an
 * XElement. The IServiceProvider constructor resolves the encryption from the container, so the
 * data protection system can create this type from the name SecretKeyXmlEncryptor records.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Seq.Features.Encryption;
using System;

namespace Seq.Web.Security;

class SecretKeyXmlDecryptor : IXmlDecryptor
{
    private readonly IPortableEncryption _encryption;
    
    public SecretKeyXmlDecryptor(IServiceProvider services) : this(
        Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<IPortableEncryption>(services)!) 
    {
    }

    public SecretKeyXmlDecryptor(IPortableEncryption encryption)
    {
        _encryption = encryption;
    }

    public XElement Decrypt(XElement encryptedElement)
    {
        // This is the format that SecretKeyXmlEncryptor writes, i.e. <encryptedKey><value>...</value></encryptedKey>
        var packedEncrypted = encryptedElement.Element("value")?.Value;
        
        var decryptedText = _encryption.Decrypt(packedEncrypted);
        return XElement.Parse(decryptedText);
    }
}
