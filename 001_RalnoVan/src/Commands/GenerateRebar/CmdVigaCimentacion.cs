/*
 * Foundation-beam command that hands the whole flow to CmdBeamRebar.Abrir, typed with
 * VigaCimentacionConfig. It passes a foundation-beam selection filter, the localization keys for
 * the selection prompt and the transaction, and its own name.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Models;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Comando "Viga de cimentación": selección previa de vigas de cimentación con
    /// <see cref="FoundationBeamSelectionFilter"/>; el resto del flujo lo lleva <c>CmdBeamRebar.Abrir</c>.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdVigaCimentacion : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result resultado = CmdBeamRebar.Abrir<VigaCimentacionConfig>(
                commandData.Application, new FoundationBeamSelectionFilter(),
                "Vci_SelBeams", "Tx_VigaCimentacion", nameof(CmdVigaCimentacion), out string error);

            // The error text replaces message only when it is non-empty, so otherwise message is
            // left as Revit passed it.
            if (!string.IsNullOrEmpty(error)) message = error;
            return resultado;
        }
    }
}
