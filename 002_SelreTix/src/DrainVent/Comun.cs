/*
 * Sources quoted beside the vent distance tables.
 */
namespace DrainVent;

internal static class Comun
{
    /// <summary>Tabla peruana de distancias del sifón al venteo.</summary>
    public const string COLUMNA_PERU = "RNE IS.010";

    /// <summary>Tabla 906.1 del International Plumbing Code (distancia máxima del sifón al venteo).</summary>
    public const string COLUMNA_IPC = "IPC 906.1";
}
