using System.Security.Cryptography.X509Certificates;

namespace CertGUARD.Core;

/// <summary>Element d'un magasin Windows (catalogue des certificats installes).</summary>
public sealed class StoreCertItem
{
    /// <summary>
    /// Each item keeps the certificate object taken from the store so it can be inspected later;
    /// the item's holder owns it after Read returns.
    /// </summary>
    public X509Certificate2 Certificate { get; init; } = null!;
    public string Subject { get; init; } = "";
    public string Issuer { get; init; } = "";
    public string Expiry { get; init; } = "";
    public string Thumbprint { get; init; } = "";
}

/// <summary>
/// Acces lecture seule aux magasins de certificats Windows
/// (utilisateur courant et ordinateur local). Aucun ajout/suppression :
/// l'outil reste un inspecteur, pas un gestionnaire.
/// </summary>
public static class CertStore
{
    /// <summary>Emplacements proposes a la navigation.</summary>
    public static IReadOnlyList<(StoreLocation loc, string label)> Locations => new[]
    {
        (StoreLocation.CurrentUser,  "Utilisateur courant"),
        (StoreLocation.LocalMachine, "Ordinateur local"),
    };

    /// <summary>Magasins standards (lecture seule suffisante pour l'inspection).</summary>
    public static IReadOnlyList<(StoreName name, string label)> StoreNames => new[]
    {
        (StoreName.My,                   "Personnel (My)"),
        (StoreName.Root,                 "Autorites racines de confiance (Root)"),
        (StoreName.CertificateAuthority, "Autorites intermediaires (CA)"),
        (StoreName.TrustedPublisher,     "Editeurs approuves"),
        (StoreName.AuthRoot,             "Racines tierces (AuthRoot)"),
    };

    /// <summary>Liste les certificats d'un magasin (lecture seule, tries par expiration).</summary>
    public static List<StoreCertItem> Read(StoreLocation location, StoreName name)
    {
        var list = new List<StoreCertItem>();
        using var store = new X509Store(name, location);
        // OpenExistingOnly makes opening a store that does not exist throw instead of creating it.
        // ReadOnly means no change to the store is possible.
        store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);
        // The list is sorted by expiry date, soonest first, so certificates close to expiring
        // appear at the top.
        foreach (var c in store.Certificates.OrderBy(c => c.NotAfter))
        {
            // Subject and Issuer are shortened to their CN for the list, while the full DN stays
            // available through Certificate.
            list.Add(new StoreCertItem
            {
                Subject = Short(c.Subject),
                Issuer = Short(c.Issuer),
                Expiry = c.NotAfter.ToString("yyyy-MM-dd"),
                Thumbprint = c.Thumbprint,
                Certificate = c
            });
        }
        return list;
    }

    /// <summary>Detail complet d'un certificat du magasin (analyse locale, sans reseau).</summary>
    public static CertReport Inspect(X509Certificate2 cert) => CertInspector.InspectLoaded(cert);

    /// <summary>Raccourcit un DN en n'en gardant que le CN si present.</summary>
    private static string Short(string dn)
    {
        // This duplicates CertInspector.Short: the first CN value, or the whole DN when there is
        // no CN.
        foreach (var part in dn.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return p[3..];
        }
        return dn;
    }
}
