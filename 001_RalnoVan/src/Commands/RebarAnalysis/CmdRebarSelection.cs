/*
 * Selects rebar in the active view that matches filter choices the user makes in a dialog. The
 * command first builds sorted, distinct lists of bar type names, whole-millimetre diameters,
 * partition values and host category names from those bars. These lists are offered in
 * RebarSelectionWindow. After OK, each bar's four values are computed again with the same rules
 * and checked against the chosen lists. The matching ids then replace the current selection. The
 * model itself is not changed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Localization;
using RalnoVan.UI.Views;
using Evvilin.Core.Services;
using RebarPlacement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Commands.RebarAnalysis
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdRebarSelection : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                if (!App.IsActivated()) { App.ShowServicePortal(); if (!App.IsActivated()) return Result.Cancelled; }

                // Scoping the collector to the active view limits the search to rebar in that
                // view.
                var rebars = new FilteredElementCollector(doc, doc.ActiveView.Id)
                    .OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
                if (rebars.Count == 0)
                {
                    TaskDialog.Show("RalnoVan", Lang.Get("RebarSel_NoRebar"));
                    return Result.Cancelled;
                }

                // A bar whose type does not resolve is listed as "Unknown", the same string the
                // filter below builds, so such bars can still be chosen.
                var brands = rebars.Select(r =>
                {
                    var typeElem = doc.GetElement(r.GetTypeId()) as RebarBarType;
                    return typeElem?.Name ?? "Unknown";
                }).Distinct().OrderBy(n => n).ToList();

                // Diameters are offered as text such as "16 mm", and the filter below rebuilds
                // that exact text; if the two formats ever differ, no bar matches.
                var diams = rebars.Select(r =>
                {
                    var typeElem = doc.GetElement(r.GetTypeId()) as RebarBarType;
                    return Math.Round((typeElem?.BarNominalDiameter ?? 0) * 304.8, 0);
                }).Distinct().OrderBy(d => d).Select(d => $"{d:F0} mm").ToList();

                // Empty partition values are not offered, so a bar without a partition can match
                // only when no partition is chosen.
                var partitions = rebars.Select(r =>
                {
                    var param = r.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM);
                    return param?.AsString() ?? "";
                }).Where(p => !string.IsNullOrEmpty(p)).Distinct().OrderBy(p => p).ToList();

                var categories = rebars.Select(r => {
                    var host = doc.GetElement(r.GetHostId());
                    return host?.Category?.Name ?? "";
                }).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c).ToList();

                var win = new RebarSelectionWindow(brands, diams, partitions, categories);
                if (!DialogExtensions.ShowDialogSafe(win).GetValueOrDefault()) return Result.Cancelled;

                // The four values are recomputed for each bar rather than stored, so they must
                // follow the same rules as the lists above.
                var filtered = rebars.Where(r =>
                {
                    var typeElem = doc.GetElement(r.GetTypeId()) as RebarBarType;
                    string brandName = typeElem?.Name ?? "Unknown";
                    double diam = Math.Round((typeElem?.BarNominalDiameter ?? 0) * 304.8, 0);
                    var partParam = r.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM);
                    string partition = partParam?.AsString() ?? "";
                    var host = doc.GetElement(r.GetHostId());
                    string catName = host?.Category?.Name ?? "";

                    // An empty choice list means no restriction on that property. The four tests
                    // combine as AND, so a bar must pass every list that is not empty.
                    if (win.SelectedBarTypes.Count > 0 && !win.SelectedBarTypes.Contains(brandName)) return false;
                    if (win.SelectedDiameters.Count > 0 && !win.SelectedDiameters.Contains($"{diam:F0} mm")) return false;
                    if (win.SelectedPartitions.Count > 0 && !win.SelectedPartitions.Contains(partition)) return false;
                    if (win.SelectedHostCategories.Count > 0 && !win.SelectedHostCategories.Contains(catName)) return false;
                    return true;
                }).ToList();

                if (filtered.Count == 0)
                {
                    TaskDialog.Show("RalnoVan", Lang.Get("RebarSel_NoMatch"));
                    return Result.Cancelled;
                }

                var ids = filtered.Select(r => r.Id).ToList();
                // This replaces the user's current selection instead of adding to it; changing the
                // selection needs no transaction.
                uiDoc.Selection.SetElementIds(ids);
                TaskDialog.Show("RalnoVan", string.Format(Lang.Get("RebarSel_Selected"), filtered.Count));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdRebarSelection failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
