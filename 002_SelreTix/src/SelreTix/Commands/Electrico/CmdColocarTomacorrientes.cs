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

        /// <summary>Abre la ventana de tomacorrientes sobre el ambiente seleccionado o pedido.</summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => FiltroAmbiente.AbrirSobreAmbiente(uiApp, "CmdColocarTomacorrientes", Lang.Get("Tom_PideAmbiente"),
                ambiente => new ColocarTomacorrientesWindow(uiApp, ambiente), out message);
    }

    /// <summary>Filtro que solo deja elegir ambientes.</summary>
    public sealed class FiltroAmbiente : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is Room;

        public bool AllowReference(Reference reference, XYZ position) => false;

        /// <summary>
        /// El flujo de los comandos que trabajan sobre un ambiente: servicio activo, documento
        /// abierto, el ambiente seleccionado (o, si no hay, pedido) y la ventana abierta sobre él.
        /// </summary>
        internal static Result AbrirSobreAmbiente(UIApplication uiApp, string comando, string pide, Func<Room, System.Windows.Window> ventana, out string message)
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
                    Log.Warn(comando + ": no hay documento activo");
                    return Result.Cancelled;
                }
                var ambiente = uiDoc.Selection.GetElementIds().Select(doc.GetElement).OfType<Room>().FirstOrDefault()
                    ?? doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, new FiltroAmbiente(), pide).ElementId) as Room;
                if (ambiente is null) return Result.Cancelled;

                Log.Info(comando + ": abriendo ventana");
                VentanaRevit.Mostrar(ventana(ambiente));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error(comando + " failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
