namespace ContractDocuments;

/// <summary>The add-in's colour theme, which ThemeService follows from the host's.</summary>
public enum AppTheme
{
    Light,
    Dark
}
