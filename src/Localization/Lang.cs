namespace CertGUARD.Localization;

/// <summary>Langues disponibles.</summary>
public enum Lang { Fr, En }
