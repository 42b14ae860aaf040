/*
 * Generates rebar for a footing element. The footing's centre, plan size, rotation and height
 * range come from its location point and bounding box, or from size parameters when it is rotated.
 * Each enabled part follows from that geometry: a two-way mesh at the bottom and/or top, straight
 * perimeter bars at evenly spaced heights, and vertical bars plus rectangular ties for structural
 * columns the helper finds inside the footing box. Every mesh direction is one Rebar set laid out
 * by maximum spacing. All lengths are in feet, converted from millimetre config values.
 */
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RebarPlacement
{

    /// <summary>
    /// 独立基础钢筋生成器
    /// </summary>
    public class FootingRebarPlacer
    {

        #region 底筋&顶筋（完美契合独基形状）

        private readonly Document _doc;
        public FootingRebarPlacer(Document doc) => _doc = doc;

        /// <summary>
        /// Config enable flags select the parts. A footing without a bounding box gets nothing,
        /// because both geometry and the column search depend on it.
        /// </summary>
        public void PlaceFootingRebar(Element element, FootingRebarConfig config)
        {
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
            if (bbox == null) return;

            /* 真实最小尺寸：优先读取族参数，读不到再回退到包围盒 */
            var size = GetRealMinSize(element, bbox);
            // localX runs along the footing's rotated length (Width), and localY along its depth.
            XYZ localX = GetLocalAxis(size.Rotation, true);
            XYZ localY = GetLocalAxis(size.Rotation, false);

            double coverSide = config.SideCover / 304.8;
            double coverTop = config.TopCover / 304.8;
            double coverBot = config.BottomCover / 304.8;

            // Half extents inside the side cover: a 2000 mm wide footing with 40 mm cover gives X
            // = 960 mm (in feet) each side of the centre.
            double X = size.Width / 2 - coverSide;
            double Y = size.Depth / 2 - coverSide;
            double z底筋 = size.BottomZ + coverBot;
            double z顶筋 = size.TopZ - coverTop;

            /* 底部/顶部纵筋均两向网格 */
            if (config.EnableBottomLayer)
                CreateLayerRebar(element, config.BottomBarDiameter, config.BottomSpacing,
                    size.Center, localX, localY, X, Y, z底筋,
                                config.BottomCustomLeg, config.BottomCustomLegValue, false, config.BottomShape);
            // The top layer passes isTop = true. Its legs then point down and its second direction
            // sits one bar diameter below the first.
            if (config.EnableTopLayer)
                CreateLayerRebar(element, config.TopBarDiameter, config.TopSpacing,
                    size.Center, localX, localY, X, Y, z顶筋,
                                config.TopCustomLeg, config.TopCustomLegValue, true, config.TopShape);
            if (config.EnableSideRebar)
                CreateSideRebar(element, config, size, localX, localY,
                    coverSide, coverBot, coverTop);
            // Column bars use the raw bounding box, not the rotation-aware geometry, both to find
            // columns and to set the bar bottom.
            if (config.EnableColumnRebar)
                CreateColumnRebar(element, config, bbox);
        }

        /// <summary>
        /// Builds the two directions of one mesh. Bars along localX start on the -halfW edge and
        /// are spread across 2·halfW along localY. Bars along localY start on the -halfL edge and
        /// are spread across 2·halfL along localX.
        /// </summary>
        private void CreateLayerRebar(Element footing, string barDia,
            double layerSpacing, XYZ center, XYZ localX, XYZ localY,
            double halfL, double halfW, double elevation,
            bool useCustomLeg, double legLength, bool isTop, string shapeName)
        {
            RebarBarType barType = DialogExtensions.FindRebarBarType(_doc, barDia);
            if (barType == null) return;

            double spacing = layerSpacing / 304.8;
            double d = barType.BarModelDiameter;
            double legL = useCustomLeg ? legLength / 304.8 : 0;
            // Centre has Z = 0 (see GetRealMinSize), so adding this vector puts the bars at the
            // absolute elevation.
            XYZ localZ = new XYZ(0, 0, elevation);

            /* ① X 向水平纵筋 */
            XYZ start = center + localX * -halfL + localY * -halfW + localZ;
            XYZ end = center + localX * halfL + localY * -halfW + localZ;
            CreateLayerBar(footing, barType, start, end, localY, halfW * 2, spacing, useCustomLeg, legL, isTop, shapeName);

            /* ② Y 向水平纵筋 */
            double zOffset = isTop ? elevation - d : elevation + d;
            XYZ local2Z = new XYZ(0, 0, zOffset);
            XYZ start2 = center + localX * -halfL + localY * -halfW + local2Z;
            XYZ end2 = center + localX * -halfL + localY * halfW + local2Z;
            CreateLayerBar(footing, barType, start2, end2, localX, halfL * 2, spacing, useCustomLeg, legL, isTop, shapeName);
        }

        /// <summary>
        /// Creates one bar from pStart to pEnd, straight or with vertical end legs. It then turns
        /// the bar into a set repeated along normal over arrayLength.
        /// </summary>
        private void CreateLayerBar(Element footing, RebarBarType barType,
            XYZ pStart, XYZ pEnd, XYZ normal, double arrayLength, double spacing,
            bool useHook, double legLen, bool hasTrans, string shapeName)
        {
            IList<Curve> curves;
            if (useHook && legLen > 0)
            {
                // Legs go up from the bottom mesh and down from the top mesh, so both point into
                // the footing.
                double sign = hasTrans ? -1 : 1;
                XYZ transDir = new XYZ(0, 0, sign * legLen);
                curves = new List<Curve>
    {
        Line.CreateBound(pStart + transDir, pStart),
        Line.CreateBound(pStart, pEnd),
        Line.CreateBound(pEnd, pEnd + transDir)
    };
            }
            else
            {
                // Without a custom leg, or with a zero leg, the bar is a single straight line.
                curves = new List<Curve> { Line.CreateBound(pStart, pEnd) };
            }

            // Normal is the distribution direction; it is perpendicular to the bar run and to Z,
            // so it also serves as the normal of the plane holding the bar and its legs.
            Rebar newRebar = Rebar.CreateFromCurves(_doc, RebarStyle.Standard,
                barType, null, null, footing, normal, curves,
                RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);

            DialogExtensions.AssignRebarShape(newRebar, _doc, shapeName);
            // With arrayLength ≤ spacing the bar stays single. Otherwise Revit picks the bar count
            // so gaps do not exceed spacing: 1920 mm at 200 mm gives 10 gaps of 192 mm and 11
            // bars, placed on the normal side so they cover the footing.
            if (arrayLength > spacing)
                newRebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(spacing, arrayLength, true, true, true);
        }
        #endregion

        #region 侧面钢筋（周边水平筋）

        /// <summary>
        /// 侧面水平纵筋（沿四周布置直筋）
        /// </summary>
        private void CreateSideRebar(Element footing, FootingRebarConfig config,
            FootingGeometry size, XYZ localX, XYZ localY,
            double coverSide, double coverBot, double coverTop)
        {
            RebarBarType barType = DialogExtensions.FindRebarBarType(_doc, config.SideBarDiameter);
            if (barType == null) return;
            if (config.SideNumberOfBars < 1) return;

            double minZ = size.BottomZ + coverBot; // 与底筋对齐
            double maxZ = size.TopZ - coverTop;  // 与顶筋净保护层对齐
            double totalH = maxZ - minZ;
            // A footing thinner than its top plus bottom cover gets no side bars.
            if (totalH <= 0) return;

            double halfL = size.Width / 2 - coverSide;
            double halfW = size.Depth / 2 - coverSide;

            for (int layer = 0; layer < config.SideNumberOfBars; layer++)
            {
                // One level sits at mid-height. Otherwise levels include both ends: three levels
                // between 0.2 and 1.8 ft land at 0.2, 1.0 and 1.8.
                double z = config.SideNumberOfBars == 1 ? (minZ + maxZ) / 2 : minZ + totalH * layer / (config.SideNumberOfBars - 1);
                XYZ localZ = new XYZ(0, 0, z);

                // X向两面（Y = ±halfW）
                XYZ pA = size.Center + localX * -halfL + localY * -halfW + localZ;
                XYZ pB = size.Center + localX * halfL + localY * -halfW + localZ;
                CreateSideBar(footing, barType, pA, pB, localY, config.SideShape);

                XYZ pC = size.Center + localX * -halfL + localY * halfW + localZ;
                XYZ pD = size.Center + localX * halfL + localY * halfW + localZ;
                CreateSideBar(footing, barType, pC, pD, localY.Negate(), config.SideShape);

                // Y向两面（X = ±halfL）
                XYZ qA = size.Center + localX * -halfL + localY * -halfW + localZ;
                XYZ qB = size.Center + localX * -halfL + localY * halfW + localZ;
                CreateSideBar(footing, barType, qA, qB, localX, config.SideShape);

                XYZ qC = size.Center + localX * halfL + localY * -halfW + localZ;
                XYZ qD = size.Center + localX * halfL + localY * halfW + localZ;
                CreateSideBar(footing, barType, qC, qD, localX.Negate(), config.SideShape);
            }
        }

        /// <summary>
        /// Creates one straight bar with no layout, so each side face at each level gets exactly
        /// one bar.
        /// </summary>
        private void CreateSideBar(Element footing, RebarBarType barType,
            XYZ start, XYZ end, XYZ normal, string shapeName)
        {
            IList<Curve> curves = new List<Curve> { Line.CreateBound(start, end) };
            Rebar rebar = Rebar.CreateFromCurves(_doc,
                RebarStyle.Standard, barType, null, null, footing, normal,
                curves, RebarHookOrientation.Left,
                RebarHookOrientation.Left, true, true);
            DialogExtensions.AssignRebarShape(rebar, _doc, shapeName);
        }
        #endregion

        #region 暗柱纵筋与箍筋（标高高度自适应）
        private void CreateColumnRebar(Element footing, FootingRebarConfig config, BoundingBoxXYZ footingBox)
        {
            // Searches every structural column instance in the document, then keeps those the
            // helper reports as inside the footing's box.
            List<FamilyInstance> columns = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(c => DialogExtensions.IsInsideBox(c, footingBox))
                .ToList();
            var barTypeMain = DialogExtensions.FindRebarBarType(_doc, config.ColumnMainBarDia);
            var barTypeStirrup = DialogExtensions.FindRebarBarType(_doc, config.ColumnStirrupDia);
            if (barTypeMain == null) return;

            foreach (FamilyInstance column in columns)
            {
                BoundingBoxXYZ colBox = column.get_BoundingBox(null);
                if (colBox == null) continue;

                double cover = config.ColumnCover / 304.8;
                // Vertical bars start at the footing bottom plus the footing bottom cover and run
                // to the top of the column's bounding box.
                double minZ = footingBox.Min.Z + config.BottomCover / 304.8;
                double maxZ = colBox.Max.Z;

                // 纵筋：标高自适应
                double xMin = colBox.Min.X + cover, xMax = colBox.Max.X - cover;
                double yMin = colBox.Min.Y + cover, yMax = colBox.Max.Y - cover;

                // The bar positions are the points the helper returns for the covered rectangle
                // and the configured total bar count.
                List<XYZ> corners = DialogExtensions.GetRectanglePoints(xMin, xMax, yMin, yMax, config.ColumnTotalBars);

                foreach (var corner in corners)
                {
                    XYZ start = new XYZ(corner.X, corner.Y, minZ);
                    XYZ end = new XYZ(corner.X, corner.Y, maxZ);

                    // Each vertical line is hosted by the column. BasisX is a valid plane normal
                    // because it is perpendicular to a vertical line.
                    Rebar.CreateFromCurves(_doc, RebarStyle.Standard, barTypeMain,
                        null, null, column, XYZ.BasisX, new List<Curve> { Line.CreateBound(start, end) },
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                }

                // 箍筋：高度自适应
                if (barTypeStirrup == null) continue;

                double stirrupSpacing = config.ColumnStirrupSpacing / 304.8;
                double rebarTopZ = maxZ;
                double rebarBotZ = footingBox.Max.Z;
                // Ties run from the footing top to the column top. With a 3.0 ft span and 0.5 ft
                // spacing that gives 7 ties at 0, 0.5, … 3.0 ft above the footing.
                int layerCount = Math.Max(1, (int)((rebarTopZ - rebarBotZ) / stirrupSpacing) + 1);

                for (int i = 0; i < layerCount; i++)
                {
                    double z = footingBox.Max.Z + stirrupSpacing * i;
                    if (z > rebarTopZ) break;

                    var P1 = new XYZ(xMin, yMin, z);
                    var P2 = new XYZ(xMax, yMin, z);
                    var P3 = new XYZ(xMax, yMax, z);
                    var P4 = new XYZ(xMin, yMax, z);

                    // The four edges form a closed rectangle in a horizontal plane, hence the
                    // StirrupTie style and the Z normal.
                    var curves = new List<Curve>
                {
                    Line.CreateBound(P1, P2),
                    Line.CreateBound(P2, P3),
                    Line.CreateBound(P3, P4),
                    Line.CreateBound(P4, P1)
                };

                    Rebar.CreateFromCurves(
                        _doc, RebarStyle.StirrupTie, barTypeStirrup,
                        null, null, column, XYZ.BasisZ,
                        curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                }
            }
        }

        #endregion

        #region 辅助方法
        /// <summary>
        /// Starts from the bounding-box centre with zero rotation. A point-located family instance
        /// supplies its own point and rotation instead. Centre Z is always set to 0, and the height
        /// range always comes from the box.
        /// </summary>
        private static FootingGeometry GetRealMinSize(Element e, BoundingBoxXYZ bb)
        {
            double rot = 0;
            double zMin = bb.Min.Z, zMax = bb.Max.Z;
            XYZ center = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, 0);

            if (e is FamilyInstance fi && fi.Location is LocationPoint lp)
            {
                center = new XYZ(lp.Point.X, lp.Point.Y, 0);
                rot = lp.Rotation;
            }

            double L, W;
            // Near zero rotation the box spans are the real plan sizes. When the footing is
            // rotated the box is enlarged, so the named size parameters are tried first.
            if (Math.Abs(rot) < 0.001)
            {
                L = bb.Max.X - bb.Min.X;
                W = bb.Max.Y - bb.Min.Y;
            }
            else
            {
                double fallback_L = bb.Max.X - bb.Min.X;
                double fallback_W = bb.Max.Y - bb.Min.Y;
                L = GetParamDouble(e, StringTable.GetStringResource186(), StringTable.GetStringResource187(),
                    StringTable.GetStringResource188(), StringTable.GetStringResource189(),
                    StringTable.GetStringResource190(), StringTable.GetStringResource191()) ?? fallback_L;
                W = GetParamDouble(e, StringTable.GetStringResource192(), StringTable.GetStringResource193(),
                    StringTable.GetStringResource194(), StringTable.GetStringResource195(),
                    StringTable.GetStringResource196(), StringTable.GetStringResource197()) ?? fallback_W;
            }

            return new FootingGeometry(center, L, W, zMin, zMax, rot);
        }

        /// <summary>
        /// Names are tried in order. A parameter counts only if it has a value, stores a double and
        /// is positive, so a zero size falls through to the next name. The value is in internal
        /// units (feet). It returns null when no name matches.
        /// </summary>
        private static double? GetParamDouble(Element e, params string[] names)
        {
            foreach (var n in names)
            {
                var p = e.LookupParameter(n);
                if (p?.HasValue == true && p.StorageType == StorageType.Double)
                {
                    var v = p.AsDouble();
                    if (v > 0) return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Rotation is in radians. Near zero, exact basis vectors are returned to avoid
        /// trigonometric noise. At π/2 the length axis is (0,1,0) and the other is (-1,0,0).
        /// </summary>
        private static XYZ GetLocalAxis(double rot, bool length) => Math.Abs(rot) < 0.001 ? (length ? XYZ.BasisX : XYZ.BasisY)
     : length ? new XYZ(Math.Cos(rot), Math.Sin(rot), 0) : new XYZ(-Math.Sin(rot), Math.Cos(rot), 0);
        /// <summary>
        /// Width lies along the length axis and Depth along the perpendicular axis; all values are
        /// in feet.
        /// </summary>
        private record FootingGeometry(XYZ Center, double Width, double Depth, double BottomZ, double TopZ, double Rotation);

        #endregion

    }

}
