/*
 * Shared helpers for the rebar and view commands: unit and tolerance constants, first-match
 * lookups of bar types, shapes and hook types, and a modal dialog launcher owned by the Revit
 * window. They also lay out points on a rectangle's perimeter and turn count@spacing strings into
 * positions. ParseSpacingRules produces the rules that HasSpacingRules tests and
 * ComputeSpacingPositions lays out. The layout is either one run from the left boundary through
 * AppendUnifiedRun, or mirrored inward from both ends with a remainder rule filling the middle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Localization;

namespace RebarPlacement
{
    public static class DialogExtensions
    {
        // 毫米转换为英尺
        public const double MmToFeet = 0.0032808398950131233;
        public const double FeetToMm = 304.8;
        /// <summary>
        /// ComputeSpacingPositions divides each parsed spacing by this to get its step, so a
        /// spacing of 0.3048 advances positions by 1.
        /// </summary>
        public const double FeetToMeters = 0.3048;
        // 钢材密度 (kg/m³)
        public const double SteelDensity = 7850;
        public const int MaxBarsPerLayer = 40;
        public const double StandardHookFactor = 6;
        public const double LongHookFactor = 12;
        public const double MinimumEdgeOffset = 0.003;
        /// <summary>
        /// Also the smallest gap ComputeSpacingPositions keeps between neighbouring positions; a
        /// closer one is dropped.
        /// </summary>
        public const double SpacingStep = 0.01;

        // 容差
        public const double GeometryTolerance = 1e-9;
        public const double LengthTolerance = 1e-9;
        public const double CubicFeetToCubicMeters = 0.0283168;

        public static readonly BuiltInCategory[] SupportedCategories;
        public static readonly BuiltInCategory[] HostCategories;

        /// <summary>
        /// Categories ghosted by the rebar focus mode; the first one is the toggle indicator.
        /// </summary>
        public static readonly BuiltInCategory[] CategoryIds =
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Stairs,
        };

        /// <summary>Tag categories hidden while the rebar focus mode is on.</summary>
        public static readonly BuiltInCategory[] HideCategoryIds =
        {
            BuiltInCategory.OST_StructuralColumnTags, BuiltInCategory.OST_StructuralFramingTags, BuiltInCategory.OST_FloorTags,
            BuiltInCategory.OST_WallTags, BuiltInCategory.OST_StructuralFoundationTags, BuiltInCategory.OST_StairsTags,
        };

        /// <summary> 通过名称找钢筋类型 (例如 "12") </summary>
        public static RebarBarType FindRebarBarType(Document doc, string barName)
        {
            if (string.IsNullOrEmpty(barName)) return null;
            // Name match is exact and case-sensitive; with duplicates the collector's first match
            // wins, and null means none.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .FirstOrDefault(t => t.Name == barName);
        }

        /// <summary> 在截面框范围内生成均匀分布的截面点 </summary>
        public static List<XYZ> GetRectanglePoints(
            double minX, double maxX, double minZ, double maxZ, int num)
        {
            // Points lie in a plane whose second coordinate carries the Z range and whose third is
            // zero. Corners come first, so num up to 4 gives only corners, in the order
            // bottom-left, bottom-right, top-right, top-left.
            if (num <= 0) return new List<XYZ>();
            var pts = new List<XYZ>();

            // 不超过4个直接填四角
            if (num <= 4)
            {
                pts.Add(new XYZ(minX, minZ, 0));
                if (num > 1) pts.Add(new XYZ(maxX, minZ, 0));
                if (num > 2) pts.Add(new XYZ(maxX, maxZ, 0));
                if (num > 3) pts.Add(new XYZ(minX, maxZ, 0));
                return pts;
            }

            double width = maxX - minX;
            double height = maxZ - minZ;
            double perimeter = (2 * width) + (2 * height);

            // 多余的钢筋，均匀分配给内部点
            int interiorCount = num - 4;

            // 根据长宽比分配内部点 (保证内部点之间的距离大致相等)
            int hInterior = Math.Max(0, (int)Math.Round((interiorCount * width) / perimeter));
            // hInterior is the width's share of the perimeter, rounded half to even by default;
            // vInterior halves the rest because each level adds a point on both sides. Example:
            // num 10, width 2, height 1 gives 6 interior points, hInterior 2 and vInterior 1, so
            // nothing remains.
            int vInterior = Math.Max(0, (interiorCount - 2 * hInterior) / 2);

            int currentTotal = (2 * hInterior) + (2 * vInterior);
            if (currentTotal < interiorCount)
            {
                // If the remainder is odd, its extra point goes to the bottom side only.
                int remainder = interiorCount - currentTotal;
                // Example: num 7 on a unit square leaves 3 interior points, hInterior round(0.75)
                // = 1 and vInterior 0, so the remainder 1 raises hInterior to 2.
                hInterior += (remainder + 1) / 2;
                vInterior += remainder / 2;
            }

            // 构建坐标点
            pts.Add(new XYZ(minX, minZ, 0));
            pts.Add(new XYZ(maxX, minZ, 0));
            pts.Add(new XYZ(maxX, maxZ, 0));
            pts.Add(new XYZ(minX, maxZ, 0));

            // 水平内部点
            for (int i = 1; i <= hInterior; i++)
            {
                double x = minX + (width * i) / (hInterior + 1);
                pts.Add(new XYZ(x, minZ, 0));
                // A top point is added only while room is left for the side points still to come,
                // which is how the num 7 case gets its second bottom point without a top partner.
                if (pts.Count < num - 2 * vInterior) pts.Add(new XYZ(x, maxZ, 0));
            }
            // 垂直内部点
            for (int i = 1; i <= vInterior; i++)
            {
                double z = minZ + (height * i) / (vInterior + 1);
                pts.Add(new XYZ(minX, z, 0));
                pts.Add(new XYZ(maxX, z, 0));
            }
            return pts;
        }

        public static bool IsInsideBox(FamilyInstance fi, BoundingBoxXYZ bb)
        {
            // Only point-located instances qualify; the check uses X and Y with inclusive bounds,
            // so height never excludes an instance.
            if (fi.Location is not LocationPoint lp) return false;
            XYZ p = lp.Point;
            if (p.X < bb.Min.X || p.X > bb.Max.X) return false;
            if (p.Y < bb.Min.Y || p.Y > bb.Max.Y) return false;
            return true;
        }

        /// <summary>
        /// Area is π·d²/4; if d is in millimetres, dividing by 1,000,000 gives m², and multiplying
        /// by the density in kg/m³ gives kg per metre, e.g. d 12 gives about 0.888.
        /// </summary>
        public static double CalculateBarWeight(double diameter)
            => Math.PI * diameter * diameter / 4.0 / 1000000 * SteelDensity;

        /// <summary> 获取指定角度的钢筋弯钩类型 </summary>
        public static RebarHookType FindHookTypeByAngle(
            Document doc, double angleDegrees, double tolDeg = 1.0)
        {
            // REBAR_HOOK_ANGLE holds radians, so both the target angle and the tolerance are
            // converted from degrees first.
            double angleRad = angleDegrees * Math.PI / 180.0;
            RebarHookType hook = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .FirstOrDefault(h =>
                {
                    var p = h.get_Parameter(BuiltInParameter.REBAR_HOOK_ANGLE);
                    if (p == null || !p.HasValue) return false;
                    return Math.Abs(p.AsDouble() - angleRad) < (tolDeg * Math.PI / 180.0);
                });
            if (hook != null) return hook;
            // Fallback: the first hook type whose name contains the angle as a whole number, e.g.
            // "135" for 135 degrees; null if none.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .FirstOrDefault(h => h.Name.Contains(angleDegrees.ToString("0")));
        }

        /// <summary> 通过名称查找钢筋形状 </summary>
        public static Autodesk.Revit.DB.Structure.RebarShape FindRebarShape(
            Document doc, string shapeName)
        {
            if (string.IsNullOrEmpty(shapeName)) return null;
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Structure.RebarShape))
                .Cast<Autodesk.Revit.DB.Structure.RebarShape>()
                .FirstOrDefault(s => s.Name == shapeName);
        }

        /// <summary> 
        /// 设置钢筋形状。
        /// </summary>
        public static void AssignRebarShape(
            Autodesk.Revit.DB.Structure.Rebar rebar, Document doc, string preferredShapeName)
        {
            if (rebar == null || string.IsNullOrEmpty(preferredShapeName)) return;

            Autodesk.Revit.DB.Structure.RebarShape shape
                = FindRebarShape(doc, preferredShapeName);

            if (shape == null) return;

            try
            {
                // Only shape-driven rebar takes the new shape; other rebar, or a name with no
                // matching shape, leaves it as is, and any exception here is swallowed.
                if (rebar.IsRebarShapeDriven())
                {
                    rebar.GetShapeDrivenAccessor().SetRebarShapeId(shape.Id);
                }
            }
            catch { }
        }

        // 开启模态窗口之前正确设置父窗体，实现窗口弹出之前屏蔽 Revit 的交互
        public static bool? ShowDialogSafe(Window dialog)
        {
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
                helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                return dialog.ShowDialog();
            }
            catch (System.Exception ex)
            {
                RebarLogger.LogExceptionWithContext(Lang.Get("Err_ShowDialog") + ex.Message, ex);
                MessageBox.Show(Lang.Get("Err_ShowDialog") + ex.Message, Lang.Get("Title_Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Callers comparing the result with true treat this null like a cancelled dialog.
                return null;
            }
        }

        /// <summary>
        /// 解析形如 "4@150,5@200" 的配置字符串。
        /// unlimited@d 表示以间距 d 填满剩余长度。
        /// </summary>
        public static List<RebarSpacingRule> ParseSpacingRules(string config)
        {
            var result = new List<RebarSpacingRule>();
            if (string.IsNullOrWhiteSpace(config)) return result;

            // Example: "4@150,5@200" gives rules (4, 150) and (5, 200); empty pieces between
            // commas are dropped.
            var segments = config.Split(
                new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                var parts = segment.Split(new[] { '@' });
                if (parts.Length != 2) continue;
                string countText = parts[0].Trim();
                // Spacing is parsed with the invariant culture, so '.' is the decimal mark. A
                // segment without exactly one '@', or with a zero, negative or unparsable spacing,
                // is skipped.
                if (!double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double spacingMm)
                    || spacingMm <= 0) continue;

                // The remainder keyword is the localized Axis_Unlimited text, matched
                // case-insensitively, and is stored with Count 0.
                if (countText.Equals(Lang.Get("Axis_Unlimited"), StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(new RebarSpacingRule(0, spacingMm, true));
                    continue;
                }
                if (int.TryParse(countText, out int count) && count > 0)
                {
                    result.Add(new RebarSpacingRule(count, spacingMm, false));
                }
            }
            return result;
        }

        /// <summary>
        /// Spacing keeps the parsed value; the FeetToMeters division happens only when positions
        /// are computed.
        /// </summary>
        public record RebarSpacingRule(int Count, double Spacing, bool IsRemainder);

        public static bool HasSpacingRules(string config)
            => ParseSpacingRules(config).Count > 0;

        /// <summary>
        /// 根据间距配置生成从 <paramref name="edgeOffset"/> 到 <paramref name="totalLength"/> 减去 <paramref name="edgeOffset"/> 的钢筋坐标。
        /// </summary>
        public static List<double> ComputeSpacingPositions(
            string config, bool axisUnified, double totalLength, double edgeOffset)
        {
            var groups = ParseSpacingRules(config);
            if (groups.Count == 0) return new List<double>();

            double leftBoundary = edgeOffset;
            double rightBoundary = totalLength - edgeOffset;
            if (rightBoundary <= leftBoundary) return new List<double>();

            if (!axisUnified)
            {
                return AppendUnifiedRun(groups, leftBoundary, rightBoundary);
            }

            // In the mirrored layout the fixed-count groups step inward from both boundaries in
            // the same order, each side stopping once past the centre. Only the first remainder
            // rule fills the gap between them.
            double centerX = totalLength / 2;
            var leftGroups = groups.Where(g => !g.IsRemainder).ToList();
            var remainderGroup = groups.FirstOrDefault(g => g.IsRemainder);

            var coords = new List<double>();
            double pos = leftBoundary;
            foreach (var group in leftGroups)
            {
                double distanceFt = group.Spacing / FeetToMeters;

                for (int i = 0; i < group.Count; i++)
                {
                    if (pos > centerX + GeometryTolerance) break;
                    coords.Add(pos);
                    pos += distanceFt;
                }
            }

            var rightCoords = new List<double>();
            double pos2 = rightBoundary;
            foreach (var group in leftGroups)
            {
                double distanceFt = group.Spacing / FeetToMeters;
                for (int i = 0; i < group.Count; i++)
                {
                    if (pos2 < centerX - GeometryTolerance) break;
                    rightCoords.Add(pos2);
                    pos2 -= distanceFt;
                }
            }

            // 混合配置：剩余组在左右两侧已生成的钢筋之间均匀填满。
            if (remainderGroup != null)
            {
                double distanceFt = remainderGroup.Spacing / FeetToMeters;
                // pos and pos2 are the next unplaced positions on each side, so the fill includes
                // both. Example: length 10, edge 1, one group of 2 with step 2 and a remainder
                // rule places 1, 3 and 9, 7, leaving pos and pos2 at 5; the zero gap adds 5 once.
                double gap = pos2 - pos;
                if (gap > GeometryTolerance)
                {
                    int count = Math.Max(1, (int)Math.Round(gap / distanceFt));
                    double step = gap / count;
                    for (int i = 0; i <= count; i++)
                    {
                        coords.Add(pos + i * step);
                    }
                }
                else if (gap >= -GeometryTolerance)
                {
                    coords.Add(pos);
                }
            }

            for (int i = rightCoords.Count - 1; i >= 0; i--)
            {
                coords.Add(rightCoords[i]);
            }

            coords.Sort();
            var deduped = new List<double>();
            double last = double.MinValue;
            foreach (var v in coords)
            {
                if (v < leftBoundary - GeometryTolerance || v > rightBoundary + GeometryTolerance) continue;
                // last starts at double.MinValue so the first in-range value is kept. Later ones
                // within SpacingStep of the last kept are dropped, so a group of 3 with step 2 on
                // 1 to 9 reaches 5 from both sides and keeps it once.
                if (v - last < SpacingStep) continue;
                deduped.Add(v);
                last = v;
            }
            return deduped;
        }

        /// <summary>
        /// Example: start 1, end 9, a group of 2 at step 2, then a remainder at step 1.5. This
        /// gives points 1 and 3, then splits the remaining 4 into round(4/1.5) = 3 equal steps,
        /// giving 5, 6.33, 7.67 and 9.
        /// </summary>
        private static List<double> AppendUnifiedRun(List<RebarSpacingRule> groups, double start, double end)
        {
            var coords = new List<double>();
            double pos = start;
            foreach (var group in groups)
            {
                double distanceFt = group.Spacing / FeetToMeters;
                if (group.IsRemainder)
                {
                    double total = end - pos;
                    if (total > GeometryTolerance)
                    {
                        int count = Math.Max(1, (int)Math.Round(total / distanceFt));
                        double step = total / count;
                        for (int i = 0; i <= count; i++)
                        {
                            double p = pos + i * step;
                            if (p <= end + GeometryTolerance) coords.Add(p);
                        }
                    }
                    else
                    {
                        coords.Add(pos);
                    }
                    // Moving pos one step past end means groups after a remainder add nothing,
                    // since their loop needs pos within end.
                    pos = end + distanceFt;
                    continue;
                }
                for (int i = 0; i < group.Count && pos <= end + GeometryTolerance; i++)
                {
                    coords.Add(pos);
                    pos += distanceFt;
                }
            }
            return coords;
        }
    }
}
