/*
 * Holds one distribution of plan grid axes among sectors: each axis id maps to a sector name,
 * alongside the sector list, an unplaced count and column and row strings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelmeBex.Services.Sectorizar;

/// <summary>
/// Reparto de los ejes de la planta entre los sectores.
/// </summary>
public sealed class PlanEjes
{
    public Dictionary<ElementId, string> Asignacion { get; } = [];
    public int SinUbicacion { get; set; }
    public List<string> Sectores { get; set; } = [];
    public string Columnas { get; set; } = string.Empty;
    public string Filas { get; set; } = string.Empty;
}
