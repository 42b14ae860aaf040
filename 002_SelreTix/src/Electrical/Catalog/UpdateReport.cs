/*
 * Counts the outcome of a parameter write as written, unchanged and failed totals, plus an error
 * list that is created once and cannot be reassigned.
 */
namespace Electrical.Catalog;

using System.Collections.Generic;

/// <summary>
/// Resumen de una escritura de parámetros: escritos, sin cambio, fallidos y errores.
/// </summary>
public sealed class UpdateReport
{
    public int Escritos { get; set; }
    public int SinCambio { get; set; }
    public int Fallidos { get; set; }
    public List<string> Errores { get; } = new();
}
