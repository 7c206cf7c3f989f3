/*
 * Loads a certificate and its private key from separate PEM files instead of a passworded PKCS12
 * file, so the base password is null. GetCertificateChain puts the keyed certificate first. It
 * then adds each other certificate from the same PEM file, skipping any whose raw bytes match the
 * first.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Seq.Engine.Certificates;

public class PemCertificateBundle : CertificateBundle
{
    public PemCertificateBundle(string filename, string keyFilename)
        : base(filename, password: null!)
    {
        KeyFilename = keyFilename;
    }

    public string KeyFilename { get; }

    public override X509Certificate2 GetCertificate() =>
        X509Certificate2.CreateFromPemFile(Filename, KeyFilename);

    public override X509Certificate2Collection GetCertificateChain()
    {
        var cert = GetCertificate();
        var collection = new X509Certificate2Collection { cert };
        var fileCollection = new X509Certificate2Collection();
        fileCollection.ImportFromPemFile(Filename);
        foreach (var c in fileCollection)
            if (!c.RawData.AsSpan().SequenceEqual(cert.RawData))
                collection.Add(c);

        return collection;
    }
}
