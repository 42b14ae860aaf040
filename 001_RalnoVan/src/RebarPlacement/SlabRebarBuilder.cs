/*
 * Reinforces a slab with straight bars laid in grids over its bounding box, inset by the cover on
 * every side. Each enabled layer gets two perpendicular grids: bars along X at the cover line and
 * bars along Y one bar diameter further inside, so top and bottom mats mirror each other. Bar
 * types and shape names come from the config via DialogExtensions, and every bar is its own Rebar
 * element hosted on the slab with a shape assigned afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class SlabRebarBuilder
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Document doc;

        public SlabRebarBuilder(Document document)
        {
            doc = document;
        }

        public void CreateSlabRebar(Element slab, SlabRebarConfig config)
        {
            BoundingBoxXYZ bb = slab.get_BoundingBox(null);
            if (bb == null) return;

            // Same 1/304.8 factor as the spacings below, e.g. 25 becomes about 0.082 ft.
            double coverFt = config.Cover * 0.0032808398950131233;
            double x0 = bb.Min.X;
            double x1 = bb.Max.X;
            double y0 = bb.Min.Y;
            double y1 = bb.Max.Y;
            double z0 = bb.Min.Z;
            double z1 = bb.Max.Z;

            double width = x1 - x0;
            double length = y1 - y0;
            // Footprints under 0.1 ft in X or Y are skipped; bars span the full box rectangle
            // whatever the slab's outline.
            if (width < 0.1 || length < 0.1) return;

            if (config.EnableTopLayer)
            {
                RebarBarType topBarType = DialogExtensions.FindRebarBarType(doc, config.TopDiameter);
                // A layer whose bar type is not found is left out while the other layer still
                // proceeds.
                if (topBarType != null)
                {
                    double topSpacingFt = config.TopSpacing * 0.0032808398950131233;

                    // Top X bars sit one cover below the top face; the Y bars go one bar diameter
                    // lower, under them.
                    double zTopBase = z1 - coverFt;
                    CreateGrid(slab, topBarType, x0 + coverFt, x1 - coverFt, y0 + coverFt, y1 - coverFt, zTopBase, topSpacingFt, true, config.TopShape);

                    double topBarDia = topBarType.BarModelDiameter;
                    double zTopSecondary = zTopBase - topBarDia;
                    CreateGrid(slab, topBarType, x0 + coverFt, x1 - coverFt, y0 + coverFt, y1 - coverFt, zTopSecondary, topSpacingFt, false, config.TopShape);
                }
            }

            if (config.EnableBottomLayer)
            {
                RebarBarType botBarType = DialogExtensions.FindRebarBarType(doc, config.BotDiameter);
                if (botBarType != null)
                {
                    double botSpacingFt = config.BotSpacing * 0.0032808398950131233;

                    // Bottom X bars sit one cover above the bottom face, with the Y bars one
                    // diameter higher.
                    double zBotBase = z0 + coverFt;
                    CreateGrid(slab, botBarType, x0 + coverFt, x1 - coverFt, y0 + coverFt, y1 - coverFt, zBotBase, botSpacingFt, true, config.BotShape);

                    double botBarDia = botBarType.BarModelDiameter;
                    double zBotSecondary = zBotBase + botBarDia;
                    CreateGrid(slab, botBarType, x0 + coverFt, x1 - coverFt, y0 + coverFt, y1 - coverFt, zBotSecondary, botSpacingFt, false, config.BotShape);
                }
            }
        }

        /// <summary>
        /// Places parallel bars across a rectangle at constant z; isXDirGrid chooses bars along X
        /// stepping in Y, or along Y stepping in X. Spacings under 0.01 ft and bar lengths under
        /// 0.05 ft give no bars.
        /// </summary>
        private void CreateGrid(
            Element host,
            RebarBarType barType,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double z,
            double spacingFt,
            bool isXDirGrid,
            string shapeName)
        {
            if (spacingFt < 0.01) return;

            if (isXDirGrid)
            {
                double totalX = maxX - minX;
                if (totalX < 0.05) return;

                // Bars run along X, step along Y
                int count = Math.Max(1, (int)((maxY - minY) / spacingFt) + 1);
                // count is floor(extent/spacing)+1, at least 1: a 3.0 ft extent at 0.656 ft
                // spacing gives 4+1 = 5 bars from 0 to 2.62 ft, 0.38 ft short of the far edge.
                for (int i = 0; i < count; i++)
                {
                    double yPos = minY + spacingFt * i;
                    // count already keeps positions within range, so this tolerance check only
                    // stops a bar pushed past the edge by rounding.
                    if (yPos > maxY + 0.000000001) break;

                    var start = new XYZ(minX, yPos, z);
                    var end = new XYZ(maxX, yPos, z);

                    IList<Curve> curves = new List<Curve> { Line.CreateBound(start, end) };
                    // BasisY is the plane normal for a bar along X; both hook arguments are null,
                    // so bars are straight.
                    Rebar rebar = Rebar.CreateFromCurves(
                        doc,
                        RebarStyle.Standard,
                        barType,
                        null,
                        null,
                        host,
                        XYZ.BasisY,
                        curves,
                        RebarHookOrientation.Left,
                        RebarHookOrientation.Left,
                        true,
                        true
                    );

                    DialogExtensions.AssignRebarShape(rebar, doc, shapeName);
                }
            }
            else
            {
                double totalY = maxY - minY;
                if (totalY < 0.05) return;

                // Bars run along Y, step along X
                int count = Math.Max(1, (int)((maxX - minX) / spacingFt) + 1);
                // Same counting as the X-direction grid, applied to the X extent.
                for (int i = 0; i < count; i++)
                {
                    double xPos = minX + spacingFt * i;
                    if (xPos > maxX + 0.000000001) break;

                    var start = new XYZ(xPos, minY, z);
                    var end = new XYZ(xPos, maxY, z);

                    IList<Curve> curves = new List<Curve> { Line.CreateBound(start, end) };
                    // BasisX is the plane normal for a bar running along Y.
                    Rebar rebar = Rebar.CreateFromCurves(
                        doc,
                        RebarStyle.Standard,
                        barType,
                        null,
                        null,
                        host,
                        XYZ.BasisX,
                        curves,
                        RebarHookOrientation.Left,
                        RebarHookOrientation.Left,
                        true,
                        true
                    );

                    DialogExtensions.AssignRebarShape(rebar, doc, shapeName);
                }
            }
        }
    }
}
