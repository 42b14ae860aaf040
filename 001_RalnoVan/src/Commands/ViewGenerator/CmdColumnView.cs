/*
 * Creates section views for structural columns the user picks. After an activation check,
 * ColumnViewWindow supplies which sections to make and a shared offset. One manual transaction
 * then calls SectionViewFactory for each picked column, naming the views from the column's name,
 * and a dialog shows the count after commit. Cancelling any prompt returns Cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using RalnoVan.Localization;
using RalnoVan.UI.Views;
using RebarPlacement;
using System;

namespace RalnoVan.Commands.ViewGenerator
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdColumnView : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            try
            {
                if (!App.IsActivated())
                {
                    App.ShowServicePortal();
                    // If the portal closes with the add-in still inactive, the command stops as
                    // Cancelled rather than Failed.
                    if (!App.IsActivated()) return Result.Cancelled;
                }

                var refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element, new ColumnSelectionFilter(), Lang.Get("View_SelColumns"));
                // An empty pick ends the command before any dialog or transaction is opened.
                if (refs.Count == 0)
                    return Result.Cancelled;

                var window = new ColumnViewWindow();
                if (DialogExtensions.ShowDialogSafe(window) != true)
                    return Result.Cancelled;

                using (Transaction trans = new Transaction(doc, Lang.Get("Tx_ColumnView")))
                {
                    trans.Start();

                    SectionViewFactory generator = new(doc);
                    int createdCount = 0;

                    foreach (Reference reference in refs)
                    {
                        Element elem = doc.GetElement(reference.ElementId);
                        // References whose element no longer resolves are skipped without
                        // counting.
                        if (elem == null) continue;
                        string viewName = "Column Section - " + elem.Name;

                        // 创建长立面
                        if (window.CreateLongSection)
                        {
                            generator.CreateSectionAligned(
                                elem, viewName + " (Long)",
                                window.OffsetMm, true);
                            createdCount++;
                        }

                        // 创建短立面
                        if (window.CreateCrossSection)
                        {
                            generator.CreateSectionAligned(
                                elem, viewName + " (Cross)",
                                window.OffsetMm, false);
                            createdCount++;
                        }
                    }
                    // Commit happens only after every column is processed, so the new views form a
                    // single undoable step.
                    trans.Commit();
                    TaskDialog.Show(
                        "RalnoVan",
                        string.Format(Lang.Get("View_Created"), createdCount));

                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // The using block has already disposed the uncommitted transaction by this point,
                // which rolls back any sections created before the exception.
                RebarLogger.LogExceptionWithContext("CmdColumnView failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
