// Stands in for the product servers' public TLS certificate: a self-signed one for 127.0.0.1 and
// localhost, made once and kept in the data folder as cert.pem (what SSL_CERT_FILE points at) and
// key.pem.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Belvarix.Stubs.Server;

public static class SelfSigned
{
    public static X509Certificate2 LoadOrCreate(string folder)
    {
        var certFile = Path.Combine(folder, "cert.pem");
        var keyFile = Path.Combine(folder, "key.pem");
        if (File.Exists(certFile) && File.Exists(keyFile))
        {
            var kept = X509Certificate2.CreateFromPemFile(certFile, keyFile);
            if (kept.NotAfter > DateTime.Now.AddDays(1))
                return Usable(kept);
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Belvarix stub server", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        using var made = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        File.WriteAllText(certFile, made.ExportCertificatePem());
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        return Usable(made);
    }

    // A certificate from PEM or CreateSelfSigned holds an ephemeral key; a PKCS#12 round trip gives
    // one that TLS can use on every platform.
    private static X509Certificate2 Usable(X509Certificate2 certificate)
        => X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
}
