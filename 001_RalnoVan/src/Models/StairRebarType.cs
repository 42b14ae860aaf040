/*
 * StairRebarType has five members, valued 0 (Straight) to 4 (SpiralCenter); Straight is the zero
 * value and so the default.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Services;
using RalnoVan.Localization;

#nullable enable
namespace RalnoVan.Models
{
    public enum StairRebarType
    {
        Straight,

        WinderU,

        WinderL,

        SpiralFull,

        SpiralCenter,
    }
}
