/*
 * Picks a viewport placed on a sheet, asks the splitter to prepare and check its placement data,
 * then gets the number of parts and the orientation from a dialog. It collects the cut coordinates
 * by point picking on the sheet and passes them to ViewportSplitter.SplitViewport. Finally it
 * selects the viewports that come back. Cancelling any pick ends the command as Cancelled, and any
 * other exception is shown to the user and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using App.BrickEdges;
using ContractDocuments;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Parte la ventana de una vista colocada en una hoja en varias ventanas.
    ///
    /// Flujo: se elige la ventana, en el dialogo se indican las partes y la
    /// orientacion, y se marcan los puntos de corte uno a uno; al final
    /// quedan seleccionadas las ventanas creadas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdDividirVista : IExternalCommand
    {
        /// <inheritdoc/>
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // If the service is still inactive after the portal closes, the command stops before
            // it reads the document.
            if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
            // The title is read before the try so that the catch block can use it too.
            string titulo = Lang.Get("DV_Title");

            try
            {
                UIApplication app = commandData.Application;
                UIDocument uiDoc  = app.ActiveUIDocument;
                Document doc      = uiDoc?.Document;
                if (uiDoc == null || doc == null)
                {
                    Diagnostics2.Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"), null);
                    return Result.Cancelled;
                }

                // ---- 1. La ventana --------------------------------------
                Viewport ventana = VentanaElegida(uiDoc, doc, titulo);
                // Null means a warning was already shown, or the picked element was not a
                // viewport.
                if (ventana == null) return Result.Cancelled;

                // ---- 2. Los datos de su vista, saneados -----------------
                string motivo;
                ViewportPlacement datos;
                // A refusal comes back as a localization key and success as null. If there is no
                // key but the data is also null, the generic DV_NoAdmitida message is used.
                motivo = ViewportSplitter.TryPrepareSplit(doc, ventana, out datos);
                if (motivo != null || datos == null)
                {
                    Diagnostics2.Dialogs.Show(titulo, Lang.Get(motivo ?? "DV_NoAdmitida"), Diagnostics2.Dialogs.MessageIcon.Warning);
                    return Result.Cancelled;
                }

                // ---- 3. Partes y orientacion ----------------------------
                var ventanaUI = new DividirVistaWindow(datos.Vista.Name);
                // The dialog is owned by Revit's main window only when that window has a handle.
                var owner = app.MainWindowHandle;
                if (owner != System.IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(ventanaUI) { Owner = owner };
                if (ventanaUI.ShowDialog() != true) return Result.Cancelled;

                // ---- 4. Los cortes --------------------------------------
                uiDoc.Selection.SetElementIds(new[] { ventana.Id });
                // The viewport was selected just before this call, so it stays selected while the
                // cuts are picked. Pressing Escape during a pick throws
                // OperationCanceledException, which Execute turns into Cancelled.
                List<double> cortes = PedirCortes(uiDoc, datos, ventanaUI.Partes, ventanaUI.Orientacion);

                // ---- 5. Las ventanas ------------------------------------
                ViewportElementIds r;
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                    r = ViewportSplitter.SplitViewport(doc, datos, cortes, ventanaUI.Orientacion, Lang.Get("DV_Parte"));

                // The new viewports replace the selection, and their count goes into the DV_Listo
                // message.
                uiDoc.Selection.SetElementIds(r.Ventanas);
                Diagnostics2.Dialogs.Show(titulo, string.Format(Lang.Get("DV_Listo"), r.Ventanas.Count), Diagnostics2.Dialogs.MessageIcon.Info);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (System.Exception ex)
            {
                Diagnostics2.Dialogs.Show(titulo, string.Format(Lang.Get("DV_Error"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
                Diagnostics2.ErrorLogger.Log("Utilidades", "CmdDividirVista.Execute", ex.Message, ex);
                return Result.Cancelled;
            }
        }

        /// <summary>
        /// La ventana a partir. Desde una vista, la ventana que la coloca en
        /// una hoja, y se pasa a esa hoja; desde una hoja, la ventana
        /// seleccionada (o la de una vista seleccionada), o la que se marque.
        /// </summary>
        private static Viewport VentanaElegida(UIDocument uiDoc, Document doc, string titulo)
        {
            // The kind of active view decides where the viewport comes from.
            View vista = doc.ActiveView;

            // Desde una vista que no es hoja: su ventana, y se abre su hoja.
            if (!(vista is ViewSheet hoja))
            {
                // Passing a null sheet id makes VentanaDe accept the view's viewport on any sheet.
                Viewport porVista = vista == null ? null : VentanaDe(doc, vista.Id, null);
                ViewSheet plano = porVista == null ? null : doc.GetElement(porVista.SheetId) as ViewSheet;
                if (porVista == null || plano == null)
                {
                    Diagnostics2.Dialogs.Show(titulo, Lang.Get("DV_NoSheet"), Diagnostics2.Dialogs.MessageIcon.Warning);
                    return null;
                }
                // The sheet becomes the active view, so the later point picks happen on it.
                uiDoc.ActiveView = plano;
                return porVista;
            }

            // Una seleccion previa, por si acaso.
            foreach (var id in uiDoc.Selection.GetElementIds())
            {
                var elem = doc.GetElement(id);
                // The first selected element that qualifies wins. Viewports on other sheets are
                // skipped.
                if (elem is Viewport directa && directa.SheetId == hoja.Id) return directa;
                if (elem is View otra && VentanaDe(doc, otra.Id, hoja.Id) is Viewport v) return v;
            }

            // FiltroVentana lets only viewports be picked.
            Reference r = uiDoc.Selection.PickObject(
                Autodesk.Revit.UI.Selection.ObjectType.Element, new FiltroVentana(),
                Lang.Get("DV_PickViewport"));
            return doc.GetElement(r) as Viewport;
        }

        /// <summary>
        /// Scans every viewport in the document and returns the first whose view matches and, when
        /// planoId is given, whose sheet matches too.
        /// </summary>
        private static Viewport VentanaDe(Document doc, ElementId vistaId, ElementId planoId)
            => new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .FirstOrDefault(v => v.ViewId == vistaId && (planoId == null || v.SheetId == planoId));

        /// <summary>Pide los puntos de corte uno a uno.</summary>
        private static List<double> PedirCortes(UIDocument uiDoc, ViewportPlacement datos,
                                                int partes, SplitOrientation orientacion)
        {
            // Distancia minima entre cortes: 2 mm (en pies) divididos por la
            // escala del eje.
            int hoja = AxisMath.DominantAxis(datos.Mapa, orientacion);
            // The tolerance shrinks as the axis scale grows: with an AxisScale of 100 it is one
            // hundredth of the constant.
            double tolerancia = 0.006561679790026247 / datos.Mapa.AxisLength(hoja);

            var cortes = new List<double>();
            // N parts need N-1 cuts, so partes = 4 keeps asking until three cuts are accepted.
            while (cortes.Count < partes - 1)
            {
                // The prompt shows which cut is being asked for and how many are needed in total.
                XYZ punto = uiDoc.Selection.PickPoint(string.Format(Lang.Get("DV_PickCut"),
                    cortes.Count + 1, partes - 1));

                // Projects the picked sheet point onto the chosen axis.
                double metros = AxisMath.TransformedCoordinate(datos.Mapa, hoja, punto.X, punto.Y);
                // A rejected point is dropped without a message, and the same prompt comes back.
                // Accepted cuts are kept in pick order, not sorted.
                if (AxisMath.IsValidCut(metros, datos.GetMinCoordinate(hoja), datos.GetMaxCoordinate(hoja), cortes, tolerancia))
                    cortes.Add(metros);
            }
            return cortes;
        }

        private sealed class FiltroVentana : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            /// <summary>
            /// Only viewport elements can be picked; sub-element references are refused.
            /// </summary>
            public bool AllowElement(Element e) => e is Viewport;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
