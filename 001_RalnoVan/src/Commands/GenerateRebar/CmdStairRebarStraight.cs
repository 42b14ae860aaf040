/*
 * Revit entry point for straight stair reinforcement; it passes the command data, the message and
 * StairRebarType.Straight to StairRebarCommandHelper.Execute and returns its Result unchanged.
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
    /// <summary>Stair rebar — Straight (recto). Separate single-purpose command.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdStairRebarStraight : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return StairRebarCommandHelper.Execute(commandData, ref message, StairRebarType.Straight);
        }
    }
}
