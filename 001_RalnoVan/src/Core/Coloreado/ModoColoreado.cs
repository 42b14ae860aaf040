namespace RalnoVan.Core.Coloreado;

/// <summary>Cómo se pinta: sobrescritura por elemento o un filtro de vista por grupo.</summary>
public enum ModoColoreado
{
    Elementos,
    Filtros
}
