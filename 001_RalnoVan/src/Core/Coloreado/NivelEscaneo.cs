namespace RalnoVan;

/// <summary>
/// Hasta dónde rehace la lista un escaneo: Todo (categorías, parámetros y valores),
/// Parametros (parámetros y valores de la categoría) o Valores (solo los grupos).
/// </summary>
public enum NivelEscaneo
{
    Todo,
    Parametros,
    Valores
}
