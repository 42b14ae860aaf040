/*
 * Builds rectangular stirrup ties around a group of bars the user picks. The centerline endpoints
 * of all picked bars are collected, and the axis is taken from the first straight segment found.
 * Every endpoint is projected onto an orthonormal frame of axis, width and height, which gives the
 * group's extent along the axis and the rectangle of its cross-section. The spacing settings from
 * RecPinRebarWindow turn the axis length into stirrup positions, and at each position a closed
 * four-line loop is created as a StirrupTie on the first bar's host and given the chosen shape. A
 * stirrup that Revit refuses at one position is skipped, and the others still go in.
 */
using System;

namespace RalnoVan.Commands.ModifyRebar;
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class CmdRecPinRebar : Autodesk.Revit.UI.IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        Autodesk.Revit.UI.UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Autodesk.Revit.DB.Document doc = uiDoc.Document;
        try
        {
            // If the first activation check fails, the service portal is shown and activation is
            // checked once more.
            if (!global::RalnoVan.App.IsActivated())
            {
                global::RalnoVan.App.ShowServicePortal();
                if (!global::RalnoVan.App.IsActivated())
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }
            // Picking fewer than two references cancels the command.
            System.Collections.Generic.IList<Autodesk.Revit.DB.Reference> refs = uiDoc.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, new global::RebarPlacement.RebarSelectionFilter(), RalnoVan.Localization.Lang.Get("RecPin_SelBars"));
            if (refs.Count < 2)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // References that do not resolve to a Rebar are dropped, so the count is checked again
            // after filtering.
            System.Collections.Generic.List<Autodesk.Revit.DB.Structure.Rebar> bars = System.Linq.Enumerable.ToList<Autodesk.Revit.DB.Structure.Rebar>(System.Linq.Enumerable.Where<Autodesk.Revit.DB.Structure.Rebar>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Reference, Autodesk.Revit.DB.Structure.Rebar>(refs, ((Autodesk.Revit.DB.Reference r) => doc.GetElement(r.ElementId) as Autodesk.Revit.DB.Structure.Rebar)), ((Autodesk.Revit.DB.Structure.Rebar r) => (object)r != null)));
            if (bars.Count < 2)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            System.Collections.Generic.List<string> barTypeNames = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Structure.RebarBarType, string>(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Structure.RebarBarType>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.RebarBarType))), ((Autodesk.Revit.DB.Structure.RebarBarType bt) => ((Autodesk.Revit.DB.Element)bt).Name)), ((string n) => n)));
            System.Collections.Generic.List<string> shapeNames = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Structure.RebarShape, string>(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Structure.RebarShape>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.RebarShape))), ((Autodesk.Revit.DB.Structure.RebarShape s) => ((Autodesk.Revit.DB.Element)s).Name)), ((string n) => n)));
            global::RalnoVan.UI.Views.RecPinRebarWindow win = new global::RalnoVan.UI.Views.RecPinRebarWindow(barTypeNames, shapeNames);
            if (!global::RebarPlacement.DialogExtensions.ShowDialogSafe(win).GetValueOrDefault())
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // A selected name with no matching bar type cancels before the transaction starts.
            Autodesk.Revit.DB.Structure.RebarBarType barType = global::RebarPlacement.DialogExtensions.FindRebarBarType(doc, win.SelectedBarType);
            if (barType == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // Spacing is kept as the raw text entered, and ComputeSpacingPositions interprets it
            // later together with the both-sides flag.
            string spacingExpr = win.StirrupSpacing;
            bool bothSides = win.StirrupBothSides;
            string shapeName = win.SelectedShape;
            using Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc, RalnoVan.Localization.Lang.Get("Tx_RecPinRebar"));
            trans.Start();
            // Endpoints from every segment of every bar go into one list, so the section and
            // length found below cover the whole group.
            System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> allVertices = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            Autodesk.Revit.DB.XYZ dir = null;
            foreach (Autodesk.Revit.DB.Structure.Rebar bar in bars)
            {
                System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> curves = bar.GetCenterlineCurves(false, false, false, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                foreach (Autodesk.Revit.DB.Curve c in curves)
                {
                    allVertices.Add(c.GetEndPoint(0));
                    allVertices.Add(c.GetEndPoint(1));
                    // The axis is fixed by the first straight segment in pick order. Later bars
                    // are not compared with it, and arcs never set it.
                    if (dir == null && c is Autodesk.Revit.DB.Line line)
                    {
                        dir = line.Direction.Normalize();
                    }
                }
            }
            // Four endpoints need at least two single-segment bars. With fewer, or with no
            // straight segment at all, the transaction is rolled back and the command cancels.
            if (allVertices.Count < 4 || dir == null)
            {
                trans.RollBack();
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // Every stirrup is hosted by the first bar's host, whatever the hosts of the other
            // bars are.
            Autodesk.Revit.DB.Element hostElem = doc.GetElement(bars[0].GetHostId());
            if (hostElem == null)
            {
                trans.RollBack();
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // The smallest and largest projections onto the axis give the start and end of the
            // group along it, and their difference becomes barLength.
            double minAlongDir = double.MaxValue;
            double maxAlongDir = double.MinValue;
            foreach (Autodesk.Revit.DB.XYZ vertex in allVertices)
            {
                double proj = vertex.DotProduct(dir);
                minAlongDir = Math.Min(minAlongDir, proj);
                maxAlongDir = Math.Max(maxAlongDir, proj);
            }
            Autodesk.Revit.DB.XYZ basisZ = Autodesk.Revit.DB.XYZ.BasisZ;
            // The width runs across the axis and horizontal. Height runs across both the axis
            // and the width. For a vertical axis the cross product with Z is zero, so X is used
            // instead.
            Autodesk.Revit.DB.XYZ widthDir = dir.CrossProduct(basisZ).Normalize();
            if (widthDir.IsZeroLength())
            {
                widthDir = Autodesk.Revit.DB.XYZ.BasisX.CrossProduct(dir).Normalize();
            }
            // widthDir is perpendicular to dir, and heightDir = widthDir × dir is perpendicular to
            // both, so the three unit vectors form an orthonormal frame. For bars along X,
            // widthDir = X × Z = (0, -1, 0) and heightDir = (0, 0, 1).
            Autodesk.Revit.DB.XYZ heightDir = widthDir.CrossProduct(dir).Normalize();
            double minWidth = double.MaxValue;
            double maxWidth = double.MinValue;
            double minHeight = double.MaxValue;
            double maxHeight = double.MinValue;
            // The minimum and maximum projections bound all endpoints in the cross-section. For
            // example, bars at y = 0 and y = 1 and at z = 0 and z = 2 give width [-1, 0] and
            // height [0, 2], a 1 ft by 2 ft rectangle through the bar centerlines.
            foreach (Autodesk.Revit.DB.XYZ v in allVertices)
            {
                double wProj = v.DotProduct(widthDir);
                double hProj = v.DotProduct(heightDir);
                minWidth = Math.Min(minWidth, wProj);
                maxWidth = Math.Max(maxWidth, wProj);
                minHeight = Math.Min(minHeight, hProj);
                maxHeight = Math.Max(maxHeight, hProj);
            }
            double barLength = maxAlongDir - minAlongDir;
            // Positions are distances from the start of the group, which is why minAlongDir is
            // added to each one below.
            System.Collections.Generic.List<double> stirrupPositions = global::RebarPlacement.DialogExtensions.ComputeSpacingPositions(spacingExpr, bothSides, barLength, 0.0);
            foreach (double position in stirrupPositions)
            {
                double relDist = minAlongDir + position;
                // Each stirrup has its own try block, so an InvalidOperationException at one
                // position skips only that stirrup, and the loop moves on to the next position.
                try
                {
                    // Because the frame is orthonormal, dir × relDist plus the width and height
                    // terms rebuilds world points, which puts p1 to p4 in the plane square to the
                    // axis at relDist.
                    Autodesk.Revit.DB.XYZ center = dir * relDist;
                    Autodesk.Revit.DB.XYZ p1 = center + widthDir * minWidth + heightDir * minHeight;
                    Autodesk.Revit.DB.XYZ p2 = center + widthDir * maxWidth + heightDir * minHeight;
                    Autodesk.Revit.DB.XYZ p3 = center + widthDir * maxWidth + heightDir * maxHeight;
                    Autodesk.Revit.DB.XYZ p4 = center + widthDir * minWidth + heightDir * maxHeight;
                    System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> loop = new System.Collections.Generic.List<Autodesk.Revit.DB.Curve>
                    {
                        Autodesk.Revit.DB.Line.CreateBound(p1, p2),
                        Autodesk.Revit.DB.Line.CreateBound(p2, p3),
                        Autodesk.Revit.DB.Line.CreateBound(p3, p4),
                        Autodesk.Revit.DB.Line.CreateBound(p4, p1)
                    };
                    // The loop lies in a plane perpendicular to the axis, so dir serves as its
                    // normal.
                    Autodesk.Revit.DB.Structure.Rebar rebar = Autodesk.Revit.DB.Structure.Rebar.CreateFromCurves(doc, Autodesk.Revit.DB.Structure.RebarStyle.StirrupTie, barType, (Autodesk.Revit.DB.Structure.RebarHookType)null, (Autodesk.Revit.DB.Structure.RebarHookType)null, hostElem, dir, loop, Autodesk.Revit.DB.Structure.RebarHookOrientation.Left, Autodesk.Revit.DB.Structure.RebarHookOrientation.Left, true, true);
                    // The shape chosen in the dialog is applied by name after the stirrup exists.
                    global::RebarPlacement.DialogExtensions.AssignRebarShape(rebar, doc, shapeName);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                }
            }
            // Commit keeps every stirrup that was created, and Succeeded is returned even when no
            // positions were produced or every attempt was skipped.
            trans.Commit();
            global::RebarPlacement.RebarLogger.LogInfo("CmdRecPinRebar: completed");
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Autodesk.Revit.UI.Result.Cancelled;
        }
        catch (Exception ex)
        {
            global::RebarPlacement.RebarLogger.LogExceptionWithContext("CmdRecPinRebar failed", ex);
            message = ex.Message;
            return Autodesk.Revit.UI.Result.Failed;
        }
    }
}
