/*
 * Lets the user choose existing pipes, ducts, conduits or cable trays and opens
 * RecortarTubosWindow on them. OpenFromUiApp checks the service and the document, takes ids from
 * Elegidos, and turns them into pieces with ConduitReader.ReadConduits before showing the window.
 * An empty result at either stage ends as Cancelled. FiltroTuboCortable is the filter for the
 * fallback pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using App.Layout;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SelreTix.Helpers;
using SelreTix.UI.Views;

namespace SelreTix.Commands.Electrico
{
    /// <summary>
    /// Filtro que solo deja pasar tubos que se puedan recortar.
    /// </summary>
    public sealed partial class FiltroTuboCortable : ISelectionFilter
    {
        /// <summary>
        /// Six categories: pipe, duct, conduit and cable tray curves, plus flexible pipe and
        /// flexible duct curves.
        /// </summary>
        private static readonly BuiltInCategory[] Admitidas =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FlexDuctCurves
        };

        public bool AllowElement(Element elem) =>
            elem?.Category != null && Array.IndexOf(Admitidas, (BuiltInCategory)elem.Category.Id.IntegerValue) >= 0;

        /// <summary>
        /// Always false, so this filter never accepts a sub-element reference.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Recorta tuberías y charolas existentes.
    ///
    /// Lo que se elige sale de la selección que ya tengas; si de ahí no sale
    /// nada, se pide de lo que se puede.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed partial class CmdRecortarTubos : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out string internalMessage);
            if (!string.IsNullOrEmpty(internalMessage)) message = internalMessage;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                var uiDoc = uiApp.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (uiDoc is null || doc is null)
                {
                    Log.Warn("CmdRecortarTubos: no hay documento activo");
                    return Result.Cancelled;
                }

                var ids = Elegidos(uiDoc, doc);
                // No ids means nothing was chosen, and the command ends without a message.
                if (ids.Count == 0)
                    return Result.Cancelled;

                var piezas = ConduitReader.ReadConduits(doc, ids);
                // Having ids is not enough: when ReadConduits returns no piece for them, the user
                // is told and the command cancels.
                if (piezas.Count == 0)
                {
                    VentanaRevit.Preguntar(
                        Localization.Lang.Get("Rec_Title"), Localization.Lang.Get("Rec_NadaElegido"));
                    return Result.Cancelled;
                }

                Log.Info($"CmdRecortarTubos: {piezas.Count} tubos elegidos");
                // The window receives the pieces already read, not the raw ids.
                var window = new RecortarTubosWindow(uiApp, doc, piezas);
                VentanaRevit.Mostrar(window);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdRecortarTubos failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Los tubos recortables de la selección actual de Revit.</summary>
        private static List<ElementId> DeLaSeleccion(UIDocument uiDoc, Document doc)
        {
            var filtro = new FiltroTuboCortable();
            return uiDoc.Selection.GetElementIds().Where(id => filtro.AllowElement(doc.GetElement(id))).ToList();
        }

        /// <summary>Lo ya elegido si sirve, y si no se pide.</summary>
        private static List<ElementId> Elegidos(UIDocument uiDoc, Document doc)
        {
            var yaElegidos = DeLaSeleccion(uiDoc, doc);
            if (yaElegidos.Count > 0)
                return yaElegidos;

            var refs = uiDoc.Selection.PickObjects(
                ObjectType.Element, new FiltroTuboCortable(), Localization.Lang.Get("Rec_PideTubos"));
            // A null result becomes an empty list, which OpenFromUiApp treats as nothing chosen.
            return refs is null ? new List<ElementId>() : refs.Select(r => r.ElementId).ToList();
        }
    }
}
