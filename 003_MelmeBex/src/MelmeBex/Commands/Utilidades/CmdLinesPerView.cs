/*
 * Counts the lines drawn in each view of the active document and shows them in a modal table.
 * CurveInfoBuilder collects every curve element, and ViewSummaryBuilder groups them by view, style
 * and kind. Mostrar turns each summary row into a FilaLinea, sets the headline to the hand-drawn
 * total, and wires two callbacks. One opens a row's view through AbrirVista; the other selects the
 * lines owned by the chosen views through LineasDe. The transaction mode is ReadOnly, so the
 * command only changes the UI selection and the requested active view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.BrickEdges;
using ContractDocuments;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>Líneas por vista y por estilo, en una ventana de tabla.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdLinesPerView : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                // The service check runs inside the busy indicator. If the service is inactive,
                // the portal is offered once and the command cancels unless the service has become
                // active by the time the portal returns.
                if (!App.IsServiceActive)
                { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
            try
            {
                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                Document doc = uiDoc?.Document;
                if (uiDoc == null || doc == null)
                {
                    Diagnostics2.Dialogs.Aviso("Evvilin", MelmeBex.Localization.Lang.Get("Common_NoDocument"));
                    return Result.Cancelled;
                }

                ViewSummary resumen = ViewSummaryBuilder.BuildSummary(
                    CurveInfoBuilder.GetCurveElementInfos(doc), false);

                // The no-lines notice needs both counts at zero. A summary with no per-view rows
                // but with model lines still opens the table, so the subtitle can report the model
                // total.
                if (resumen.Filas.Count == 0 && resumen.TotalEnModelo == 0)
                {
                    Diagnostics2.Dialogs.Inform(MelmeBex.Localization.Lang.Get("Util_LPV_SinLineas"), MelmeBex.Localization.Lang.Get("Util_LPV"));
                    return Result.Succeeded;
                }

                Mostrar(uiApp, uiDoc, doc, resumen);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception reaches Revit as a Failed result carrying its message.
                message = ex.Message;
                return Result.Failed;
            }
        }
        }

        private static void Mostrar(UIApplication uiApp, UIDocument uiDoc, Document doc, ViewSummary resumen)
        {
            // Each Campo value matches a FilaLinea property name. Only Cantidad is flagged as
            // numeric.
            var columnas = new[]
            {
                new ColumnaTabla { Cabecera = MelmeBex.Localization.Lang.Get("Util_LPV_ColVista"), Campo = "Vista" },
                new ColumnaTabla { Cabecera = MelmeBex.Localization.Lang.Get("Util_LPV_ColTipo"), Campo = "TipoVista", Ancho = 150 },
                new ColumnaTabla { Cabecera = MelmeBex.Localization.Lang.Get("Util_LPV_ColEstilo"), Campo = "Estilo", Ancho = 170 },
                new ColumnaTabla { Cabecera = MelmeBex.Localization.Lang.Get("Util_LPV_ColClase"), Campo = "Clase", Ancho = 160 },
                new ColumnaTabla { Cabecera = MelmeBex.Localization.Lang.Get("Util_LPV_ColCantidad"), Campo = "Cantidad", Ancho = 100, Numerica = true }
            };

            // The curve kind is turned into a localised label here through NombreClase. The raw
            // enum value does not reach the table.
            List<object> filas = resumen.Filas.Select(f => (object)new FilaLinea
            {
                VistaId = f.VistaId,
                Vista = f.Vista,
                TipoVista = f.TipoVista,
                Estilo = f.Estilo,
                Clase = NombreClase(f.Clase),
                Cantidad = f.Cantidad,
            }).Cast<object>().ToList();

            // The headline counts only kinds that IsHandDrawn accepts. Example: one hand-drawn
            // kind with 10 lines and another kind with 4 gives 10; the other 4 appear in the
            // subtitle instead.
            int totalMarcado = resumen.PorClase.Where(p => ViewSummaryBuilder.IsHandDrawn(p.Key)).Sum(p => p.Value);

            var ventana = new UtilTablaWindow(
                MelmeBex.Localization.Lang.Get("Util_LPV"),
                totalMarcado.ToString("N0", CultureInfo.CurrentCulture),
                Subtitulo(resumen, totalMarcado),
                columnas,
                filas)
            {
                NombreExportacion = "lineas_por_vista"
            };
            // Rows whose VistaId is 0 or below have no view to open and are ignored.
            ventana.AlAbrirFila = fila =>
            {
                if (fila is FilaLinea f && f.VistaId > 0) AbrirVista(uiDoc, doc, f.VistaId);
            };
            // Several rows can share a view (one per style and kind), so Distinct collapses them
            // to one id per view. The callback returns false when there are no view ids, when the
            // views own no lines, or when the selection throws.
            ventana.ConfigurarAccion(1, MelmeBex.Localization.Lang.Get("Util_LPV_SeleccionarLineas"), elegidas =>
            {
                List<long> vistas = elegidas.OfType<FilaLinea>().Select(f => f.VistaId).Where(id => id > 0).Distinct().ToList();
                if (vistas.Count == 0) return false;
                List<ElementId> ids = LineasDe(doc, vistas);
                if (ids.Count == 0) return false;
                // A selection failure is logged rather than rethrown.
                try { uiDoc.Selection.SetElementIds(ids); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdLinesPerView.Seleccionar", ex); return false; }
                // The message shows the number of lines selected first and the number of views
                // second.
                Diagnostics2.Dialogs.Inform(string.Format(CultureInfo.CurrentCulture, MelmeBex.Localization.Lang.Get("Util_LPV_SeleccionadasFmt"), ids.Count, vistas.Count), MelmeBex.Localization.Lang.Get("Util_LPV"));
                return true;
            });
            // Own ties the window to the Revit window before ShowDialog blocks until it closes.
            UtilUi.Own(ventana, uiApp);
            ventana.ShowDialog();
        }

        /// <summary>Subtítulo: total en modelo y desglose.</summary>
        private static string Subtitulo(ViewSummary resumen, int aMano)
        {
            // The part with the number of affected views is always present. The model total and
            // the count of non-hand-drawn kinds are added only when above zero.
            var partes = new List<string>
            {
                string.Format(CultureInfo.CurrentCulture, MelmeBex.Localization.Lang.Get("Util_LPV_SubtitleBase"), resumen.VistasAfectadas)
            };
            if (resumen.TotalEnModelo > 0)
                partes.Add(string.Format(CultureInfo.CurrentCulture, MelmeBex.Localization.Lang.Get("Util_LPV_SubtitleModelo"), resumen.TotalEnModelo));
            // This sum and totalMarcado in Mostrar split PorClase between them, so together they
            // equal the total over all kinds.
            int otras = resumen.PorClase.Where(p => !ViewSummaryBuilder.IsHandDrawn(p.Key)).Sum(p => p.Value);
            if (otras > 0) partes.Add(string.Format(CultureInfo.CurrentCulture, MelmeBex.Localization.Lang.Get("Util_LPV_SubtitleOtras"), otras));
            return string.Join("  ·  ", partes);
        }

        /// <summary>Ids de las líneas propias de las vistas indicadas.</summary>
        private static List<ElementId> LineasDe(Document doc, System.Collections.Generic.ICollection<long> vistas)
        {
            var salida = new List<ElementId>();
            try
            {
                // This walks every curve element instance in the document. It keeps the ones whose
                // owner view id is among the requested ids. Elements with no owner view are
                // skipped.
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).WhereElementIsNotElementType())
                {
                    if (!(e is CurveElement linea)) continue;
                    ElementId duenoId = linea.OwnerViewId;
                    if (duenoId == null || duenoId == ElementId.InvalidElementId) continue;
                    if (!vistas.Contains(ElementIdConverter.ToLong(duenoId))) continue;
                    salida.Add(linea.Id);
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdLinesPerView.LineasDe", ex); }
            // After an error the lines gathered so far are still returned. The caller then treats
            // an empty list as nothing to select.
            return salida;
        }

        private static void AbrirVista(UIDocument uiDoc, Document doc, long vistaId)
        {
            try
            {
                // Ids that no longer resolve to a View, and view templates, are skipped without a
                // message.
                if (!(doc.GetElement(ElementIdConverter.ToElementId(vistaId)) is View vista)) return;
                if (vista.IsTemplate) return;
                uiDoc.RequestViewChange(vista);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdLinesPerView.AbrirVista", ex); }
        }

        /// <summary>Nombre de la clase en el idioma de la UI; si falta, el nombre del valor.</summary>
        public static string NombreClase(CurveKind clase)
        {
            // Lang.Get is taken as missing when it returns the key wrapped in square brackets.
            // Example: key Util_LPV_ClaseX coming back as "[Util_LPV_ClaseX]" falls back to the
            // enum name.
            string clave = "Util_LPV_Clase" + clase.ToString();
            string texto = MelmeBex.Localization.Lang.Get(clave);
            return texto == "[" + clave + "]" ? clase.ToString() : texto;
        }

        /// <summary>
        /// VistaId has no column; it is kept only for opening the view and selecting its lines.
        /// </summary>
        private sealed class FilaLinea
        {
            public long VistaId { get; set; }
            public string Vista { get; set; } = string.Empty;
            public string TipoVista { get; set; } = string.Empty;
            public string Estilo { get; set; } = string.Empty;
            public string Clase { get; set; } = string.Empty;
            public int Cantidad { get; set; }
        }
    }
}
