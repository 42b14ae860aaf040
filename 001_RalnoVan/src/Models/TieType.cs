/*
 * TieType has ClosedStirrup as its zero value and default; the other three members are named by
 * the number pairs 135_135, 135_90 and 90_90.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Helpers.ColumnPlacer;
using RalnoVan.Localization;

#nullable enable
namespace RalnoVan.Models
{
    public enum TieType
    {
        ClosedStirrup,

        Tie135_135,

        Tie135_90,

        Tie90_90,
    }
}
