/*
 * Describes a proposed parameter change on one Revit element. Cambia compares the current and new
 * text ordinally, so "A" versus "a" counts as a change, and Pisa adds the condition that the
 * current value is not blank.
 */
namespace Electrical.Catalog;

using System;
using Autodesk.Revit.DB;
using App.Text;

/// <summary>
/// Cambio propuesto de un parámetro en un elemento: valor actual frente a valor nuevo.
/// </summary>
public sealed class ParameterUpdate
{
    /// <summary>
    /// Holds the invalid element id until a target is assigned.
    /// </summary>
    public ElementId TargetId { get; set; } = ElementId.InvalidElementId;
    public string Nombre { get; set; } = StringTable.GetString56();
    public string Categoria { get; set; } = StringTable.GetString56();
    public string Nivel { get; set; } = StringTable.GetString56();
    public string Actual { get; set; } = StringTable.GetString56();
    public string Nuevo { get; set; } = StringTable.GetString56();

    /// <summary>El valor nuevo difiere del actual.</summary>
    public bool Cambia => !string.Equals(Actual, Nuevo, StringComparison.Ordinal);

    /// <summary>El cambio sobrescribe un valor existente no vacío.</summary>
    public bool Pisa => Cambia && !string.IsNullOrWhiteSpace(Actual);
}
