/*
 * Lets the user add the current selection to a named memory slot in the active document. The
 * command first checks that the service is active, then gets the application, document and
 * selection through MemoriaUi.Preparar. It asks for a slot through the same chooser in Anadir
 * mode, then hands the slot name and the selection to SlotNaming.SaveCounting. The Snapshot it
 * returns and the count it sets supply the figures for the final message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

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
    /// Utilidades » MEM » <b>Añadir</b> seleccion a ranura.
    ///
    /// Añade los elementos seleccionados a una ranura elegida y muestra
    /// cuántos se añadieron y cuántos guarda ya la ranura.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdMemAppend : IExternalCommand
    {
        /// <inheritdoc />
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // If the service is inactive, the portal is shown once and the flag is checked
                // again. If it is still inactive, the command returns Cancelled before any
                // document is touched.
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

                    ICollection<ElementId> ids = uiDoc.Selection.GetElementIds();

                    // With nothing selected, no slot store is created and no chooser opens. A
                    // warning is shown and the command still reports Succeeded.
                    if (ids.Count == 0)
                    {
                        Diagnostics2.Dialogs.Warn(Lang.Get("Util_MEM_NoSelection"),
                                                  Lang.Get("Util_MEM_Append"), default(double?));
                        return Result.Succeeded;
                    }

                    DocumentFileStore almacen = new DocumentFileStore(doc);
                    string? ranura = MemoriaUi.ElegirRanura(uiApp, almacen, MelmeBex.UI.Views.ModoRanura.Anadir);

                    if (ranura == null)
                        return Result.Cancelled;

                    // The selection is passed as the document's unique ids rather than as raw
                    // ElementIds, together with the UTC time of the save. The out value anadidos
                    // is the count shown as added.
                    Snapshot resultado = SlotNaming.SaveCounting(almacen, ranura,
                                                                 DocumentFileStore.GetUniqueIds(doc, ids),
                                                                 DateTime.UtcNow, out int anadidos);

                    // The format receives three values in this order: the added count, the slot
                    // name, and the slot's total quantity after the save.
                    Diagnostics2.Dialogs.Show(string.Format(CultureInfo.CurrentCulture, Lang.Get("Util_MEM_AppendedFmt"),
                                                            anadidos, resultado.Nombre, resultado.Cantidad),
                                              Lang.Get("Util_MEM_Append"), default(double?));

                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Any exception ends the command as Failed, and its text goes to Revit through
                    // message.
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }
    }
}
