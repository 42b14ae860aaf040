/*
 * Revit entry point for U-shaped winder stair reinforcement; it passes the command data, message
 * and StairRebarType.WinderU to StairRebarCommandHelper.Execute and returns its Result.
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
    /// <summary>Stair rebar — Winder U (compensado en U). Separate command.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdStairRebarWinderU : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => StairRebarCommandHelper.Execute(commandData, ref message, StairRebarType.WinderU);
    }
}
