/*
 * Collects the model changes found in one pass: deleted ids, columns read, columns outside every
 * footing, and changed footings. Vacio is true only when all four collections are empty; the
 * collections are created once and have no setters.
 */
using System.Collections.Generic;

namespace RalnoVan.Helpers.ColumnPlacer;

/// <summary>
/// Cambios hechos en el modelo con la cuadrícula ya armada: elementos
/// borrados, columnas leídas, columnas que no caen dentro de ninguna zapata
/// y zapatas modificadas.
/// </summary>
public sealed class CambiosDelModelo
{
    public HashSet<long> Borrados { get; } = new();
    public List<ColumnaLeida> Columnas { get; } = new();
    /// <summary>Columnas que no caen dentro de ninguna zapata armada.</summary>
    public List<long> ColumnasFuera { get; } = new();
    public List<FootingData> Zapatas { get; } = new();

    public bool Vacio => Borrados.Count == 0 && Columnas.Count == 0 && ColumnasFuera.Count == 0
        && Zapatas.Count == 0;
}
