/*
 * BvbsScope and NumberingScope have the same members as BbsScope but are distinct types, so
 * converting between them needs a cast. NumberingSort offers four sort keys, with ByDiameter
 * first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Services;

#nullable enable
namespace RalnoVan.Models
{
    public enum BvbsScope
    {
        ActiveView,
        WholeModel,
        Selection
    }

    public enum NumberingScope
    {
        ActiveView,
        WholeModel,
        Selection
    }

    public enum NumberingSort
    {
        ByDiameter,
        ByLength,
        ByHost,
        ByShape
    }
}
