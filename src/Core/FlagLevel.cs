namespace CertGUARD.Core;

/// <summary>Couleur/niveau d'un signal (pastille dans la fiche).</summary>
public enum FlagLevel { Info, Warn, Bad, Good }
