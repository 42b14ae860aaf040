namespace RalnoVan.UI.Views;

/// <summary>Gamas de color del Colorizador.</summary>
public enum PaletaColores
{
    Vivos,
    Suaves,
    Degradado
}
