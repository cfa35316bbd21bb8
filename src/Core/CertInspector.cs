/*
 * Inspects an X.509 certificate offline and turns it into a report of detail rows, a validity
 * summary, risk flags, a trust chain and a PEM export. Three entry points load the certificate:
 * from a file (PEM, DER or PKCS#12), from a live TLS handshake, or as an object already in memory.
 * Each one fills a new CertReport through Build and then adds chain lines, through BuildChain or
 * the handshake callback. Errors never escape: they land in Error and Ok stays false. Every
 * certificate this class loads is disposed before the method returns, so the report keeps only
 * strings.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CertGUARD.Core;

/// <summary>
/// Extraction locale d'un certificat + score de risque.
/// 100% hors-ligne : aucun envoi vers un service externe (hors connexion TLS
/// explicitement demandee). La cle privee n'est jamais exportee.
/// </summary>
public static class CertInspector
{
    /// <summary>
    /// Inspecte un fichier : .cer/.crt/.pem (DER ou PEM) ou .pfx/.p12
    /// (avec mot de passe eventuel).
    /// </summary>
    public static CertReport InspectFile(string path, string? password)
    {
        var r = new CertReport();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        { r.Error = "Fichier introuvable."; return r; }

        X509Certificate2? cert = null;
        X509Certificate2Collection? loaded = null;
        try
        {
            var raw = File.ReadAllBytes(path);
            var ext = Path.GetExtension(path).ToLowerInvariant();

            // The container type is picked by file extension only; every other extension goes to
            // the PEM/DER branch.
            if (ext is ".pfx" or ".p12")
            {
                // A null password is passed as an empty string. EphemeralKeySet keeps any private
                // key in memory rather than in the key store.
                loaded = X509CertificateLoader.LoadPkcs12Collection(
                    raw, password ?? "", X509KeyStorageFlags.EphemeralKeySet, null);
                // The certificate that holds a private key is preferred, since a PKCS#12 file may
                // also carry its issuers. Otherwise the first certificate is used.
                cert = loaded.FirstOrDefault(c => c.HasPrivateKey)
                       ?? loaded.FirstOrDefault();
                if (cert == null) { r.Error = "Aucun certificat dans le fichier PKCS#12."; return r; }
            }
            else
            {
                // PEM textuel (-----BEGIN CERTIFICATE-----) ou DER binaire
                string text;
                try { text = Encoding.UTF8.GetString(raw); } catch { text = ""; }
                // Binary DER bytes decoded as UTF-8 do not contain the PEM marker, so they fall
                // through to the DER loader.
                if (text.Contains("BEGIN CERTIFICATE"))
                    cert = X509Certificate2.CreateFromPem(text);
                else
                    cert = X509CertificateLoader.LoadCertificate(raw);
            }

            Build(r, cert);
            // For PKCS#12 files the whole loaded collection is passed as extra certificates, so
            // intermediates shipped in the file can appear in the chain.
            BuildChain(r, cert, loaded);
            r.Ok = true;
            return r;
        }
        catch (CryptographicException ex)
        {
            // A decoding failure on a PKCS#12 file opened without a password is reported as a
            // missing password. Every other decoding failure shows the library message.
            r.Error = password is null && (Path.GetExtension(path).ToLowerInvariant() is ".pfx" or ".p12")
                ? "Le fichier PKCS#12 est protege : renseignez le mot de passe."
                : "Impossible de lire le certificat : " + ex.Message;
            return r;
        }
        catch (Exception ex)
        {
            r.Error = "Erreur : " + ex.Message;
            return r;
        }
        finally
        {
            // The chosen certificate belongs to the loaded collection, so both are released here
            // after all report fields have been copied out as strings.
            cert?.Dispose();
            if (loaded != null) foreach (var c in loaded) c.Dispose();
        }
    }

    /// <summary>
    /// Recupere le certificat servi par host:port (poignee de main TLS),
    /// acceptee meme si invalide afin de permettre l'inspection.
    /// </summary>
    public static async Task<CertReport> InspectEndpointAsync(string host, int port, CancellationToken ct)
    {
        var r = new CertReport();
        if (string.IsNullOrWhiteSpace(host)) { r.Error = "Hote manquant."; return r; }

        X509Certificate2? remote = null;
        try
        {
            using var tcp = new TcpClient();
            // The linked source cancels on the caller's token or after 10 seconds, whichever comes
            // first. The catch below reports either case as a timeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));

            await tcp.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);

            using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            var opts = new SslClientAuthenticationOptions
            {
                TargetHost = host,
                RemoteCertificateValidationCallback = (_, cert, chain, _) =>
                {
                    // The certificate is copied through a DER export so the copy stays usable
                    // after the callback returns.
                    if (cert != null)
                        remote = X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert));
                    // The chain the platform built during the handshake fills r.Chain. BuildChain
                    // is not called for endpoints.
                    if (chain != null)
                        foreach (var e in chain.ChainElements)
                            r.Chain.Add($"{Short(e.Certificate.Subject)}  (exp: {e.Certificate.NotAfter:yyyy-MM-dd})");
                    return true; // on accepte pour inspecter, meme invalide
                }
            };

            await ssl.AuthenticateAsClientAsync(opts, timeout.Token).ConfigureAwait(false);

            r.Protocol = ssl.SslProtocol.ToString();
            // If reading the negotiated cipher suite throws, the report gets an empty string
            // instead of failing.
            try { r.CipherSuite = ssl.NegotiatedCipherSuite.ToString(); }
            catch { r.CipherSuite = ""; }

            // If the callback never ran or received no certificate, the connection still succeeded
            // but the method reports an error.
            if (remote == null) { r.Error = "Aucun certificat serveur recu."; return r; }

            Build(r, remote);
            // Protocol flags are added after Build has already appended its closing "no major
            // risk" flag, so they do not affect that check.
            AnalyzeProtocol(r);
            r.Ok = true;
            return r;
        }
        catch (OperationCanceledException)
        {
            r.Error = $"Delai depasse : impossible de joindre {host}:{port}.";
            return r;
        }
        catch (Exception ex)
        {
            r.Error = "Connexion echouee : " + ex.Message;
            return r;
        }
        finally
        {
            // The copy made in the callback is disposed here, on the error paths as well.
            remote?.Dispose();
        }
    }

    /// <summary>Inspecte un certificat deja charge en memoire (ex : magasin Windows).</summary>
    public static CertReport InspectLoaded(X509Certificate2 cert)
    {
        var r = new CertReport();
        try
        {
            Build(r, cert);
            BuildChain(r, cert, null);
            r.Ok = true;
        }
        catch (Exception ex)
        {
            r.Error = "Erreur : " + ex.Message;
        }
        return r;
    }

    /// <summary>Remplit les champs d'un rapport a partir d'un certificat X.509.</summary>
    private static void Build(CertReport r, X509Certificate2 cert)
    {
        r.Details.Add(new DetailRow { Field = "Sujet (CN)", Value = cert.Subject });
        r.Details.Add(new DetailRow { Field = "Emetteur", Value = cert.Issuer });
        r.Details.Add(new DetailRow { Field = "Valide du", Value = cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss") });
        r.Details.Add(new DetailRow { Field = "Valide au", Value = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss") });
        // The cast truncates toward zero. For example, 10.9 days left gives 10, and an expiry 3.5
        // days ago gives -3, shown as 3 through Math.Abs below.
        var days = (int)(cert.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalDays;
        r.Details.Add(new DetailRow { Field = "Numero de serie", Value = cert.SerialNumber });
        r.Details.Add(new DetailRow { Field = "Version", Value = "v" + cert.Version });
        r.Details.Add(new DetailRow { Field = "Algo de signature", Value = cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value ?? "" });

        var (keyType, keyBits) = KeyInfo(cert);
        r.Details.Add(new DetailRow { Field = "Cle publique", Value = keyBits > 0 ? $"{keyType} {keyBits} bits" : keyType });
        r.Details.Add(new DetailRow { Field = "Empreinte SHA-1", Value = cert.Thumbprint });
        r.Details.Add(new DetailRow { Field = "Empreinte SHA-256", Value = Sha256(cert) });

        var san = ExtValue(cert, "2.5.29.17");   // SubjectAlternativeName
        if (san.Length > 0) r.Details.Add(new DetailRow { Field = "SAN (noms alternatifs)", Value = san });
        var ku = ExtValue(cert, "2.5.29.15");    // KeyUsage
        if (ku.Length > 0) r.Details.Add(new DetailRow { Field = "Key Usage", Value = ku });
        var eku = ExtValue(cert, "2.5.29.37");   // ExtendedKeyUsage
        if (eku.Length > 0) r.Details.Add(new DetailRow { Field = "Extended Key Usage", Value = eku });

        var selfSigned = cert.Subject == cert.Issuer;
        var isCa = IsCa(cert);
        // This is a plain substring test: any "CN=*" in the subject, or any '*' anywhere in the
        // SAN text.
        var wildcard = cert.Subject.Contains("CN=*") || san.Contains('*');
        r.Details.Add(new DetailRow { Field = "Auto-signe", Value = selfSigned ? "oui" : "non" });
        r.Details.Add(new DetailRow { Field = "Autorite (CA)", Value = isCa ? "oui" : "non" });

        // --- Validite ---
        var now = DateTime.UtcNow;
        // The checks run in order (expired, then not yet valid, then valid), so exactly one
        // validity state and at most one validity flag are set.
        if (cert.NotAfter.ToUniversalTime() < now)
        {
            r.ValiditySummary = $"EXPIRE depuis {Math.Abs(days)} jour(s).";
            r.ValidityLevel = FlagLevel.Bad;
            r.Flags.Add(new Flag { Level = FlagLevel.Bad, Text = "Certificat expire." });
        }
        else if (cert.NotBefore.ToUniversalTime() > now)
        {
            r.ValiditySummary = "Pas encore valide (date de debut future).";
            r.ValidityLevel = FlagLevel.Warn;
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "Certificat pas encore valide." });
        }
        else
        {
            r.ValiditySummary = $"Valide encore {days} jour(s).";
            // Thirty days or fewer left gives a Warn. For example, 30 days is Warn and 31 days is
            // Good.
            r.ValidityLevel = days <= 30 ? FlagLevel.Warn : FlagLevel.Good;
            if (days <= 30)
                r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = $"Expire bientot ({days} j) : planifiez le renouvellement." });
        }

        // --- Signaux de risque ---
        var sig = (cert.SignatureAlgorithm.FriendlyName ?? "").ToLowerInvariant();
        // The test matches the lower-cased friendly name, so "sha1RSA" or "md5RSA" trigger it. A
        // certificate with no friendly name never does.
        if (sig.Contains("sha1") || sig.Contains("md5"))
            r.Flags.Add(new Flag { Level = FlagLevel.Bad,
                Text = "Algorithme de signature faible (" + cert.SignatureAlgorithm.FriendlyName + ")." });

        // A key size of 0 means the size is unknown (see KeyInfo), and that case is excluded.
        if (keyType.Contains("RSA", StringComparison.OrdinalIgnoreCase) && keyBits > 0 && keyBits < 2048)
            r.Flags.Add(new Flag { Level = FlagLevel.Bad, Text = $"Cle RSA trop courte ({keyBits} bits, minimum recommande 2048)." });

        if (selfSigned)
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "Certificat auto-signe : non approuve par une autorite publique." });

        // CA certificates are exempt from the SAN warning and from the lifetime warning below.
        if (san.Length == 0 && !isCa)
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "Pas de SAN : les navigateurs modernes exigent des noms dans le SAN." });

        if (wildcard)
            r.Flags.Add(new Flag { Level = FlagLevel.Info, Text = "Certificat wildcard (*.domaine) : couvre tous les sous-domaines." });

        var lifetime = (cert.NotAfter - cert.NotBefore).TotalDays;
        // The lifetime is the full span from NotBefore to NotAfter, not the time remaining. A
        // 1-year certificate (365 days) passes, while a 2-year one (730 days) is flagged.
        if (lifetime > 398 && !isCa)
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = $"Duree de validite longue ({(int)lifetime} j) : au-dela de la limite navigateur (398 j)." });

        // The reassuring Good flag is added only when every earlier flag is Info or there are
        // none. Any validity or risk Warn or Bad suppresses it.
        if (r.Flags.Count == 0 || r.Flags.All(f => f.Level == FlagLevel.Info))
            r.Flags.Add(new Flag { Level = FlagLevel.Good, Text = "Aucun signal de risque majeur detecte." });

        // Export PEM
        try { r.Pem = ExportPem(cert); } catch { r.Pem = ""; }
    }

    /// <summary>Construit la chaine de confiance (nombre de liens + chaine textuelle).</summary>
    private static void BuildChain(CertReport r, X509Certificate2 cert, X509Certificate2Collection? extra)
    {
        try
        {
            using var ch = new X509Chain();
            // Revocation is not checked, which keeps chain building off the network. AllFlags
            // ignores every verification error, so the elements found are listed even when the
            // chain is not trusted.
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            if (extra != null) ch.ChainPolicy.ExtraStore.AddRange(extra);
            // The boolean result is ignored; only the chain elements reached are listed.
            ch.Build(cert);
            foreach (var e in ch.ChainElements)
                r.Chain.Add($"{Short(e.Certificate.Subject)}  (exp: {e.Certificate.NotAfter:yyyy-MM-dd})");
        }
        catch { /* chaine best-effort : un certificat orphelin peut echouer */ }
    }

    /// <summary>Analyse du protocole negocie (mode connexion).</summary>
    private static void AnalyzeProtocol(CertReport r)
    {
        // The text is the SslProtocols name lower-cased, for example "Tls13" becomes "tls13". A
        // name matching none of the tests, such as "None", adds no flag.
        var p = r.Protocol.ToLowerInvariant();
        // Tls10 and Tls11 are matched as substrings of the enum name; TLS 1.0 is named plain Tls,
        // so it is matched whole. Any name containing "ssl" (Ssl2, Ssl3) also counts as obsolete.
        if (p.Contains("tls11") || p.Contains("tls10") || p == "tls" || p.Contains("ssl"))
            r.Flags.Add(new Flag { Level = FlagLevel.Bad, Text = "Protocole obsolete negocie (" + r.Protocol + "). Desactivez < TLS 1.2." });
        else if (p.Contains("tls12"))
            r.Flags.Add(new Flag { Level = FlagLevel.Info, Text = "TLS 1.2 negocie (acceptable ; TLS 1.3 preferable)." });
        else if (p.Contains("tls13"))
            r.Flags.Add(new Flag { Level = FlagLevel.Good, Text = "TLS 1.3 negocie." });
    }

    /// <summary>Renvoie (type de cle, taille en bits) d'un certificat.</summary>
    private static (string type, int bits) KeyInfo(X509Certificate2 cert)
    {
        // RSA
        using (var rsa = cert.GetRSAPublicKey())
        {
            // RSA is tried first, then ECDSA.
            if (rsa != null) return ("RSA", rsa.KeySize);
        }
        // ECDsa
        using (var ec = cert.GetECDsaPublicKey())
        {
            if (ec != null) return ("ECDSA", ec.KeySize);
        }
        // For other key types the OID friendly name is returned with 0 bits. That makes the detail
        // row show the type alone and skips the RSA size check.
        return (cert.PublicKey.Oid.FriendlyName ?? "inconnu", 0);
    }

    /// <summary>Certificat d'autorite (Basic Constraints CA=true).</summary>
    private static bool IsCa(X509Certificate2 cert)
    {
        foreach (var ext in cert.Extensions)
        {
            // Only the first Basic Constraints extension is consulted. Without one, the
            // certificate counts as not a CA.
            if (ext is X509BasicConstraintsExtension bc)
                return bc.CertificateAuthority;
        }
        return false;
    }

    /// <summary>Valeur textuelle d'une extension donnee par son OID.</summary>
    private static string ExtValue(X509Certificate2 cert, string oid)
    {
        foreach (var ext in cert.Extensions)
        {
            // The first extension with the matching OID wins. Format(false) gives single-line
            // text, and an empty string means the extension is absent or could not be formatted.
            if (ext.Oid?.Value == oid)
            {
                try { return ext.Format(false); } catch { return ""; }
            }
        }
        return "";
    }

    /// <summary>Empreinte SHA-256 du DER.</summary>
    private static string Sha256(X509Certificate2 cert)
    {
        var hash = SHA256.HashData(cert.RawData);
        // The digest of the DER encoding is written as uppercase hex with no separators: 64
        // characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>Export PEM (CERTIFICATE) du certificat public.</summary>
    private static string ExportPem(X509Certificate2 cert)
    {
        // InsertLineBreaks wraps the Base64 text every 76 characters.
        var b64 = Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks);
        return "-----BEGIN CERTIFICATE-----\n" + b64 + "\n-----END CERTIFICATE-----";
    }

    /// <summary>Raccourcit un DN en n'en gardant que le CN si present.</summary>
    private static string Short(string dn)
    {
        // The first CN component is returned. For example, "CN=example.org, O=Org" gives
        // "example.org"; with no CN, the full DN is returned unchanged.
        foreach (var part in dn.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return p[3..];
        }
        return dn;
    }
}
