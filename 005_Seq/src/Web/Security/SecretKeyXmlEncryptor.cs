using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Seq.Features.Encryption;

namespace Seq.Web.Security;

class SecretKeyXmlEncryptor : IXmlEncryptor
{
    public IPortableEncryption? Encryption { get; set; }
    
    /// <summary>
    /// Wraps the encrypted key XML as encryptedKey/value so SecretKeyXmlDecryptor can find it.
    /// </summary>
    public EncryptedXmlInfo Encrypt(XElement plaintextElement)
    {
        // The encryption is assigned after construction, so it may not be available yet.
        if (Encryption == null)
            throw new InvalidOperationException("`SecretKeyXmlEncryptor` has not been initialized.");
        
        // The whole element, including formatting, is encrypted as text and parsed back whole on
        // decryption.
        var text = plaintextElement.ToString();
        var packedEncryptedValue = Encryption.EncryptToPackedString(text);
        
        // This is how the container element is laid out always.
        var container = new XElement("encryptedKey", new XElement("value", packedEncryptedValue));

        // The decryptor type is recorded with the key and used to decrypt it later.
        return new EncryptedXmlInfo(container, typeof(SecretKeyXmlDecryptor));
    }
}
