/*
 * Revit entry point for ramp reinforcement; it forwards the command data and message to
 * RampRebarCommandHelper.Execute and returns its Result unchanged.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Handlers;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdRampRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => RampRebarCommandHelper.Execute(commandData, ref message);
    }
}
