/*
 * Computes steel weight per concrete volume for a set of picked elements and shows the result with
 * a per-element breakdown. Each picked Rebar adds its weight in kilograms, worked out from its
 * nominal diameter and total length. Any other element adds its computed volume in cubic metres,
 * but only when that volume is positive. The ratio is total kilograms over total cubic metres, and
 * it is 0 when no volume was found. The command only reads the model and opens no transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.UI.Views;
using Evvilin.Core.Services;
using RebarPlacement;
using System;
using System.Collections.Generic;

namespace RalnoVan.Commands.RebarAnalysis
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdRatioRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                if (!App.IsActivated()) { App.ShowServicePortal(); if (!App.IsActivated()) return Result.Cancelled; }

                // Pick one or more elements
                var refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                    new MultiCategoryFilter(),
                    Localization.Lang.Get("RatioRebar_SelectPrompt"));
                // An empty pick cancels before any totals are built.
                if (refs == null || refs.Count == 0) return Result.Cancelled;

                double totalConcreteVol = 0;
                double totalSteelWeight = 0;
                var details = new List<RatioRebarWindow.DetailItem>();

                foreach (var reference in refs)
                {
                    var elem = doc.GetElement(reference.ElementId);
                    if (elem == null) continue;

                    if (elem is Rebar rebar)
                    {
                        var barType = doc.GetElement(rebar.GetTypeId()) as RebarBarType;
                        string name = barType?.Name ?? "Unknown";
                        // The nominal diameter is stored in feet; multiplying by 304.8 and
                        // rounding gives whole millimetres, e.g. 0.0525 ft gives 16.002, rounded
                        // to 16 mm. A bar type that does not resolve gives 0 mm.
                        double dia = Math.Round((barType?.BarNominalDiameter ?? 0) * 304.8, 0);
                        var lenP = rebar.get_Parameter(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH);
                        double len = lenP?.AsDouble() ?? 0;
                        // Total length is in feet and already covers every bar; 0.3048 turns it
                        // into metres, e.g. 60 ft = 18.288 m.
                        double totalLen = len * 0.3048;
                        // Each bar's weight is rounded to two places before it is added, so the
                        // total is a sum of rounded values.
                        double weight = Math.Round(DialogExtensions.CalculateBarWeight(dia) * totalLen, 2);
                        totalSteelWeight += weight;
                        var shapeElem = doc.GetElement(rebar.GetShapeId());
                        string shapeName = shapeElem?.Name ?? "";
                        string spec = (barType?.Name ?? "Rebar") + " : Shape " + shapeName;
                        details.Add(new RatioRebarWindow.DetailItem(
                            Localization.Lang.Get("RatioRebar_CatRebar"), spec, weight, "kg"));
                    }
                    else
                    {
                        string name = elem.Category?.Name ?? "Element";
                        var volParam = elem.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                        double volFt3 = volParam?.AsDouble() ?? 0;
                        // 0.0283168 is cubic metres per cubic foot, so 100 ft³ becomes 2.832 m³,
                        // rounded to three places. An element without this parameter reads 0 and
                        // is left out of both the total and the breakdown.
                        double volM3 = Math.Round(volFt3 * 0.0283168, 3);
                        if (volM3 > 0)
                        {
                            totalConcreteVol += volM3;
                            string spec = GetTypeName(doc, elem);
                            details.Add(new RatioRebarWindow.DetailItem(name, spec, volM3, "m³"));
                        }
                    }
                }

                // With neither volume nor weight there is nothing to show, so no window opens.
                if (totalConcreteVol <= 0 && totalSteelWeight <= 0)
                {
                    TaskDialog.Show("RalnoVan", Localization.Lang.Get("RatioRebar_NoData"));
                    return Result.Cancelled;
                }

                // Example: 120.5 kg over 2.832 m³ gives 42.55 kg/m³. Steel with no volume yields 0
                // instead of dividing by zero.
                double ratio = totalConcreteVol > 0
                    ? Math.Round(totalSteelWeight / totalConcreteVol, 2)
                    : 0;

                // The totals are rounded to two places only here, after the ratio was computed
                // from the unrounded totals, so dividing the displayed totals can differ slightly
                // from the displayed ratio.
                var data = new RatioRebarWindow.RatioData(
                    Math.Round(totalConcreteVol, 2),
                    Math.Round(totalSteelWeight, 2),
                    ratio,
                    details);

                var win = new RatioRebarWindow(data);
                DialogExtensions.ShowDialogSafe(win);

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdRatioRebar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns the element type's name when the element has a type id that resolves, and
        /// otherwise falls back to the element's own name.
        /// </summary>
        private static string GetTypeName(Document doc, Element elem)
        {
            ElementId typeId = elem.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                var typeElem = doc.GetElement(typeId);
                if (typeElem != null) return typeElem.Name;
            }
            return elem.Name;
        }
    }
}
