using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RebarPlacement;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Generate beam rebar on selected structural framing.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdBeamRebar : IExternalCommand
    {
        /// <summary>
        /// Returns Succeeded even when some elements fail; failures are only counted and written to
        /// the log.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result resultado = OpenFromUiApp(commandData.Application, out string error);
            if (!string.IsNullOrEmpty(error)) message = error;
            return resultado;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => Abrir<BeamRebarConfig>(uiApp, new BeamSelectionFilter(), "Sel_Beams", "Tx_BeamRebar", nameof(CmdBeamRebar), out message);

        /// <summary>
        /// The whole beam flow for a beam settings class (CmdColumnRebar.Abrir with the beam
        /// window, validation and generator). <paramref name="error"/> carries the exception text
        /// when the command fails.
        /// </summary>
        internal static Result Abrir<TCfg>(UIApplication uiApp, ISelectionFilter filtro, string claveSeleccion,
            string claveTransaccion, string nombre, out string error) where TCfg : BeamRebarConfig, new()
            => CmdColumnRebar.Abrir<TCfg>(uiApp, filtro, claveSeleccion, claveTransaccion, nombre,
                (c, tipos, formas, nombres) => DialogExtensions.ShowDialogSafe(new BeamRebarWindow(c, tipos, formas, nombres)),
                RebarConfigValidator.ValidateBeam, doc => new BeamRebarGenerator(doc).PlaceBeamRebar, out error);
    }
}
