/*
 * Lists the structural categories the wall cutting operation accepts and gives each a localized
 * label, with a fallback label for any other category. CategoryFilter narrows the work to one
 * category or, when Categoria is null, to all four, and also carries the scope. WallCutReport
 * collects the counts and messages that the operation produces.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using App.Resources;

namespace App.BrickEdges;

/// <summary>Qué categorías entran a la operación.</summary>
public sealed class CategoryFilter
{
    /// <summary>
    /// Categorías estructurales que entran a la operación: vigas, pilares, losas y fundaciones.
    /// </summary>
    public static readonly BuiltInCategory[] Soportadas =
    {
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_StructuralFoundation
    };

    /// <summary>Nombre localizado de una categoría.</summary>
    public static string GetCategoryLabel(BuiltInCategory bic)
        => bic switch
        {
            BuiltInCategory.OST_StructuralFraming => StringTable.GetString759(),
            BuiltInCategory.OST_StructuralColumns => StringTable.GetString760(),
            BuiltInCategory.OST_Floors => StringTable.GetString761(),
            BuiltInCategory.OST_StructuralFoundation => StringTable.GetString762(),
            _ => StringTable.GetString763()
        };

    /// <summary>Null ⇒ todas. Una categoría concreta acota tanto la selección como los muros cortados.</summary>
    public BuiltInCategory? Categoria = null;

    /// <summary>Las categorías a procesar como lista, con null resuelto aquí.</summary>
    public System.Collections.Generic.List<BuiltInCategory> GetSupportedCategories()
        => Categoria.HasValue
            ? new System.Collections.Generic.List<BuiltInCategory> { Categoria.Value }
            : new System.Collections.Generic.List<BuiltInCategory>(Soportadas);

    /// <summary>
    /// Defaults to the whole model.
    /// </summary>
    public CategoryScope Scope = CategoryScope.AllModel;
}

/// <summary>Resultado de la operación.</summary>
public sealed class WallCutReport
{
    /// <summary>
    /// Plain counters that start at zero and are filled in by the operation.
    /// </summary>
    public int WallsProcessed;
    public int WallsCut;
    public int CutsMade;
    public int Unjoined;
    public int Skipped;
    /// <summary>
    /// Both lists are readonly and created once, so callers add to them instead of replacing them.
    /// </summary>
    public readonly List<string> SkipReasons = new();
    public readonly List<string> Warnings = new();
}
