namespace RalnoVan.Core.Coloreado;

/// <summary>Elementos que entran en el escaneo.</summary>
public enum AlcanceColoreado
{
    VistaActiva,
    Modelo,
    Seleccion
}
