/*
 * Creates straight bars in a picked host from entries the user types into a dialog. The dialog
 * receives the sorted names of every bar type and rebar shape in the document. If the dialog
 * closes with OK and holds at least one entry, the user picks a host. Each entry's millimetre end
 * points become one bound line, and every entry is created inside one transaction. An entry is
 * skipped when its bar type name is not found, when its ends nearly coincide, or when creation
 * throws InvalidOperationException. A final dialog shows how many bars were created out of all
 * entries.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Localization;
using RalnoVan.UI.Views;
using Evvilin.Core.Services;
using RebarPlacement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Commands.RebarAnalysis
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdLoadRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                if (!App.IsActivated()) { App.ShowServicePortal(); if (!App.IsActivated()) return Result.Cancelled; }

                var barTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
                    .Select(bt => bt.Name).OrderBy(n => n).ToList();

                var shapes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarShape)).Cast<RebarShape>()
                    .Select(s => s.Name).OrderBy(n => n).ToList();

                var win = new LoadRebarWindow(barTypes, shapes);
                // A null dialog result counts as a cancel because GetValueOrDefault turns it into
                // false.
                if (!DialogExtensions.ShowDialogSafe(win).GetValueOrDefault()) return Result.Cancelled;
                if (win.RebarEntries.Count == 0) return Result.Cancelled;

                var hostRef = uiDoc.Selection.PickObject(ObjectType.Element,
                    Lang.Get("LoadRebar_PickHost"));
                Element host = doc.GetElement(hostRef.ElementId);
                if (host == null) return Result.Cancelled;

                using var tx = new Transaction(doc, Lang.Get("Tx_LoadRebar"));
                tx.Start();
                int created = 0;
                foreach (var entry in win.RebarEntries)
                {
                    // Each entry has its own try, so an InvalidOperationException from one bar is
                    // swallowed and the loop moves on; any other exception escapes to the outer
                    // catch, and the transaction is then disposed without Commit.
                    try
                    {
                        var bt = DialogExtensions.FindRebarBarType(doc, entry.BarTypeName);
                        if (bt == null) continue;

                        // 304.8 mm make one foot, Revit's internal length unit; for example, 1000
                        // mm becomes about 3.281 ft.
                        const double mmToFt = 1.0 / 304.8;
                        double x1 = entry.X1 * mmToFt, y1 = entry.Y1 * mmToFt, z1 = entry.Z1 * mmToFt;
                        double x2 = entry.X2 * mmToFt, y2 = entry.Y2 * mmToFt, z2 = entry.Z2 * mmToFt;

                        XYZ p1 = new XYZ(x1, y1, z1);
                        XYZ p2 = new XYZ(x2, y2, z2);
                        // 0.01 ft is about 3 mm; shorter spans are skipped because
                        // Line.CreateBound rejects curves that are too short.
                        if (p1.DistanceTo(p2) < 0.01) continue;

                        var curves = new List<Curve> { Line.CreateBound(p1, p2) } as IList<Curve>;
                        XYZ direction = (p2 - p1).Normalize();
                        // The normal must be perpendicular to the bar, so near-vertical bars (|Z|
                        // over 0.7) start from the X axis and others from Z, with the part along
                        // the bar removed.
                        XYZ normal = Math.Abs(direction.Z) > 0.7 ? XYZ.BasisX : XYZ.BasisZ;
                        // Example: a bar along X has direction (1,0,0) and starts from BasisZ,
                        // which has no part along the bar, so the normal stays (0,0,1). A bar at
                        // 45° in XZ has direction (0.707,0,0.707), and |Z| 0.707 exceeds 0.7, so
                        // it starts from BasisX; (1,0,0) minus 0.707·(0.707,0,0.707) gives
                        // (0.5,0,-0.5), which normalises to (0.707,0,-0.707).
                        normal = (normal - direction * normal.DotProduct(direction)).Normalize();

                        // No hook types are passed, so the bar has no hooks. The two true flags
                        // let Revit reuse a matching shape or create a new one.
                        var r = Rebar.CreateFromCurves(doc, RebarStyle.Standard, bt,
                            null, null, host, normal, curves,
                            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                        created++;
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                }
                tx.Commit();

                // The message shows created bars against all entries, so the difference is the
                // number of skipped entries.
                TaskDialog.Show("RalnoVan",
                    string.Format(Lang.Get("LoadRebar_Result"), created, win.RebarEntries.Count));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdLoadRebar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
