/*
 * Maps tagging disciplines to model categories, and each model category to a localization key and
 * a tag category. A discipline name selects model categories from a master table. Each model
 * category then leads to its language key and, through a second table, to a tag category returned
 * as a long id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Localization;

namespace MelmeBex.Commands.Etiquetar;

/// <summary>
/// Master lists each model category once, with its language key and the disciplines it belongs to.
/// A category can belong to several disciplines: walls and floors appear under both Estructuras and
/// Arquitectura. Master and Etiqueta cover the same twenty model categories.
/// </summary>
public static class TagDisciplines
{
    // (BuiltInCategory del modelo, clave de idioma, disciplinas)
    static readonly (BuiltInCategory Modelo, string Clave, string[] Discs)[] Master = new[] 
    {
        // Arquitectura / Estructuras
        (BuiltInCategory.OST_Walls, "Etiq_Cat_Walls", new[] { "Estructuras", "Arquitectura" }), 
        (BuiltInCategory.OST_StructuralColumns, "Etiq_Cat_StructColumns", new[] { "Estructuras" }), 
        (BuiltInCategory.OST_StructuralFraming, "Etiq_Cat_StructFraming", new[] { "Estructuras" }), 
        (BuiltInCategory.OST_StructuralFoundation, "Etiq_Cat_StructFoundation", new[] { "Estructuras" }), 
        (BuiltInCategory.OST_Floors, "Etiq_Cat_Floors", new[] { "Estructuras", "Arquitectura" }), 
        (BuiltInCategory.OST_Columns, "Etiq_Cat_Columns", new[] { "Arquitectura" }), 
        (BuiltInCategory.OST_Doors, "Etiq_Cat_Doors", new[] { "Arquitectura" }), 
        (BuiltInCategory.OST_Windows, "Etiq_Cat_Windows", new[] { "Arquitectura" }), 
        (BuiltInCategory.OST_Rooms, "Etiq_Cat_Rooms", new[] { "Arquitectura" }), 
        (BuiltInCategory.OST_Stairs, "Etiq_Cat_Stairs", new[] { "Arquitectura" }), 
        // Eléctricas
        (BuiltInCategory.OST_ElectricalEquipment, "Etiq_Cat_ElecEquip", new[] { "Electricas" }), 
        (BuiltInCategory.OST_ElectricalFixtures, "Etiq_Cat_ElecFixtures", new[] { "Electricas" }),
        (BuiltInCategory.OST_LightingFixtures, "Etiq_Cat_Lighting", new[] { "Electricas" }), 
        (BuiltInCategory.OST_CableTray, "Etiq_Cat_CableTray", new[] { "Electricas" }), 
        (BuiltInCategory.OST_Conduit, "Etiq_Cat_Conduit", new[] { "Electricas" }), 
        // Sanitarias
        (BuiltInCategory.OST_PlumbingFixtures, "Etiq_Cat_Plumbing", new[] { "Sanitarias" }), 
        (BuiltInCategory.OST_PipeCurves, "Etiq_Cat_Pipes", new[] { "Sanitarias" }), 
        (BuiltInCategory.OST_PipeAccessory, "Etiq_Cat_PipeAccessory", new[] { "Sanitarias" }),
        (BuiltInCategory.OST_MechanicalEquipment, "Etiq_Cat_MechEquip", new[] { "Sanitarias" }), 
        (BuiltInCategory.OST_DuctCurves, "Etiq_Cat_Ducts", new[] { "Sanitarias" }),
    };

    /// <summary>
    /// Matching ignores case, and categories come back in Master order; for example "electricas"
    /// gives electrical equipment, electrical fixtures, lighting fixtures, cable tray and conduit.
    /// An unknown or null discipline gives an empty list, and each call builds a new list.
    /// </summary>
    public static IReadOnlyList<BuiltInCategory> CategoriesFor(string disc) => Master.Where(m => m.Discs.Any(g => g.Equals(disc, StringComparison.OrdinalIgnoreCase))).Select(m => m.Modelo).ToList();
    /// <summary>
    /// A linear scan that returns the key of the first matching entry, or null for a category not
    /// in Master, such as a tag category.
    /// </summary>
    public static string LangKeyFor(BuiltInCategory bic) { foreach (var m in Master) if (m.Modelo == bic) return m.Clave; return null; }

    /// <summary>
    /// Model category to tag category; OST_Columns and OST_StructuralColumns both map to
    /// OST_StructuralColumnTags. TagCategoryFor casts the given id to BuiltInCategory and returns
    /// the tag category as a long, or 0 when the id is not a key here. For example, the id of
    /// OST_Doors yields the id of OST_DoorTags.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<BuiltInCategory, BuiltInCategory> Etiqueta = new()
    {
        [BuiltInCategory.OST_Walls] = BuiltInCategory.OST_WallTags,
        [BuiltInCategory.OST_StructuralColumns] = BuiltInCategory.OST_StructuralColumnTags,
        [BuiltInCategory.OST_StructuralFraming] = BuiltInCategory.OST_StructuralFramingTags,
        [BuiltInCategory.OST_StructuralFoundation] = BuiltInCategory.OST_StructuralFoundationTags,
        [BuiltInCategory.OST_Floors] = BuiltInCategory.OST_FloorTags,
        [BuiltInCategory.OST_Columns] = BuiltInCategory.OST_StructuralColumnTags,
        [BuiltInCategory.OST_Doors] = BuiltInCategory.OST_DoorTags,
        [BuiltInCategory.OST_Windows] = BuiltInCategory.OST_WindowTags,
        [BuiltInCategory.OST_Rooms] = BuiltInCategory.OST_RoomTags,
        [BuiltInCategory.OST_Stairs] = BuiltInCategory.OST_StairsTags,
        [BuiltInCategory.OST_ElectricalEquipment] = BuiltInCategory.OST_ElectricalEquipmentTags,
        [BuiltInCategory.OST_ElectricalFixtures] = BuiltInCategory.OST_ElectricalFixtureTags,
        [BuiltInCategory.OST_LightingFixtures] = BuiltInCategory.OST_LightingFixtureTags,
        [BuiltInCategory.OST_CableTray] = BuiltInCategory.OST_CableTrayTags,
        [BuiltInCategory.OST_Conduit] = BuiltInCategory.OST_ConduitTags,
        [BuiltInCategory.OST_PlumbingFixtures] = BuiltInCategory.OST_PlumbingFixtureTags,
        [BuiltInCategory.OST_PipeCurves] = BuiltInCategory.OST_PipeTags,
        [BuiltInCategory.OST_PipeAccessory] = BuiltInCategory.OST_PipeAccessoryTags,
        [BuiltInCategory.OST_MechanicalEquipment] = BuiltInCategory.OST_MechanicalEquipmentTags,
        [BuiltInCategory.OST_DuctCurves] = BuiltInCategory.OST_DuctTags,
    };
    // CategoryId.IntegerValue se lee siempre en long
    public static long TagCategoryFor(long modelCategoryId) => Etiqueta.TryGetValue((BuiltInCategory)modelCategoryId, out var t) ? (long)t : 0;
}
