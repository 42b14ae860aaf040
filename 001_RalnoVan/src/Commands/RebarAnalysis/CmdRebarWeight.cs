/*
 * Shows the total weight of rebar the user picks and lets the window trigger further picks.
 * SelectAndCalculate handles the first pick and is also called by both callbacks passed to
 * RebarWeightWindow. It returns kilograms rounded to two places, or -1 when nothing was picked.
 * The two callbacks differ only when a pick is empty, cancelled or throws: the first then returns
 * 0 and the second returns -1.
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

namespace RalnoVan.Commands.RebarAnalysis
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdRebarWeight : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                if (!App.IsActivated()) { App.ShowServicePortal(); if (!App.IsActivated()) return Result.Cancelled; }

                double initialTotal = SelectAndCalculate(uiDoc, doc);
                // Only an empty pick yields -1; picked bars whose lengths read 0 give a total of
                // 0, and the window still opens.
                if (initialTotal < 0) return Result.Cancelled;

                var win = new RebarWeightWindow(
                    initialTotal,
                    () =>
                    {
                        // A cancelled pick or other error becomes a return value here, and other
                        // errors are first shown in a dialog, so the callback returns a number
                        // instead of throwing.
                        try
                        {
                            double t = SelectAndCalculate(uiDoc, doc);
                            return t >= 0 ? t : 0;
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return 0; }
                        catch (Exception ex) { TaskDialog.Show("RalnoVan", ex.Message); return 0; }
                    },
                    () =>
                    {
                        try
                        {
                            double t = SelectAndCalculate(uiDoc, doc);
                            return t >= 0 ? t : -1;
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return -1; }
                        catch (Exception ex) { TaskDialog.Show("RalnoVan", ex.Message); return -1; }
                    });
                DialogExtensions.ShowDialogSafe(win);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdRebarWeight failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static double SelectAndCalculate(UIDocument uiDoc, Document doc)
        {
            var refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                new RebarSelectionFilter(), Localization.Lang.Get("RebarWeight_SelectPrompt"));
            // -1 rather than 0 marks an empty pick, so callers can tell it apart from a real zero
            // total.
            if (refs == null || refs.Count == 0) return -1;

            double totalWeight = 0;
            foreach (var reference in refs)
            {
                var rebar = doc.GetElement(reference.ElementId) as Rebar;
                if (rebar == null) continue;

                var typeElem = doc.GetElement(rebar.GetTypeId()) as RebarBarType;
                // The diameter goes from feet to whole millimetres, the form CalculateBarWeight
                // takes; a type that does not resolve gives 0 mm.
                double diamMm = Math.Round((typeElem?.BarNominalDiameter ?? 0) * 304.8, 0);

                var lengthParam = rebar.get_Parameter(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH);
                double lengthFt = lengthParam?.AsDouble() ?? 0;
                double lengthM = lengthFt * 0.3048;

                // Weight is unit weight for the diameter times metres; the total length already
                // covers every bar of the set.
                totalWeight += DialogExtensions.CalculateBarWeight(diamMm) * lengthM;
            }

            // Rounding is applied once to the sum, whereas CmdRatioRebar rounds each bar before
            // adding, so the two commands can differ in the last digit for the same bars.
            return Math.Round(totalWeight, 2);
        }
    }
}
