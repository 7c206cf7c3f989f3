/*
 * Holds a certificate file name and its password, handed to the storage engine when the cluster
 * listens over wss.
 */
namespace Flare.Certificates
{
    public class CertificateBundle
    {
        public string Filename { get; }
        public string Password { get; }

        public CertificateBundle(string filename, string password)
        {
            Filename = filename;
            Password = password;
        }
    }
}
