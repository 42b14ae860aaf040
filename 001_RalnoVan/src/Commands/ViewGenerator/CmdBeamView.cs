/*
 * Generates Revit section views for picked structural framing elements. It checks activation,
 * takes a multi-element pick through BeamSelectionFilter, and reads the section choices and offset
 * from BeamViewWindow. Within one manual transaction it then asks SectionViewFactory for a long
 * and/or cross section per element, and afterwards reports how many it asked for. Escape during
 * picking returns Cancelled; any other exception is logged and returns Failed.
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
    public sealed class CmdBeamView : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            try
            {
                if (!App.IsActivated())
                {
                    App.ShowServicePortal();
                    // Re-checking after the portal closes lets a user who activates there carry on
                    // without restarting the command.
                    if (!App.IsActivated()) return Result.Cancelled;
                }
                var refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new BeamSelectionFilter(),
                    Lang.Get("View_SelBeams"));

                if (refs.Count == 0)
                    return Result.Cancelled;

                var window = new BeamViewWindow();
                // ShowDialogSafe yields null when the window cannot open, so testing for true
                // treats both Cancel and a failed launch as cancellation.
                if (DialogExtensions.ShowDialogSafe(window) != true) return Result.Cancelled;

                using (Transaction trans = new Transaction(doc, Lang.Get("Tx_BeamView")))
                {
                    trans.Start();

                    SectionViewFactory generator = new(doc);
                    // Counts each CreateSectionAligned call that returned without throwing; a beam
                    // with both options ticked adds two.
                    int createdCount = 0;

                    foreach (Reference reference in refs)
                    {
                        Element elem = doc.GetElement(reference.ElementId);
                        if (elem == null) continue;
                        string viewName = "Beam Section - " + elem.Name;

                        if (window.CreateLongSection)
                        {
                            // The last argument picks the orientation: true for the long section,
                            // false for the cross section below.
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
                    }
                    trans.Commit();
                    TaskDialog.Show("RalnoVan",
                        string.Format(Lang.Get("View_Created"), createdCount));
                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdBeamView failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
