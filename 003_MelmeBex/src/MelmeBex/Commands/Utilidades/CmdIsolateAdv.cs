/*
 * Runs one hide/isolate operation on the active view. It captures the view and the selection,
 * checks them, and asks for the mode in a dialog. It then applies the chosen operation inside a
 * single transaction and reports a count and a localized message. The whole command runs under a
 * busy indicator. Any exception ends it as Failed, with the exception text as the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Localization;
using MelmeBex.UI;
using MelmeBex.UI.Views;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using App.BrickEdges;
using ContractDocuments;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Aislar avanzado: en la vista activa aisla u oculta temporalmente la
    /// seleccion, la aisla de forma permanente, aisla sus categorias o
    /// restablece el modo temporal de ocultar/aislar.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdIsolateAdv : IExternalCommand
    {
        /// <inheritdoc/>
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // The busy indicator stays open for the whole command, the dialog included.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
                try
                {
                    UIApplication app = commandData.Application;
                    UIDocument uiDoc  = app.ActiveUIDocument;
                    Document doc      = uiDoc?.Document;
                    if (uiDoc == null || doc == null) return Result.Cancelled;

                    // La seleccion se captura ANTES de abrir la ventana: despues
                    // de un dialogo no esta garantizado que siga viva.
                    View    vista      = doc.ActiveView;
                    var     seleccion  = new List<ElementId>(uiDoc.Selection.GetElementIds());

                    // A missing view or a view template ends the command with a message. It still
                    // returns Succeeded, not Cancelled.
                    if (vista == null || vista.IsTemplate)
                    {
                        UtilUi.Show(app, Lang.Get("Util_ISO"), "—", Lang.Get("Util_ISO_BadView"));
                        return Result.Succeeded;
                    }

                    var ventana = new IsolateWindow(seleccion.Count);
                    UtilUi.Own(ventana, app);
                    if (ventana.ShowDialog() != true) return Result.Cancelled;

                    IsolateMode modo = ventana.SelectedMode;
                    // Only Reset works without a selection. Every other mode stops here, before a
                    // transaction is opened.
                    if (modo != IsolateMode.Reset && seleccion.Count == 0)
                    {
                        UtilUi.Show(app, Lang.Get("Util_ISO"), "0", Lang.Get("Util_ISO_NoSelection"));
                        return Result.Succeeded;
                    }

                    int    contadas;
                    string donde;

                    // All modes share this transaction. If an exception is thrown before Commit,
                    // disposing the transaction discards the changes.
                    using (Transaction tx = new Transaction(doc, "Aislar · Evvilin"))
                    {
                        tx.Start();

                        switch (modo)
                        {
                            case IsolateMode.SelectionTemporary:
                                vista.IsolateElementsTemporary(seleccion);
                                contadas = seleccion.Count;
                                donde    = Lang.Get("Util_ISO_DoneTemp");
                                break;

                            case IsolateMode.SelectionPermanent:
                                // A permanent isolation is made by isolating temporarily first and
                                // then converting the temporary state into permanent hiding in the
                                // view.
                                vista.IsolateElementsTemporary(seleccion);
                                vista.ConvertTemporaryHideIsolateToPermanent();
                                contadas = seleccion.Count;
                                donde    = Lang.Get("Util_ISO_DonePerm");
                                break;

                            case IsolateMode.CategoryTemporary:
                            {
                                // Las categorias de la seleccion, validas y sin repetir.
                                var categorias = seleccion
                                    .Select(id => doc.GetElement(id)?.Category?.Id)
                                    .Where(c => c != null && c != ElementId.InvalidElementId)
                                    .GroupBy(ElementIdConverter.ToLong)
                                    .Select(g => g.First())
                                    .ToList();
                                // Three walls and a door give two categories. Elements with no
                                // category add nothing, so a selection made only of such elements
                                // gives zero.
                                if (categorias.Count == 0)
                                {
                                    // The transaction is rolled back before the early return, so
                                    // the empty case leaves the view unchanged.
                                    tx.RollBack();
                                    UtilUi.Show(app, Lang.Get("Util_ISO"), "0", Lang.Get("Util_ISO_NoCategory"));
                                    return Result.Succeeded;
                                }
                                vista.IsolateCategoriesTemporary(categorias);
                                contadas = categorias.Count;
                                donde    = Lang.Get("Util_ISO_DoneCat");
                                break;
                            }

                            case IsolateMode.HideSelection:
                                vista.HideElementsTemporary(seleccion);
                                contadas = seleccion.Count;
                                donde    = Lang.Get("Util_ISO_DoneHide");
                                break;

                            default:
                                // Handles Reset and any other mode value. It clears temporary
                                // hide/isolate whatever is selected.
                                vista.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                                contadas = 0;
                                donde    = Lang.Get("Util_ISO_DoneReset");
                                break;
                        }

                        tx.Commit();
                    }

                    // In category mode the count is the number of distinct categories, not the
                    // number of elements.
                    UtilUi.Show(app, Lang.Get("Util_ISO"), contadas.ToString(), donde);
                    return Result.Succeeded;
                }
                catch (System.Exception ex)
                {
                    // Revit shows this message when the command returns Failed.
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }
    }
}
