/*
 * Creates section views for structural foundation elements picked through BorePileSelectionFilter.
 * FootingViewWindow decides which of three views to make per element and the offset they share.
 * Long and cross sections go through CreateSectionAligned with an orientation flag, while the plan
 * view uses CreateSection without one. Everything runs in one manual transaction, and the number
 * of views requested is reported after commit.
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
    public sealed class CmdFootingView : IExternalCommand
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
                    if (!App.IsActivated()) return Result.Cancelled;
                }

                var refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element, new BorePileSelectionFilter(), Lang.Get("View_SelFootings"));
                if (refs.Count == 0)
                    return Result.Cancelled;

                var window = new FootingViewWindow();
                // A null result from a dialog that failed to open also ends here as Cancelled.
                if (DialogExtensions.ShowDialogSafe(window) != true)
                    return Result.Cancelled;

                using (Transaction trans = new Transaction(doc, Lang.Get("Tx_FootingView")))
                {
                    trans.Start();

                    SectionViewFactory generator = new(doc);
                    int createdCount = 0;

                    foreach (Reference reference in refs)
                    {
                        Element elem = doc.GetElement(reference.ElementId);
                        // Skips references that no longer resolve to an element; nothing is
                        // counted for them.
                        if (elem == null) continue;
                        string viewName = "Footing Section - " + elem.Name;

                        if (window.CreateLongSection)
                        {
                            generator.CreateSectionAligned(
                                elem, viewName + " (Long)",
                                window.OffsetMm, true);
                            createdCount++;
                        }

                        if (window.CreateCrossSection)
                        {
                            generator.CreateSectionAligned(
                                elem, viewName + " (Cross)",
                                window.OffsetMm, false);
                            createdCount++;
                        }

                        if (window.CreatePlanSection)
                        {
                            // Unlike the two calls above, this one passes no orientation flag; all
                            // three views reuse the same offset value from the window.
                            generator.CreateSection(
                                elem, viewName + " (Plan)",
                                window.OffsetMm);
                            createdCount++;
                        }
                    }

                    // All views are committed together, so undo removes the whole batch at once.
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
                // Disposal of the uncommitted transaction by the using block has already rolled
                // back views made earlier in the loop, so none of this run's views remain.
                RebarLogger.LogExceptionWithContext("CmdFootingView failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
