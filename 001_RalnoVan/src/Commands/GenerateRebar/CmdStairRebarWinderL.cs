/*
 * Revit entry point for L-shaped winder stair reinforcement; it passes the command data, message
 * and StairRebarType.WinderL to StairRebarCommandHelper.Execute and returns its Result.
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
    /// <summary>Stair rebar — Winder L (compensado en L). Separate command.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdStairRebarWinderL : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => StairRebarCommandHelper.Execute(commandData, ref message, StairRebarType.WinderL);
    }
}
