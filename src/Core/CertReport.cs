namespace CertGUARD.Core;

/// <summary>Fiche d'analyse d'un certificat (details, validite, signaux, chaine, PEM).</summary>
public sealed class CertReport
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<DetailRow> Details { get; } = new();
    public List<Flag> Flags { get; } = new();
    public List<string> Chain { get; } = new();
    public string ValiditySummary { get; set; } = "";
    public FlagLevel ValidityLevel { get; set; }
    public string Protocol { get; set; } = "";
    public string CipherSuite { get; set; } = "";
    public string Pem { get; set; } = "";
}

/// <summary>Ligne de detail (champ / valeur) de la fiche.</summary>
public sealed class DetailRow
{
    public string Field { get; init; } = "";
    public string Value { get; init; } = "";
}

/// <summary>Signal de risque avec son niveau.</summary>
public sealed class Flag
{
    public FlagLevel Level { get; init; }
    public string Text { get; init; } = "";
}
