/*
 * Lists the Revit categories offered when an imported model becomes a family, each pairing a
 * localized label with a BuiltInCategory and the metric family template to start from.
 */
using Autodesk.Revit.DB;
using MelmeBex.Localization;

namespace MelmeBex.Models.Skp;

public class SkpFamilyCategoryItem
{
    public string Display { get; set; } = "";
    public BuiltInCategory Category { get; set; }
    /// <summary>
    /// Falls back to the generic model template for items built outside All.
    /// </summary>
    public string TemplateName { get; set; } = "Metric Generic Model.rft";

    /// <summary>
    /// Builds a new list on every call, looking each label up through Lang.Get at that moment.
    /// </summary>
    public static System.Collections.Generic.IList<SkpFamilyCategoryItem> All() =>
    [
        new() { Display = Lang.Get("Skp_Cat_Generico"), Category = BuiltInCategory.OST_GenericModel, TemplateName = "Metric Generic Model.rft" },
        new() { Display = Lang.Get("Skp_Cat_Mobiliario"), Category = BuiltInCategory.OST_Furniture, TemplateName = "Metric Furniture.rft" },
        new() { Display = Lang.Get("Skp_Cat_Iluminacion"), Category = BuiltInCategory.OST_LightingFixtures, TemplateName = "Metric Lighting Fixture.rft" },
        new() { Display = Lang.Get("Skp_Cat_Vegetacion"), Category = BuiltInCategory.OST_Planting, TemplateName = "Metric Planting.rft" },
        new() { Display = Lang.Get("Skp_Cat_Entorno"), Category = BuiltInCategory.OST_Entourage, TemplateName = "Metric Entourage.rft" },
    ];
}
