/*
 * Exercises the certificate library end to end with certificates generated on the fly by Make:
 * file loading in PEM, DER and PKCS#12 forms, a TLS handshake against a local listener, reading
 * the current user's personal store, and the risk rules applied by InspectLoaded. Detail and Has
 * find report rows by their French field names and flags by level plus a text fragment, so
 * renaming a label or message in the library breaks these tests. The store test writes into the
 * real CurrentUser My store and removes its certificates in a finally block.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertGUARD.Core;

namespace CertGUARD.Tests;

public class CertTests
{
    // Self-signed unless an issuer is given; fromDays/toDays are relative to now.
    static X509Certificate2 Make(string cn, int fromDays = -1, int toDays = 90, int bits = 2048,
        bool ca = false, string? dns = null, X509Certificate2? issuer = null, bool sha1 = false)
    {
        var key = RSA.Create(bits);
        var req = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA with no path length limit, with the extension flagged
        // critical.
        if (ca) req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        if (dns != null)
        {
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(dns);
            req.CertificateExtensions.Add(san.Build());
        }
        // The default -1..90 gives a 91-day span starting yesterday, which the risk tests treat as
        // current and not close to expiry.
        var (from, to) = (DateTimeOffset.UtcNow.AddDays(fromDays), DateTimeOffset.UtcNow.AddDays(toDays));
        // The SHA-1 path returns before the issuer check, so it ignores issuer, names the subject
        // as its own issuer and uses serial number 1; CA-issued certificates get serial 2.
        if (sha1)
            return req.Create(req.SubjectName, new Sha1Rsa(key), from, to, [1]);
        return issuer == null ? req.CreateSelfSigned(from, to) : req.Create(issuer, from, to, [2]);
    }

    // CertificateRequest refuses SHA-1, so the weak-signature rule needs its own signer.
    sealed class Sha1Rsa(RSA key) : X509SignatureGenerator
    {
        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName h) =>
            Convert.FromHexString("300D06092A864886F70D0101050500");
        /// <summary>
        /// Ignores the requested hash h, which is the SHA-256 named by the request, and signs with
        /// SHA-1 instead.
        /// </summary>
        public override byte[] SignData(byte[] data, HashAlgorithmName h) =>
            key.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        protected override PublicKey BuildPublicKey() => CreateForRSA(key, RSASignaturePadding.Pkcs1).PublicKey;
    }

    static string Detail(CertReport r, string field) => r.Details.Single(d => d.Field == field).Value;

    static bool Has(CertReport r, FlagLevel level, string text) =>
        r.Flags.Any(f => f.Level == level && f.Text.Contains(text));

    [Fact]
    public void InspectFile_ReadsPemDerAndPkcs12()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var cert = Make("file.test", dns: "file.test");
            var sha256 = Convert.ToHexString(SHA256.HashData(cert.RawData));
            File.WriteAllText(Path.Combine(dir, "c.pem"), cert.ExportCertificatePem());
            File.WriteAllBytes(Path.Combine(dir, "c.cer"), cert.Export(X509ContentType.Cert));
            File.WriteAllBytes(Path.Combine(dir, "c.pfx"), cert.Export(X509ContentType.Pkcs12, "pw"));

            // Each format is read back and must yield the same subject, SHA-256 fingerprint and
            // PEM bytes, plus a one-entry chain because the certificate is self-signed.
            foreach (var (name, pw) in new[] { ("c.pem", null), ("c.cer", null), ("c.pfx", "pw") })
            {
                var r = CertInspector.InspectFile(Path.Combine(dir, name), pw);
                Assert.True(r.Ok, name + ": " + r.Error);
                Assert.Equal(cert.Subject, Detail(r, "Sujet (CN)"));
                Assert.Equal(sha256, Detail(r, "Empreinte SHA-256"));
                Assert.Equal(cert.RawData, X509Certificate2.CreateFromPem(r.Pem).RawData);
                Assert.Equal(["file.test  (exp: " + cert.NotAfter.ToString("yyyy-MM-dd") + ")"], r.Chain);
            }

            Assert.Equal("Fichier introuvable.", CertInspector.InspectFile(Path.Combine(dir, "none.pem"), null).Error);
            // Opening the PFX without its password must fail with the protected-file message,
            // while a wrong password falls into the generic read error.
            Assert.Contains("protege", CertInspector.InspectFile(Path.Combine(dir, "c.pfx"), null).Error);
            var wrong = CertInspector.InspectFile(Path.Combine(dir, "c.pfx"), "bad");
            Assert.False(wrong.Ok);
            Assert.StartsWith("Impossible de lire le certificat", wrong.Error);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// SslProtocols.None lets the operating system pick the protocol, which this row expects to be
    /// TLS 1.3; the other rows force TLS 1.2 or 1.0 on the server.
    /// </summary>
    [Theory]
    [InlineData(SslProtocols.None, "Tls13", FlagLevel.Good, "TLS 1.3")]
    [InlineData(SslProtocols.Tls12, "Tls12", FlagLevel.Info, "TLS 1.2")]
    [InlineData(SslProtocols.Tls, "Tls", FlagLevel.Bad, "obsolete")]
    public async Task InspectEndpoint_ReportsServerCertificateAndProtocol(
        SslProtocols enabled, string protocol, FlagLevel level, string flag)
    {
        using var cert = Make("tls.test", dns: "tls.test");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The server side accepts one connection and completes the handshake; awaiting it at
            // the end surfaces any server-side exception.
            var server = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(client.GetStream());
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                { ServerCertificate = cert, EnabledSslProtocols = enabled });
            });

            var r = await CertInspector.InspectEndpointAsync("127.0.0.1", port, CancellationToken.None);
            // The certificate is self-signed, yet the report must still succeed.
            Assert.True(r.Ok, r.Error);
            Assert.Equal(cert.Thumbprint, Detail(r, "Empreinte SHA-1"));
            Assert.Equal(protocol, r.Protocol);
            Assert.StartsWith("TLS_", r.CipherSuite);
            Assert.Contains(r.Chain, c => c.StartsWith("tls.test"));
            Assert.True(Has(r, level, flag));
            await server;
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task InspectEndpoint_ReportsMissingHostAndRefusedConnection()
    {
        Assert.Equal("Hote manquant.", (await CertInspector.InspectEndpointAsync(" ", 443, CancellationToken.None)).Error);

        // Binding and then stopping the listener yields a port with nothing listening, so the
        // connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var r = await CertInspector.InspectEndpointAsync("127.0.0.1", port, CancellationToken.None);
        Assert.False(r.Ok);
        Assert.StartsWith("Connexion echouee", r.Error);
    }

    [Fact]
    public void Store_ListsByExpiryAndInspectsItem()
    {
        using var later = Make("Store Later", toDays: 200);
        using var sooner = Make("Store Sooner", toDays: 100);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // ReadWrite is needed to add the two test certificates; they stay in the user's store
        // until the finally block removes them.
        store.Open(OpenFlags.ReadWrite);
        store.Add(later);
        store.Add(sooner);
        try
        {
            var items = CertStore.Read(StoreLocation.CurrentUser, StoreName.My);
            // The whole list must come back ordered by NotAfter, so the 100-day certificate sits
            // before the 200-day one.
            Assert.Equal(items.OrderBy(i => i.Certificate.NotAfter).Select(i => i.Thumbprint), items.Select(i => i.Thumbprint));
            var s = items.FindIndex(i => i.Thumbprint == sooner.Thumbprint);
            var l = items.FindIndex(i => i.Thumbprint == later.Thumbprint);
            Assert.True(s >= 0 && s < l);
            // Subject and Issuer hold the common name alone, without the CN= prefix, and Expiry is
            // the NotAfter date as yyyy-MM-dd.
            Assert.Equal("Store Sooner", items[s].Subject);
            Assert.Equal("Store Sooner", items[s].Issuer);
            Assert.Equal(sooner.NotAfter.ToString("yyyy-MM-dd"), items[s].Expiry);

            var r = CertStore.Inspect(items[s].Certificate);
            Assert.True(r.Ok, r.Error);
            Assert.Equal(sooner.Thumbprint, Detail(r, "Empreinte SHA-1"));
        }
        finally
        {
            store.Remove(later);
            store.Remove(sooner);
        }
    }

    [Fact]
    public void Build_RaisesRiskFlags()
    {
        // The local function disposes each generated certificate once its report is built.
        CertReport R(X509Certificate2 c) { using (c) return CertInspector.InspectLoaded(c); }

        // Valid from 10 days ago until yesterday, so Bad; the next two start tomorrow (Warn, not
        // yet valid) and end in 10 days (Warn, expiring soon).
        var expired = R(Make("x", -10, -1, dns: "x"));
        Assert.Equal(FlagLevel.Bad, expired.ValidityLevel);
        Assert.True(Has(expired, FlagLevel.Bad, "Certificat expire."));
        var future = R(Make("x", 1, 60, dns: "x"));
        Assert.Equal(FlagLevel.Warn, future.ValidityLevel);
        Assert.True(Has(future, FlagLevel.Warn, "pas encore valide"));
        var soon = R(Make("x", -1, 10, dns: "x"));
        Assert.Equal(FlagLevel.Warn, soon.ValidityLevel);
        Assert.True(Has(soon, FlagLevel.Warn, "Expire bientot"));

        Assert.True(Has(R(Make("x", bits: 1024, dns: "x")), FlagLevel.Bad, "Cle RSA trop courte (1024"));
        Assert.True(Has(R(Make("x", dns: "x", sha1: true)), FlagLevel.Bad, "signature faible (sha1RSA)"));

        using var ca = Make("CA", -10, 2000, ca: true);
        // A self-signed CA with no SAN and a 1001-day span is warned as self-signed but raises
        // neither the SAN nor the duration flag.
        var caReport = R(Make("CA2", -1, 1000, ca: true));
        Assert.True(Has(caReport, FlagLevel.Warn, "auto-signe"));
        Assert.DoesNotContain(caReport.Flags, f => f.Text.Contains("SAN") || f.Text.Contains("Duree"));
        Assert.True(Has(R(Make("leaf", issuer: ca)), FlagLevel.Warn, "Pas de SAN"));
        // Issued by the CA, this leaf spans 501 days (-1 to 500) and draws the long-validity
        // warning that the default 91 days does not.
        Assert.True(Has(R(Make("leaf", -1, 500, dns: "leaf", issuer: ca)), FlagLevel.Warn, "Duree de validite longue"));

        // A leaf issued by the CA with a SAN and 90 days raises nothing but the wildcard Info.
        var clean = R(Make("leaf", dns: "*.example.test", issuer: ca));
        Assert.Equal(FlagLevel.Good, clean.ValidityLevel);
        // Exactly two flags are expected: the wildcard Info and the all-clear Good note, which is
        // absent from the CA report because that report carries a warning.
        Assert.Equal([FlagLevel.Info, FlagLevel.Good], clean.Flags.Select(f => f.Level));
        Assert.True(Has(clean, FlagLevel.Good, "Aucun signal de risque majeur"));
        Assert.False(Has(caReport, FlagLevel.Good, "Aucun signal"));
    }
}
