/*
 * Saves the ids of the selected elements into a memory slot the user picks, and reports how many
 * were saved and how many the slot held before. The flow checks the licence, resolves the document
 * through MemoriaUi.Preparar, and rejects an empty selection. It then asks for a slot in save
 * mode, reads the slot's current content, saves the unique ids with a UTC timestamp, and builds
 * the message from both snapshots.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using DocumentCache;
using ViewTemplateDefaults;
using Dialogs = Diagnostics2.Dialogs;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Guarda en la ranura elegida los elementos seleccionados y avisa de cuántos
    /// se guardaron y, si la ranura ya tenía algo, de cuántos había antes.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdMemWrite : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // The check runs again after the portal closes, so an activation made there
                    // lets the command continue.
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                try
                {
                    if (!MemoriaUi.Preparar(commandData,
                            out UIApplication uiApp,
                            out UIDocument uiDoc,
                            out Document doc))
                        return Result.Cancelled;

                    ICollection<ElementId> ids = uiDoc.Selection.GetElementIds();
                    // An empty selection only shows a notice, and the command ends before the slot
                    // window opens.
                    if (ids.Count == 0)
                    {
                        Dialogs.ShowNotice(Lang.Get("Util_MEM_NoSelection"),
                            Lang.Get("Util_MEM_Write"), default(double?));
                        return Result.Succeeded; // sin selección, guardar una ranura vacía no aporta nada
                    }

                    var almacen = new DocumentFileStore(doc);
                    string? ranura = MemoriaUi.ElegirRanura(uiApp,
                        almacen,
                        ModoRanura.Guardar);
                    // Closing the slot window without a choice cancels the command, and nothing is
                    // written.
                    if (ranura is null) return Result.Cancelled;

                    // The previous content must be read before Save, because Save replaces it and
                    // its count is needed for the message.
                    Snapshot previo = SlotNaming.Deserialize(ranura, almacen.Load(ranura));
                    // The selection is stored as unique ids obtained from the document, together
                    // with the current UTC time.
                    Snapshot guardado = SlotNaming.Save(
                        almacen,
                        ranura,
                        DocumentFileStore.GetUniqueIds(doc, ids),
                        DateTime.UtcNow);

                    // A slot that held anything gets the overwrite message. For example, 5
                    // elements saved over a slot that held 3 fill SavedOverFmt with 5, the slot
                    // name and 3.
                    string detalle = previo.Cantidad > 0
                        ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            Lang.Get("Util_MEM_SavedOverFmt"),
                            guardado.Cantidad,
                            guardado.Nombre,
                            previo.Cantidad)
                        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            Lang.Get("Util_MEM_SavedFmt"),
                            guardado.Cantidad,
                            guardado.Nombre);

                    Dialogs.Show(detalle, Lang.Get("Util_MEM_Write"), default(double?));
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Errors are returned to the host through message and are not logged here.
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }
    }
}
