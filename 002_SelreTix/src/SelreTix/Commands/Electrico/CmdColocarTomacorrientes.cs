/*
 * Revit command entry point that forwards to OpenFromUiApp and passes the returned message back to
 * Revit only when it is non-empty.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using SelreTix.Helpers;
using SelreTix.UI.Views;
using SelreTix.Localization;

namespace SelreTix.Commands.Electrico
{
    [Transaction(TransactionMode.Manual)]
    public sealed partial class CmdColocarTomacorrientes : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // An empty message leaves whatever Revit supplied untouched.
            var result = OpenFromUiApp(commandData.Application, out string internalMessage);
            if (!string.IsNullOrEmpty(internalMessage)) message = internalMessage;
            return result;
        }

        /// <summary>
        /// Tras comprobar el servicio y el documento, toma el ambiente seleccionado (o lo pide) y
        /// abre la ventana de tomacorrientes sobre él.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }
                var uiDoc = uiApp.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (uiDoc is null || doc is null)
                {
                    Log.Warn("CmdColocarTomacorrientes: no hay documento activo");
                    return Result.Cancelled;
                }
                var ambiente = uiDoc.Selection.GetElementIds().Select(doc.GetElement).OfType<Room>().FirstOrDefault()
                    ?? doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, new FiltroAmbiente(), Lang.Get("Tom_PideAmbiente")).ElementId) as Room;
                if (ambiente is null) return Result.Cancelled;

                Log.Info("CmdColocarTomacorrientes: abriendo ventana");
                VentanaRevit.Mostrar(new ColocarTomacorrientesWindow(uiApp, ambiente));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdColocarTomacorrientes failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>Filtro que solo deja elegir ambientes.</summary>
    public sealed class FiltroAmbiente : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is Room;

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
