/*
 * Revit entry point for the centre-only spiral stair variant; it passes the command data, the
 * message and StairRebarType.SpiralCenter to StairRebarCommandHelper.Execute and returns its
 * Result unchanged.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>Stair rebar — Spiral center only (tramo recto lleno + eje y tapas). Sin fleje transversal.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdStairRebarSpiralCenter : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => StairRebarCommandHelper.Execute(commandData, ref message, StairRebarType.SpiralCenter);
    }
}
