/*
 * Handles worksets in a workshared document in two modes, chosen by whether anything is selected.
 * With a selection, Mover lists every workset in a table dialog, and its two actions either move
 * the selection to the chosen workset or make that workset active. With no selection,
 * ActivarDesdeElemento asks the user to pick one element, reads its workset id and makes that
 * workset active. All workset reading, moving and activation goes through WorksetHelper. Estado
 * and Texto only format values for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using App.BrickEdges;
using ContractDocuments;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Utilidades » Areas y Worksets » <b>SetWorkset</b>.<br />
    ///
    /// Two uses. With a selection: asks for the Workset to move it to and
    /// moves it. Without one: asks for an element, reads which Workset it
    /// belongs to, and leaves that Workset active so new elements are
    /// placed on it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdSetWorkset : IExternalCommand
    {
        /// <inheritdoc />
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();

                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                try
                {
                    UIApplication uiApp = commandData.Application;
                    UIDocument? uiDoc = uiApp.ActiveUIDocument;
                    Document? doc = uiDoc?.Document;

                    // Without an active UI document and document, the command shows a notice and
                    // ends as Cancelled.
                    if (uiDoc == null || doc == null)
                    {
                        Diagnostics2.Dialogs.ShowPretty("Evvilin", Lang.Get("Common_NoDocument"),
                                                  default(Diagnostics2.Dialogs.MessageIcon?));
                        return Result.Cancelled;
                    }

                    // A document that is not workshared has no worksets to choose from. The
                    // command explains this and ends as Succeeded.
                    if (!doc.IsWorkshared)
                    {
                        UtilUi.Show(uiApp, Lang.Get("Util_SW"), "—", Lang.Get("Util_SW_NotWorkshared"), null);
                        return Result.Succeeded;
                    }

                    ICollection<ElementId> seleccion = uiDoc.Selection.GetElementIds();

                    // The selection taken here is the one both branches use. A non-empty selection
                    // always leads to the move table and never to element picking.
                    return seleccion.Count > 0
                        ? Mover(uiApp, uiDoc, doc, seleccion)
                        : ActivarDesdeElemento(uiApp, uiDoc, doc);
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }

        /// <summary>
        /// No selection: read which Workset an element belongs to and leave that
        /// Workset active, so new elements are placed on it.
        /// </summary>
        private static Result ActivarDesdeElemento(UIApplication uiApp, UIDocument uiDoc, Document doc)
        {
            Reference referencia;

            // Pressing Escape during the pick raises OperationCanceledException, which ends the
            // command as Cancelled. Any other exception reaches the outer handler and ends as
            // Failed.
            try
            {
                referencia = uiDoc.Selection.PickObject(ObjectType.Element, Lang.Get("Util_SW_Pick"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            Element? elemento = doc.GetElement(referencia);

            if (elemento == null)
                return Result.Cancelled;

            int id = WorksetHelper.GetWorksetId(doc, elemento);

            // A negative id from GetWorksetId means the element has no usable workset. The user is
            // told so, and the active workset stays unchanged.
            if (id < 0)
            {
                UtilUi.Show(uiApp, Lang.Get("Util_SW"), "—", Lang.Get("Util_SW_NoWorkset"), null);
                return Result.Succeeded;
            }

            // When activation fails, the NotUser message is shown and the command still reports
            // Succeeded. On success, previo and nombre hold the names before and after the change.
            if (!WorksetHelper.TrySetActiveWorkset(doc, id, out string previo, out string nombre))
            {
                UtilUi.Show(uiApp, Lang.Get("Util_SW"), "—", Lang.Get("Util_SW_NotUser"), null);
                return Result.Succeeded;
            }

            // The result rows show the previous workset, the new workset and the picked element's
            // category. Texto shows a dash for any name that is null or blank.
            List<UtilResultWindow.Row> filas = new List<UtilResultWindow.Row>
            {
                new UtilResultWindow.Row { Label = Lang.Get("Util_SW_Previous"), Value = Texto(previo) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_SW_New"), Value = Texto(nombre) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_WDT_Category"), Value = Texto(elemento.Category?.Name) }
            };

            UtilUi.Show(uiApp, Lang.Get("Util_SW"), nombre, Lang.Get("Util_SW_Done"), filas);
            return Result.Succeeded;
        }

        /// <summary>
        /// Move the current selection: pick a Workset from the list and send
        /// the selected elements to it, or make that Workset the active one.
        /// </summary>
        private static Result Mover(UIApplication uiApp, UIDocument uiDoc, Document doc, ICollection<ElementId> seleccion)
        {
            List<WorksetInfo> lista = WorksetHelper.GetWorksets(doc);

            if (lista.Count == 0)
            {
                UtilUi.Show(uiApp, Lang.Get("Util_SW"), "—", Lang.Get("Util_SW_SinWorksets"), null);
                return Result.Succeeded;
            }

            // Each column binds to a FilaWorkset property through nameof, so renaming a property
            // keeps its column binding. Only the element-count column is numeric.
            ColumnaTabla[] columnas = new[]
            {
                new ColumnaTabla { Cabecera = Lang.Get("Util_SW_ColWorkset"), Campo = nameof(FilaWorkset.Nombre) },
                new ColumnaTabla { Cabecera = Lang.Get("Util_SW_ColElementos"), Campo = nameof(FilaWorkset.Elementos), Ancho = 110, Numerica = true },
                new ColumnaTabla { Cabecera = Lang.Get("Util_SW_ColEstado"), Campo = nameof(FilaWorkset.Estado), Ancho = 120 },
                new ColumnaTabla { Cabecera = Lang.Get("Util_SW_ColPropietario"), Campo = nameof(FilaWorkset.Propietario), Ancho = 140 }
            };

            // Each WorksetInfo becomes a FilaWorkset that carries its Id, which is how the actions
            // find the target workset. The rows are passed as plain objects, which is what the
            // table takes.
            List<object> filas = lista.Select(w => new FilaWorkset
            {
                Id = w.Id,
                Nombre = w.Nombre,
                Elementos = w.Elementos,
                Estado = Estado(w),
                Propietario = Texto(w.Propietario)
            }).Cast<object>().ToList();

            // The active workset's name is the dialog headline, or a dash when no workset is
            // marked active.
            WorksetInfo? activo = lista.FirstOrDefault(w => w.Activo);

            UtilTablaWindow dlg = new UtilTablaWindow(
                Lang.Get("Util_SW"),
                activo == null ? "—" : activo.Nombre,
                string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_SW_SubtitleMover"), seleccion.Count),
                columnas,
                filas)
            {
                NombreExportacion = "worksets"
            };

            // Action 1 uses only the first chosen row. It returns false when nothing is chosen or
            // the first row is not a FilaWorkset. The selection it moves is the one captured when
            // the command started.
            dlg.ConfigurarAccion(1, Lang.Get("Util_SW_MoverAqui"), elegidas =>
            {
                if (!(elegidas.FirstOrDefault() is FilaWorkset w))
                    return false;

                ParameterMoveResult cambio = WorksetHelper.MoveElementsToWorkset(doc, seleccion, w.Id);

                // The last figure adds read-only, missing-parameter and failed elements together.
                // For example, 10 selected with 6 moved, 2 already there, 1 read-only and 1 failed
                // gives 6, the name, 2 and 2.
                string detalle = string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_SW_MovidosFmt"),
                                                cambio.Movidos, w.Nombre, cambio.YaEstaban, cambio.SoloLectura + cambio.SinParametro + cambio.Fallidos);

                // The dialog uses the Info icon when at least one element moved. When none moved,
                // it uses the Warning icon.
                Diagnostics2.Dialogs.Show(Lang.Get("Util_SW"), detalle,
                                          cambio.Movidos > 0 ? Diagnostics2.Dialogs.MessageIcon.Info : Diagnostics2.Dialogs.MessageIcon.Warning);

                return true;
            });

            // Action 2 changes only the active workset and leaves the selection where it is. It
            // returns false if no row is chosen or the activation fails.
            dlg.ConfigurarAccion(2, Lang.Get("Util_SW_ActivarAqui"), elegidas =>
            {
                if (!(elegidas.FirstOrDefault() is FilaWorkset w))
                    return false;

                if (!WorksetHelper.TrySetActiveWorkset(doc, w.Id, out string previo, out string nombre))
                    return false;

                Diagnostics2.Dialogs.Show(string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_SW_ActivadoFmt"), nombre),
                                          Lang.Get("Util_SW"), default(double?));
                return true;
            });

            UtilUi.Own(dlg, uiApp);
            dlg.ShowDialog();
            return Result.Succeeded;
        }

        /// <summary>Active, open or closed state, as one word.</summary>
        private static string Estado(WorksetInfo w)
        {
            // The active state is checked first, so an active workset always reads as active even
            // when it is also open.
            if (w.Activo)
                return Lang.Get("Util_SW_EstadoActivo");

            return Lang.Get(w.Abierto ? "Util_SW_EstadoAbierto" : "Util_SW_EstadoCerrado");
        }

        /// <summary>
        /// Turns null, empty or whitespace-only text into a dash, so that no cell or row is left
        /// blank.
        /// </summary>
        private static string Texto(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

        /// <summary>
        /// One row of the chooser's grid.
        /// </summary>
        private sealed class FilaWorkset
        {
            /// <summary>
            /// The workset id that the move and activation actions pass to WorksetHelper.
            /// </summary>
            public int Id { get; set; }

            public string Nombre { get; set; } = string.Empty;

            public int Elementos { get; set; }

            public string Estado { get; set; } = string.Empty;

            public string Propietario { get; set; } = string.Empty;
        }
    }
}
