/*
 * IrregularBarMode is Automatic or Manual, with Automatic as the default. FootingLayer names four
 * layers, bottom and top, each with a Long and a Short member.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;

#nullable enable
namespace RalnoVan.Models
{
    public enum IrregularBarMode
    {
        Automatic,

        Manual
    }

    public enum FootingLayer
    {
        BottomLong,

        BottomShort,

        TopLong,

        TopShort
    }
}
