/*
 * Creates one straight, hookless bar between two points the user picks, hosted by an element
 * selected first. After the points are picked, QuickRebarWindow offers the sorted bar type names,
 * and the chosen name is resolved to a RebarBarType. The transaction opens only after all of this,
 * so every cancel path before it leaves the document untouched. The bar's plane normal is derived
 * from its direction so that it stays perpendicular to the bar.
 */
using System;

namespace RalnoVan.Commands.ModifyRebar;
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class CmdQuickRebar : Autodesk.Revit.UI.IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        Autodesk.Revit.UI.UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Autodesk.Revit.DB.Document doc = uiDoc.Document;
        try
        {
            // Activation is retried once through the service portal, and a second failure returns
            // Cancelled.
            if (!global::RalnoVan.App.IsActivated())
            {
                global::RalnoVan.App.ShowServicePortal();
                if (!global::RalnoVan.App.IsActivated())
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }
            // No selection filter is passed here, so any element can be picked as the host.
            // Whether it can take rebar only shows when the bar is created, and an exception there
            // ends in the Failed branch.
            Autodesk.Revit.DB.Reference hostRef = uiDoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, RalnoVan.Localization.Lang.Get("QuickRebar_SelHost"));
            Autodesk.Revit.DB.Element hostElem = doc.GetElement(hostRef.ElementId);
            if (hostElem == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            Autodesk.Revit.DB.XYZ startPt = uiDoc.Selection.PickPoint(RalnoVan.Localization.Lang.Get("QuickRebar_PickStart"));
            Autodesk.Revit.DB.XYZ endPt = uiDoc.Selection.PickPoint(RalnoVan.Localization.Lang.Get("QuickRebar_PickEnd"));
            // Points closer than 0.01 ft (about 3 mm) would give a degenerate line, so the command
            // cancels before Line.CreateBound is called.
            if (startPt.DistanceTo(endPt) < 0.01)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            System.Collections.Generic.List<string> barTypeNames = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Structure.RebarBarType, string>(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Structure.RebarBarType>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.RebarBarType))), ((Autodesk.Revit.DB.Structure.RebarBarType bt) => ((Autodesk.Revit.DB.Element)bt).Name)), ((string n) => n)));
            global::RalnoVan.UI.Views.QuickRebarWindow win = new global::RalnoVan.UI.Views.QuickRebarWindow(barTypeNames);
            if (!global::RebarPlacement.DialogExtensions.ShowDialogSafe(win).GetValueOrDefault())
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            string selectedBarTypeName = win.SelectedBarType;
            // An empty or missing selection cancels even after the dialog returned OK.
            if (string.IsNullOrEmpty(selectedBarTypeName))
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // The chosen name is resolved back to a bar type element, and a name with no match
            // cancels.
            Autodesk.Revit.DB.Structure.RebarBarType barType = global::RebarPlacement.DialogExtensions.FindRebarBarType(doc, selectedBarTypeName);
            if (barType == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            global::RebarPlacement.RebarLogger.LogInfo("CmdQuickRebar: creating rebar");
            using Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc, RalnoVan.Localization.Lang.Get("Tx_QuickRebar"));
            trans.Start();
            System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> curves = new System.Collections.Generic.List<Autodesk.Revit.DB.Curve> { Autodesk.Revit.DB.Line.CreateBound(startPt, endPt) };
            Autodesk.Revit.DB.XYZ dir = (endPt - startPt).Normalize();
            // The plane normal has to be perpendicular to the bar. Steep bars, where |Z| > 0.7
            // (about 44° or more from horizontal), take X as the base axis. Flatter bars take Z.
            // The part of that axis along the bar is removed, leaving a normal square to the bar.
            Autodesk.Revit.DB.XYZ axis = (Math.Abs(dir.Z) > 0.7) ? Autodesk.Revit.DB.XYZ.BasisX : Autodesk.Revit.DB.XYZ.BasisZ;
            // Example: a bar along (0.6, 0, 0.8) has |Z| = 0.8, which is above 0.7, so X is used.
            // Removing 0.6 × dir from X leaves (0.64, 0, -0.48), which normalizes to (0.8, 0,
            // -0.6) and has a zero dot product with the bar. A flat bar along X keeps Z as its
            // normal.
            Autodesk.Revit.DB.XYZ normal = (axis - dir.Multiply(dir.DotProduct(axis))).Normalize();
            Autodesk.Revit.DB.Structure.Rebar.CreateFromCurves(doc, Autodesk.Revit.DB.Structure.RebarStyle.Standard, barType, (Autodesk.Revit.DB.Structure.RebarHookType)null, (Autodesk.Revit.DB.Structure.RebarHookType)null, hostElem, normal, curves, Autodesk.Revit.DB.Structure.RebarHookOrientation.Left, Autodesk.Revit.DB.Structure.RebarHookOrientation.Left, true, true);
            trans.Commit();
            global::RebarPlacement.RebarLogger.LogInfo("CmdQuickRebar: completed");
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Pressing Escape during any of the three picks ends here as Cancelled.
            return Autodesk.Revit.UI.Result.Cancelled;
        }
        catch (Exception ex)
        {
            global::RebarPlacement.RebarLogger.LogExceptionWithContext("CmdQuickRebar failed", ex);
            message = ex.Message;
            return Autodesk.Revit.UI.Result.Failed;
        }
    }
}
