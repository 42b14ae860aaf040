/*
 * Reports who created, who owns and who last changed elements of a workshared model, for either
 * the current selection or one element the user picks, including elements inside a linked model.
 * Execute checks the service state and the document, Recolectar turns the source into
 * ProjectRecord entries, and ReportBuilder.Analyze groups them into a summary. A single element is
 * shown as a label/value card through UtilUi.Show. Several elements go to a modal table whose row
 * callback and extra button change the Revit selection through Seleccionar while the table is
 * still open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.BrickEdges;
using ContractDocuments;
using Diagnostics2;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// ¿Quién Lo Hizo? — creador, propietario y último en tocarlo de los elementos
    /// de un modelo compartido.
    ///
    /// SELECCIÓN DE ORIGEN — si ya hay elementos seleccionados se reportan ESOS;
    /// si no, se pide elegir un elemento, también dentro de un vínculo.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdWhoDidThat : IExternalCommand
    {
        /// <summary>Tope defensivo de elementos al buscar por persona.</summary>
        private const int TopeBusqueda = 20000;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // The service state is checked a second time after the portal closes, so the
                // command only goes on if the portal actually turned the service on.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                try
                {
                    UIApplication uiApp = commandData.Application;
                    UIDocument uiDoc = uiApp.ActiveUIDocument;
                    Document doc = uiDoc?.Document;
                    if (uiDoc == null || doc == null)
                    {
                        Dialogs.ShowPretty("Evvilin", Lang.Get("Common_NoDocument"), default(Dialogs.MessageIcon?));
                        return Result.Cancelled;
                    }

                    // Creator, owner and last-changed data only exist in workshared models.
                    // Returning Succeeded here treats the explanatory message as a complete result
                    // rather than a cancellation.
                    if (!doc.IsWorkshared)
                    {
                        UtilUi.Show(uiApp, Lang.Get("Util_WDT"), "—", Lang.Get("Util_WDT_NotWorkshared"));
                        return Result.Succeeded;
                    }

                    // An empty list covers a cancelled pick, a failed pick and a picked reference
                    // that yields no record, and all of them end as Cancelled.
                    List<ProjectRecord> elementos = Recolectar(uiDoc, doc);
                    if (elementos.Count == 0) return Result.Cancelled;

                    ElementSummary resumen = ReportBuilder.Analyze(elementos);
                    // A single summarised element gets the compact card, and anything more goes to
                    // the table.
                    if (resumen.Elementos.Count == 1)
                    {
                        MostrarUno(uiApp, resumen.Elementos[0]);
                        return Result.Succeeded;
                    }

                    MostrarVarios(uiApp, uiDoc, doc, resumen);
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Revit shows the message text when the command returns Failed, so no separate
                    // dialog is opened here.
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }

        // ── Recolección ──────────────────────────────────────────────────────

        /// <summary>
        /// Recoge el origen de la consulta: elementos ya seleccionados si los hay;
        /// si no, se pide elegir un elemento (también de un vínculo).
        /// </summary>
        private static List<ProjectRecord> Recolectar(UIDocument uiDoc, Document doc)
        {
            ICollection<ElementId> inicial = uiDoc.Selection.GetElementIds();
            // An existing selection always takes priority, and the user is not asked to pick in
            // that case.
            if (inicial.Count > 0) return ElementInfoBuilder.BuildElementInfoList(doc, inicial);

            Reference recogida;
            try
            {
                // ObjectType.LinkedElement lets the pick land on host elements as well as elements
                // inside linked models. Pressing Esc raises OperationCanceledException.
                recogida = uiDoc.Selection.PickObject(ObjectType.LinkedElement, Lang.Get("Util_WDT_Pick"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new List<ProjectRecord>();
            }
            catch (Exception ex)
            {
                // Any other pick failure is logged instead of rethrown, so the command ends as
                // Cancelled rather than Failed.
                ErrorLogger.LogException("Utilidades", "CmdWhoDidThat.Recolectar", ex);
                return new List<ProjectRecord>();
            }

            ProjectRecord elegido = ElementInfoBuilder.BuildElementInfoFromReference(doc, recogida);
            return elegido == null ? new List<ProjectRecord>() : new List<ProjectRecord> { elegido };
        }

        // ── Salida ───────────────────────────────────────────────────────────

        private static void MostrarUno(UIApplication uiApp, ProjectRecord e)
        {
            // The six base rows are always present. Workset and link rows are added below only
            // when they have text, so a host element without a workset shows neither.
            List<UtilResultWindow.Row> filas = new List<UtilResultWindow.Row>
            {
                new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Creator"), Value = e.Creador },
                new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Owner"), Value = e.Propietario },
                new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_LastBy"), Value = e.UltimoCambio },
                new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Category"), Value = e.Categoria },
                new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Name"), Value = Texto(e.Nombre) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Id"), Value = e.Id.ToString(CultureInfo.InvariantCulture) },
            };
            if (!string.IsNullOrEmpty(e.Workset))
                filas.Add(new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Workset"), Value = e.Workset });
            if (!string.IsNullOrEmpty(e.Vinculo))
                filas.Add(new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Link"), Value = e.Vinculo });

            // The large value in the card is the last person to change the element.
            UtilUi.Show(uiApp, Lang.Get("Util_WDT"), e.UltimoCambio, Lang.Get("Util_WDT_Subtitle"), filas);
        }

        private static void MostrarVarios(UIApplication uiApp, UIDocument uiDoc, Document doc, ElementSummary resumen)
        {
            ColumnaTabla[] cols =
            {
                new ColumnaTabla { Cabecera = Lang.Get("Util_WDT_Category"), Campo = "Categoria", Ancho = 130 },
                new ColumnaTabla { Cabecera = Lang.Get("Util_WDT_Name"), Campo = "Nombre" },
                new ColumnaTabla { Cabecera = Lang.Get("Util_WDT_Creator"), Campo = "Creador", Ancho = 120 },
                new ColumnaTabla { Cabecera = Lang.Get("Util_WDT_Owner"), Campo = "Propietario", Ancho = 110 },
                new ColumnaTabla { Cabecera = Lang.Get("Util_WDT_LastBy"), Campo = "UltimoCambio", Ancho = 120 },
                new ColumnaTabla { Cabecera = Lang.Get("Util_WDT_Workset"), Campo = "Workset", Ancho = 110 },
                new ColumnaTabla { Cabecera = Lang.Get("Util_WDT_Id"), Campo = "Id", Ancho = 90, Numerica = true },
            };
            // Rows are projected into FilaVista with the name passed through Texto. Cast<object>
            // matches the List<object> that UtilTablaWindow takes.
            List<object> filas = resumen.Elementos.Select(e => new FilaVista
            {
                Id = e.Id,
                Categoria = e.Categoria,
                Nombre = Texto(e.Nombre),
                Tipo = e.Tipo,
                Workset = e.Workset,
                Creador = e.Creador,
                Propietario = e.Propietario,
                UltimoCambio = e.UltimoCambio,
                Vinculo = e.Vinculo,
            }).Cast<object>().ToList();

            // The first group in PorUltimoCambio supplies the large header value, and "—" is used
            // when there are no groups.
            Occupancy topeCambios = resumen.PorUltimoCambio.FirstOrDefault();
            // The format arguments are the element count, the number of creator groups and the
            // number of last-changer groups, e.g. 40, 3, 2.
            string subtitulo = string.Format(CultureInfo.CurrentCulture,
                Lang.Get("Util_WDT_SubtitleVarios"),
                resumen.Elementos.Count, resumen.PorCreador.Count, resumen.PorUltimoCambio.Count);

            UtilTablaWindow win = new UtilTablaWindow(
                Lang.Get("Util_WDT"),
                topeCambios == null ? "—" : topeCambios.Persona,
                subtitulo,
                cols,
                filas)
            {
                NombreExportacion = "quien_lo_hizo",
            };
            // El clic en una fila selecciona el elemento en el modelo (las filas de vínculos se omiten).
            win.AlAbrirFila = fila =>
            {
                FilaVista? e = fila as FilaVista;
                // Besides a row that is not a FilaVista, an empty Vinculo is what marks a row as
                // belonging to the host document.
                if (e == null || e.Vinculo.Length > 0) return;
                Seleccionar(uiDoc, new[] { ElementIdConverter.ToElementId(e.Id) });
            };
            // Botón extra: selecciona en el modelo los elementos de la persona que hizo
            // el último cambio en la fila.
            win.ConfigurarAccion(1, Lang.Get("Util_WDT_SeleccionarIguales"), seleccion =>
            {
                FilaVista? primera = seleccion.FirstOrDefault() as FilaVista;
                // Only the first selected row counts, and the search is for that row's last
                // changer.
                string? persona = primera?.UltimoCambio;
                // The handler returns false whenever nothing was selected and true only after a
                // selection was applied.
                if (string.IsNullOrEmpty(persona)) return false;
                // The search runs on the host document only and is capped at TopeBusqueda results.
                List<ProjectRecord> iguales = ElementInfoBuilder.FindElementInfoByUser(doc, persona, false, null, TopeBusqueda);
                if (iguales.Count == 0)
                {
                    Dialogs.ShowWarning(Lang.Get("Util_WDT_SinCoincidencias"), Lang.Get("Util_WDT"));
                    return false;
                }
                Seleccionar(uiDoc, iguales.Select(t => ElementIdConverter.ToElementId(t.Id)).ToList());
                Dialogs.Show(string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_WDT_SeleccionadosFmt"), iguales.Count, persona),
                    Lang.Get("Util_WDT"), default(double?));
                return true;
            });
            // The owner is set before ShowDialog so the table opens above Revit. ShowDialog blocks
            // here, and both callbacks run while it is open.
            UtilUi.Own(win, uiApp);
            win.ShowDialog();
        }

        /// <summary>Fila que viaja a la tabla, ya con textos cerrados para la exportación.</summary>
        private sealed class FilaVista
        {
            /// <summary>
            /// Every text property defaults to empty, so a row built from the defaults never gives
            /// the table or the export a null.
            /// </summary>
            public long Id { get; set; }
            public string Categoria { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            public string Tipo { get; set; } = string.Empty;
            public string Workset { get; set; } = string.Empty;
            public string Creador { get; set; } = string.Empty;
            public string Propietario { get; set; } = string.Empty;
            public string UltimoCambio { get; set; } = string.Empty;
            public string Vinculo { get; set; } = string.Empty;
        }

        // ── Utilidades ───────────────────────────────────────────────────────

        private static void Seleccionar(UIDocument uiDoc, IList<ElementId> ids)
        {
            // A selection failure is logged and swallowed so the table stays open and usable.
            try { uiDoc.Selection.SetElementIds(ids); }
            catch (Exception ex) { ErrorLogger.LogException("Utilidades", "CmdWhoDidThat.Seleccionar", ex); }
        }

        /// <summary>
        /// Null, empty or whitespace-only text becomes "—", e.g. "  " gives "—" while "Muro" stays
        /// as it is.
        /// </summary>
        private static string Texto(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
    }
}
