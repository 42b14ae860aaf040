/*
 * Removes CAD drawings placed in the model and, optionally, CAD types that no placed drawing uses.
 * Placed ImportInstance elements are split into imported and linked groups, and the user chooses
 * between all of them, only imported ones or only linked ones. The chosen instances are deleted
 * first, and their types are deleted afterwards, in a single transaction. Unused types are added
 * to the deletion only when the first, all-inclusive option is picked. The outcome is logged and
 * then shown in a modal window owned by the main application window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using ErrorLogger = Diagnostics2.ErrorLogger;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Quita los dibujos CAD (DWG/DGN/DXF) vinculados o importados del modelo y
    /// limpia los archivos CAD que quedan cargados aunque no tengan ningún dibujo
    /// colocado. Los tipos de referencia se borran en la misma transacción.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdRemoveCAD : IExternalCommand
    {
        /// <summary>
        /// The busy indicator covers the whole command, including the licence check and the
        /// dialogs. The command returns Cancelled when there is no document or nothing is chosen,
        /// and Failed, with the exception text in message, when anything throws.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // COMUTADOR OPERATIVO: exige licencia. Sin servicio activo se
                // abre el portal de licencias; si el usuario cierra sin activar, salimos.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // The check runs again after the portal closes, so an activation made there
                    // lets the command continue.
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                try
                {
                    UIApplication uiApp = commandData.Application;
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    // Without an active UI document, doc is null and the command cancels without
                    // any notice.
                    if (doc is null) return Result.Cancelled;

                    // Todos los dibujos colocados.
                    List<ImportInstance> todos = new FilteredElementCollector(doc)
                        .OfClass(typeof(ImportInstance))
                        .Cast<ImportInstance>()
                        .ToList();

                    var importados = new List<ImportInstance>();
                    var vinculados = new List<ImportInstance>();
                    foreach (ImportInstance c in todos)
                    {
                        bool link;
                        try { link = c.IsLinked; }
                        catch (Exception ex) { link = true; ErrorLogger.LogError("Utilidades", "CmdRemoveCAD.Execute", "No se pudo saber si el CAD es vinculo o importacion; se trata como vinculo", ex); }
                        (link ? vinculados : importados).Add(c);
                    }

                    // Tipos de CAD que DIBUJAN algo. Los CADLinkType sin instancia
                    // colocada son archivos sueltos y los aislaremos aparte.
                    var conDibujo = new HashSet<ElementId>();
                    // Type ids are gathered from every placed drawing, not only from the subset
                    // the user will choose. A type therefore counts as unused only when nothing in
                    // the model draws it.
                    foreach (ImportInstance c in todos)
                    {
                        try { conDibujo.Add(c.GetTypeId()); } catch (Exception ex) { ErrorLogger.LogException("Utilidades", "CmdRemoveCAD.Execute", ex); }
                    }
                    // For example, if the model holds types A, B and C and has placed instances
                    // only of A, then sueltos is [B, C].
                    var sueltos = new FilteredElementCollector(doc).OfClass(typeof(CADLinkType))
                        .Where(x => !conDibujo.Contains(x.Id))
                        .Select(x => x.Id)
                        .ToList();

                    // With no placed drawings and no unused types, the "0" result is shown instead
                    // of the options dialog, and the command still succeeds.
                    if (todos.Count == 0 && sueltos.Count == 0)
                    {
                        ShowResult(uiApp, "0", Lang.Get("Util_NoCAD"));
                        return Result.Succeeded;
                    }

                    // Arranca con todo; después, los subconjuntos que haya.
                    var opciones = new List<(string, string)>
                    {
                        (string.Format(Lang.Get("Util_RemoveCAD_All"), importados.Count, vinculados.Count),
                         sueltos.Count > 0
                             ? string.Format(Lang.Get("Util_RemoveCAD_Hidden"), sueltos.Count)
                             : null)
                    };
                    // opciones and variantes are parallel lists, so the dialog index i selects
                    // variantes[i]. Index 0 is always every drawing. The subset options are added
                    // only when they are not empty. With 3 imported and 0 linked drawings, the
                    // lists are [all, imported], so index 1 means the imported ones.
                    var variantes = new List<List<ImportInstance>> { todos };
                    if (importados.Count > 0)
                    {
                        opciones.Add((string.Format(Lang.Get("Util_RemoveCAD_Imp"), importados.Count), null));
                        variantes.Add(importados);
                    }
                    if (vinculados.Count > 0)
                    {
                        opciones.Add((string.Format(Lang.Get("Util_RemoveCAD_Link"), vinculados.Count), null));
                        variantes.Add(vinculados);
                    }

                    int indice = OpcionesWindow.Preguntar(Lang.Get("Util_RemoveCAD"), Lang.Get("Util_RemoveCAD_Q"), opciones.ToArray());
                    // Any index outside variantes gives an empty list, which the cancel check
                    // below then treats as no choice.
                    List<ImportInstance> aRetirar = indice >= 0 && indice < variantes.Count
                        ? variantes[indice]
                        : new List<ImportInstance>();
                    // Unused types go with option 0 only. If option 0 is picked with no placed
                    // drawings and 2 unused types, aRetirar is empty but tambienSueltos is true,
                    // so the command carries on.
                    bool tambienSueltos = indice == 0 && sueltos.Count > 0;

                    if (aRetirar.Count == 0 && !tambienSueltos) return Result.Cancelled;

                    int borrados = 0, tipos = 0, noBorrados = 0;
                    // This is a set, so a type shared by several instances is recorded once and
                    // deleted once.
                    var tiposAlAire = new HashSet<ElementId>();
                    using (Transaction tx = new Transaction(doc, "Eliminar CAD · Evvilin"))
                    {
                        tx.Start();

                        // 1) Se borran los dibujos y se anotan sus tipos.
                        var ids = new List<ElementId>();
                        // Each type id is read before the deletion, because the instance no longer
                        // exists afterwards.
                        foreach (ImportInstance c in aRetirar)
                        {
                            try { tiposAlAire.Add(c.GetTypeId()); } catch (Exception ex) { ErrorLogger.LogException("Utilidades", "CmdRemoveCAD.Execute", ex); }
                            ids.Add(c.Id);
                        }
                        if (ids.Count > 0)
                        {
                            try
                            {
                                // doc.Delete devuelve todo lo eliminado; se cuenta lo que ya no existe.
                                ICollection<ElementId> enRealidad = doc.Delete(ids);
                                // The count keeps only returned ids that no longer resolve to an
                                // element. A null result falls back to the number of ids
                                // requested.
                                borrados = enRealidad != null
                                    ? enRealidad.Count(id => doc.GetElement(id) == null)
                                    : ids.Count;
                                // When the filtered count is zero, the number requested is used
                                // instead. For example, 4 requested ids with no survivors found
                                // gives 4.
                                if (borrados == 0) borrados = ids.Count;
                            }
                            catch (Exception ex)
                            {
                                // Si el bloque falla, reintentamos uno a uno para borrar lo que se deje.
                                ErrorLogger.LogError("Utilidades", "CmdRemoveCAD.Execute", "El borrado en bloque falló; se reintenta uno a uno: " + ex.Message, ex);
                                // The count restarts at zero, and each id is then deleted on its
                                // own. Successes and failures are counted separately, so one
                                // drawing that cannot be deleted does not stop the others.
                                borrados = 0;
                                foreach (ElementId id in ids)
                                {
                                    try { doc.Delete(id); borrados++; }
                                    catch (Exception exUno) { noBorrados++; ErrorLogger.LogError("Utilidades", "CmdRemoveCAD.Execute", "No se pudo borrar un dibujo CAD del modelo", exUno); }
                                }
                            }
                        }

                        // 2) Los archivos fantasma los quitamos dentro de la misma
                        //    transacción. Si alguno falla, se registra sin deshacer
                        //    el borrado anterior.
                        if (indice == 0) foreach (ElementId sueltoId in sueltos) tiposAlAire.Add(sueltoId);

                        // For option 0 this set also holds the unused types.
                        foreach (ElementId tipoId in tiposAlAire)
                        {
                            // Invalid ids are skipped here.
                            if (tipoId == null || tipoId == ElementId.InvalidElementId) continue;
                            try
                            {
                                if (doc.GetElement(tipoId) == null) continue; // ya se quitó con su instancia
                                doc.Delete(tipoId);
                                // Only explicit type deletions are counted. A type that
                                // disappeared together with its instance was already skipped
                                // above.
                                tipos++;
                            }
                            catch (Exception ex)
                            {
                                // A failed type is logged, the loop moves on, and the instance
                                // deletions are still committed below.
                                ErrorLogger.LogError("Utilidades", "CmdRemoveCAD.Execute", "Un archivo CAD no se pudo quitar del proyecto", ex);
                            }
                        }

                        // Committing applies the instance deletions and the type deletions
                        // together.
                        tx.Commit();
                    }

                    ErrorLogger.LogException("Utilidades", $"Eliminar CAD: {borrados} dibujo(s), {tipos} archivo(s) fuera del proyecto" + (noBorrados > 0 ? $", {noBorrados} sin poder borrar" : ""));
                    // The headline figure is the number of drawings removed plus the number of
                    // CAD types removed on their own.
                    ShowResult(uiApp, (borrados + tipos).ToString(), Lang.Get("Util_RemoveCAD_Done"));
                    return Result.Succeeded;
                }
                catch (Exception ex) { message = ex.Message; return Result.Failed; }
            }
        }

        /// <summary>
        /// Muestra la cifra en la ventana de resultado de utilidades, anclada a Revit.
        /// </summary>
        private static void ShowResult(UIApplication uiApp, string big, string sub)
        {
            var w = new UtilResultWindow(Lang.Get("Util_RemoveCAD"), big, sub, null);
            IntPtr owner = uiApp.MainWindowHandle;
            // Setting the owner through WindowInteropHelper keeps the dialog above the main
            // window. When the handle is zero, the dialog opens without an owner.
            if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(w) { Owner = owner };
            w.ShowDialog();
        }
    }
}
