/*
 * Opens the SAP2000 variant of the structural bridge window, sharing PuenteCsi.Abrir with the
 * ETABS command so each product keeps its own window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using ContractDocuments;
using MelmeBex.Commands.RevitETABS;
using MelmeBex.Localization;
using MelmeBex.Services.RevitETABS;

namespace MelmeBex.Commands.RevitSAP2000;

/// <summary>
/// Comando para abrir la ventanita del puente a SAP2000.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class PushButton : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
        {
            var result = OpenFromUiApp(commandData.Application, out var failureMessage);
            if (!string.IsNullOrEmpty(failureMessage))
            {
                message = failureMessage;
            }
            return result;
        }
    }

    /// <summary>
    /// Passing CsiProducto.SAP2000 selects this product's dictionary slot and its window title.
    /// </summary>
    public static Result OpenFromUiApp(UIApplication uiApp, out string message) => PuenteCsi.Abrir(uiApp, CsiProducto.SAP2000, out message);
}
