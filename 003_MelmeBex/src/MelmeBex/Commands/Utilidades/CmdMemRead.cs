/*
 * Turns a stored memory slot back into the model selection without changing the slot. The command
 * loads the slots through SlotNaming.ListAll, picks one, deserializes it and resolves its stored
 * entries against the document. Entries that no longer resolve are counted as lost. The elements
 * that survive become the selection, and VisiblesEnVistaActiva decides whether
 * MostrarSinPerderLaVista should move the view to reveal them. A closing dialog reports the
 * restored count and, when some were lost, the lost count too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using ContractDocuments;
using DocumentCache;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Utilidades » MEM » <b>Leer</b> ranura.
    ///
    /// Deja seleccionados en el modelo los elementos de una ranura,
    /// sin alterarla.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdMemRead : IExternalCommand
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
                    if (!MemoriaUi.Preparar(commandData, out UIApplication uiApp, out UIDocument uiDoc, out Document doc))
                        return Result.Cancelled;

                    DocumentFileStore almacen = new DocumentFileStore(doc);
                    List<Snapshot> existentes = SlotNaming.ListAll(almacen);

                    // When the document holds no slots, the command only informs the user and ends
                    // as Succeeded, so no chooser is opened.
                    if (existentes.Count == 0)
                    {
                        Diagnostics2.Dialogs.Inform(Lang.Get("Util_MEM_Empty"), Lang.Get("Util_MEM_Read"), default(double?));
                        return Result.Succeeded;
                    }

                    string? ranura;

                    // With exactly one slot, that slot is used directly and the chooser is
                    // skipped. Cancelling is only possible when there are two or more slots.
                    if (existentes.Count == 1)
                    {
                        ranura = existentes[0].Nombre;
                    }
                    else
                    {
                        ranura = MemoriaUi.ElegirRanura(
                            uiApp, almacen, MelmeBex.UI.Views.ModoRanura.Leer);

                        if (ranura == null)
                            return Result.Cancelled;
                    }

                    // The raw stored content is loaded by slot name and then deserialized under
                    // that same name.
                    Snapshot r = SlotNaming.Deserialize(ranura, almacen.Load(ranura));

                    // perdidos counts the stored entries that no longer resolve to an element in
                    // the document. Only the entries that do resolve are returned.
                    List<ElementId> seleccionables = DocumentFileStore.ResolveStoredElements(
                        doc, r, out int perdidos);

                    // When every entry is lost, the selection is left as it was and the warning
                    // shows the slot name and the lost count.
                    if (seleccionables.Count == 0)
                    {
                        Diagnostics2.Dialogs.Warn(string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_MEM_TodosPerdidosFmt"),
                                                                ranura, perdidos),
                                                  Lang.Get("Util_MEM_Read"), default(double?));
                        return Result.Succeeded;
                    }

                    // A failure to set the selection is logged but does not stop the command. The
                    // visibility check and the report still run.
                    try
                    {
                        uiDoc.Selection.SetElementIds(seleccionables);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdMemRead.Seleccionar", ex);
                    }

                    int visibles = VisiblesEnVistaActiva(doc, uiDoc.ActiveView, seleccionables);

                    // Reveal only when nothing selected is visible in the active
                    // view; otherwise the native zoom would jump away from a
                    // selection the engineer can already see.
                    if (visibles == 0)
                        MostrarSinPerderLaVista(uiDoc, seleccionables);

                    // For example, with 8 resolved and 3 lost, the partial format receives 8, the
                    // slot name and 3. With 0 lost, the plain format receives only 8 and the name.
                    string detalle = perdidos > 0
                        ? string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_MEM_RestoredPartialFmt"),
                                         seleccionables.Count, ranura, perdidos)
                        : string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_MEM_RestoredFmt"),
                                         seleccionables.Count, ranura);

                    Diagnostics2.Dialogs.Show(detalle, Lang.Get("Util_MEM_Read"), default(double?));

                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }

        /// <summary>
        /// How many of these ids are visible in view. No zoom; counts only,
        /// so the command can decide whether revealing the selection would
        /// lose a view the MEP engineer is already working from.
        /// </summary>
        private static int VisiblesEnVistaActiva(Document doc, View? vista, ICollection<ElementId> ids)
        {
            // With no active view, or with a template view, the count is 0. That zero makes the
            // caller reveal the selection.
            if (vista == null || vista.IsTemplate)
                return 0;

            try
            {
                // Collecting with the view's id gathers only the non-type elements visible in that
                // view. A hash set makes each membership test cheap.
                HashSet<ElementId> visibles = new HashSet<ElementId>(
                    new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType().ToElementIds());

                // For example, 5 restored ids of which 2 appear in the view give 2, so no reveal
                // happens.
                return ids.Count(visibles.Contains);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdMemRead.VisiblesEnVistaActiva", ex);
                // If the count fails, the method reports every id as visible, so the caller does
                // not move the view.
                return ids.Count;
            }
        }

        /// <summary>
        /// Make the restored selection visible with Revit's own element reveal.
        /// </summary>
        private static void MostrarSinPerderLaVista(UIDocument uiDoc, IList<ElementId> ids)
        {
            try
            {
                // Revit's ShowElements may change the view or zoom to bring the elements into
                // sight. Any failure is logged and swallowed.
                uiDoc.ShowElements(ids);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdMemRead.MostrarSinPerderLaVista", ex);
            }
        }
    }
}
