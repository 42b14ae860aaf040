/*
 * Adds a short straight lap bar at a point the user picks along an existing bar. The picked point
 * is projected onto the bar's first centerline curve. A new bar whose length is the lap multiplier
 * times the diameter is centered on that projection, shifted sideways by the entered offset, and
 * hosted by the picked bar's host. Millimetre inputs from PointLapWindow are converted to feet,
 * Revit's internal length unit, before any geometry is built, and each failure found inside the
 * transaction rolls it back explicitly before returning Cancelled.
 */
using System;

namespace RalnoVan.Commands.ModifyRebar;
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class CmdPointLap : Autodesk.Revit.UI.IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        Autodesk.Revit.UI.UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Autodesk.Revit.DB.Document doc = uiDoc.Document;
        try
        {
            // When activation fails, the service portal is shown, and only the result of the
            // second check decides whether the command continues.
            if (!global::RalnoVan.App.IsActivated())
            {
                global::RalnoVan.App.ShowServicePortal();
                if (!global::RalnoVan.App.IsActivated())
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }
            Autodesk.Revit.DB.Reference rebarRef = uiDoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, new global::RebarPlacement.RebarSelectionFilter(), RalnoVan.Localization.Lang.Get("PointLap_SelRebar"));
            Autodesk.Revit.DB.Structure.Rebar rebar = doc.GetElement(rebarRef.ElementId) as Autodesk.Revit.DB.Structure.Rebar;
            if ((object)rebar == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // Only the projection of this point onto the bar is used below, so its distance from
            // the bar does not matter.
            Autodesk.Revit.DB.XYZ pickedPoint = uiDoc.Selection.PickPoint(RalnoVan.Localization.Lang.Get("PointLap_PickPoint"));
            System.Collections.Generic.List<string> allBarTypes = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Structure.RebarBarType, string>(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Structure.RebarBarType>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.RebarBarType))), ((Autodesk.Revit.DB.Structure.RebarBarType bt) => ((Autodesk.Revit.DB.Element)bt).Name)), ((string n) => n)));
            Autodesk.Revit.DB.Structure.RebarBarType curType = doc.GetElement(((Autodesk.Revit.DB.Element)rebar).GetTypeId()) as Autodesk.Revit.DB.Structure.RebarBarType;
            // Nominal diameters are stored in feet, so multiplying by 304.8 gives millimetres,
            // rounded to whole mm; for example, 0.0525 ft becomes 16 mm. When the bar type cannot
            // be read, 12 mm is assumed.
            double diaMm = ((curType != null) ? Math.Round(curType.BarNominalDiameter * 304.8, 0) : 12.0);
            // The current type name, or an empty string when it is unknown, is passed to the
            // dialog together with the diameter.
            global::RalnoVan.UI.Views.PointLapWindow pv = new global::RalnoVan.UI.Views.PointLapWindow(allBarTypes, ((Autodesk.Revit.DB.Element)curType)?.Name ?? "", diaMm);
            if (!global::RebarPlacement.DialogExtensions.ShowDialogSafe(pv).GetValueOrDefault())
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // The lap is the multiplier times the diameter, for example 40 × 16 mm = 640 mm. The
            // factor 0.0032808398950131233 is feet per millimetre (1/304.8), which turns 640 mm
            // into about 2.10 ft.
            double lapMm = pv.LapMultiplier * diaMm;
            double lapFt = lapMm * 0.0032808398950131233;
            double offsetMm = pv.OffsetMm;
            double offsetFt = offsetMm * 0.0032808398950131233;
            using Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc, RalnoVan.Localization.Lang.Get("Tx_PointLap"));
            trans.Start();
            // Only curves[0] is used below, so a point picked beside a later segment of a bent bar
            // is still projected onto the first one.
            System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> curves = rebar.GetCenterlineCurves(false, false, false, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            if (curves.Count == 0)
            {
                trans.RollBack();
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            Autodesk.Revit.DB.Curve curve = curves[0];
            // Project returns the nearest point on the curve, and no result there cancels after
            // rolling back.
            Autodesk.Revit.DB.IntersectionResult projection = curve.Project(pickedPoint);
            if (projection == null)
            {
                trans.RollBack();
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            Autodesk.Revit.DB.XYZ intersectPt = projection.XYZPoint;
            Autodesk.Revit.DB.Line line = curve as Autodesk.Revit.DB.Line;
            // A Line supplies its direction directly, and any other curve uses the unit chord from
            // its start point to its end point.
            Autodesk.Revit.DB.XYZ barDir = ((line != null) ? line.Direction : (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize());
            Autodesk.Revit.DB.XYZ basisZ = Autodesk.Revit.DB.XYZ.BasisZ;
            // Crossing with Z gives a horizontal direction perpendicular to the bar, so the offset
            // moves the lap sideways in plan. For a vertical bar that product is zero, so X is
            // tried, and Y is the last fallback.
            Autodesk.Revit.DB.XYZ offDir = barDir.CrossProduct(basisZ);
            if (offDir.IsZeroLength())
            {
                offDir = barDir.CrossProduct(Autodesk.Revit.DB.XYZ.BasisX);
            }
            if (offDir.IsZeroLength())
            {
                offDir = Autodesk.Revit.DB.XYZ.BasisY;
            }
            offDir = offDir.Normalize();
            // With a 640 mm lap and a 50 mm offset, the new bar runs from 320 mm before to 320 mm
            // after the projected point, shifted 50 mm along offDir.
            Autodesk.Revit.DB.XYZ s2 = intersectPt - barDir * (lapFt / 2.0) + offDir * offsetFt;
            Autodesk.Revit.DB.XYZ e = intersectPt + barDir * (lapFt / 2.0) + offDir * offsetFt;
            // A dialog name that matches no bar type falls back to the picked bar's own type, and
            // the command cancels only when both are missing.
            Autodesk.Revit.DB.Structure.RebarBarType barType = global::RebarPlacement.DialogExtensions.FindRebarBarType(doc, pv.SelectedBarType) ?? curType;
            if (barType == null)
            {
                trans.RollBack();
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            Autodesk.Revit.DB.Element hostElem = doc.GetElement(rebar.GetHostId());
            if (hostElem == null)
            {
                trans.RollBack();
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> lapCurves = new System.Collections.Generic.List<Autodesk.Revit.DB.Curve> { Autodesk.Revit.DB.Line.CreateBound(s2, e) };
            // The bar is created with no hooks and with a plane normal perpendicular to the bar,
            // which is Z for bars lying in a horizontal plane.
            Autodesk.Revit.DB.XYZ barNormal = offDir.CrossProduct(barDir).Normalize();
            // The two trailing true arguments let Revit reuse a matching shape or create a new one
            // for the straight curve.
            Autodesk.Revit.DB.Structure.Rebar.CreateFromCurves(doc, Autodesk.Revit.DB.Structure.RebarStyle.Standard, barType, (Autodesk.Revit.DB.Structure.RebarHookType)null, (Autodesk.Revit.DB.Structure.RebarHookType)null, hostElem, barNormal, lapCurves, Autodesk.Revit.DB.Structure.RebarHookOrientation.Left, Autodesk.Revit.DB.Structure.RebarHookOrientation.Left, true, true);
            trans.Commit();
            global::RebarPlacement.RebarLogger.LogInfo("CmdPointLap: completed");
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Autodesk.Revit.UI.Result.Cancelled;
        }
        catch (Exception ex)
        {
            global::RebarPlacement.RebarLogger.LogExceptionWithContext("CmdPointLap failed", ex);
            message = ex.Message;
            return Autodesk.Revit.UI.Result.Failed;
        }
    }
}
