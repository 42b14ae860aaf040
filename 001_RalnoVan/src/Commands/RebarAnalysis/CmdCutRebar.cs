/*
 * Collects the rebar the user picks into counts per bar size and straight length, then shows them
 * in the cut rebar window. For each picked Rebar it reads the type name, the nominal diameter and
 * the "Straight Length" parameter, converts them from Revit's internal feet to whole millimetres,
 * and adds its bar position count. Entries with the same type name and rounded length are summed
 * in a dictionary. They are then turned into CutRebarEntry records and loaded through
 * CutRebarService.FromPairs. The command is read-only. A cancelled pick returns Cancelled, and any
 * other exception is logged and returned as Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.RebarAnalysis;

/// <summary>
/// Pick rebar elements in Revit → collect unique bar sizes (diameter) and
/// straight lengths with their bar counts → open the cut rebar tool window.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class CmdCutRebar : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc.Document;

        try
        {
            if (!App.IsActivated())
            {
                App.ShowServicePortal();
                if (!App.IsActivated()) return Result.Cancelled;
            }

            // Pick objects
            var refs = uidoc.Selection.PickObjects(
                ObjectType.Element,
                new RebarSelectionFilter(),
                Localization.Lang.Get("CutRebar_SelectPrompt"));
            // An empty pick returns Cancelled instead of opening an empty window.
            if (refs == null || refs.Count == 0) return Result.Cancelled;

            // Collect unique (BarSizeName, StraightLength) pairs
            var pairSet = new Dictionary<(string BarName, double LengthMm), (double DiaMm, int Count)>();

            foreach (var r in refs)
            {
                var rebar = doc.GetElement(r.ElementId) as Rebar;
                // Picked elements that do not cast to Rebar are skipped and add nothing to any
                // count.
                if (rebar == null) continue;

                // Get bar size
                var typeId = rebar.GetTypeId();
                var rbt = doc.GetElement(typeId) as RebarBarType;
                string barName = rbt?.Name ?? "Unknown";
                // 304.8 is millimetres per foot. A missing bar type gives the name "Unknown" and a
                // diameter of 0.
                double diaMm = Math.Round((rbt?.BarNominalDiameter ?? 0) * 304.8, 0);

                // Get straight length
                double straightFt = rebar.LookupParameter("Straight Length")?.AsDouble() ?? 0;
                double straightMm = Math.Round(straightFt * 304.8, 0);

                // Number of bars in this group
                int count = rebar.NumberOfBarPositions;
                // A set that reports fewer than one position still counts as one bar.
                if (count < 1) count = 1;

                // The key uses the rounded length, so lengths within half a millimetre merge.
                // Example: two "T12" sets of 9.84252 ft (3000 mm) with 5 and 3 positions give one
                // entry with Count 8. The stored diameter is the one from the last set merged.
                var key = (barName, straightMm);
                if (pairSet.TryGetValue(key, out var existing))
                    pairSet[key] = (diaMm, existing.Count + count);
                else
                    pairSet[key] = (diaMm, count);
            }

            // Convert dictionary to list
            var pairs = pairSet.Select(kv => new CutRebarService.CutRebarEntry(kv.Key.BarName, kv.Value.DiaMm, kv.Key.LengthMm, kv.Value.Count)).ToList();

            if (pairs.Count == 0)
            {
                TaskDialog.Show("RalnoVan", Localization.Lang.Get("CutRebar_NoRebar"));
                return Result.Cancelled;
            }

            // Load data into service
            var service = CutRebarService.FromPairs(pairs);

            // Open the tool window
            var win = new CutRebarWindow(service);
            DialogExtensions.ShowDialogSafe(win);

            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdCutRebar failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
