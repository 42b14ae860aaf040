/*
 * Places end reinforcement at the start and/or end of a straight wall. Config sizes are converted
 * to feet, and the wall's run direction and plan normal come from its location line. The number of
 * vertical layers comes from the bounding-box height. For each layer, CreateLineEnd builds one
 * open U-shaped bar per chosen end: a crossbar spanning the wall thickness inside the cover, and
 * two legs running into the wall. Revit accepts these creations only inside an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class EndWallRebarPlacer
    {
        private readonly Document _doc;
        public EndWallRebarPlacer(Document doc) => _doc = doc;

        public void PlaceEndWallRebar(
    Autodesk.Revit.DB.Wall wall,
    EndWallRebarConfig config,
    bool enableStart,
    bool enableEnd)
        {
            // Only a wall located by a straight line goes on; an arc-based or point-located wall
            // returns with nothing placed.
            if (!(wall.Location is LocationCurve loc) ||
                !(loc.Curve is Line line)) return;

            RebarBarType barType = DialogExtensions.FindRebarBarType(_doc, config.RebarType);
            if (barType == null) return;

            // Config values are millimetres; dividing by 304.8 gives the feet that Revit uses
            // internally.
            double cover = config.Cover / 304.8;
            double spacing = config.Spacing / 304.8;
            double bend = config.BendLength / 304.8;

            if (spacing < 0.01) return;   // 防止死循环

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            XYZ tangent = (p1 - p0).Normalize();               // 墙体长方向
            // The tangent turned 90° in plan, so it points across the wall thickness from one face
            // to the other.
            XYZ normal = new XYZ(-tangent.Y, tangent.X, 0)    // 墙体水平
                         .Normalize();

            double width = wall.WallType.Width;
            double halfW = width / 2.0;

            BoundingBoxXYZ bb = wall.get_BoundingBox(null);
            if (bb == null) return;

            double zMin = bb.Min.Z, zMax = bb.Max.Z;
            double height = zMax - zMin;
            // Height is the bounding-box span. With 3000 mm height, 50 mm cover and 200 mm
            // spacing, the count is (2900/200 → 14) + 1 = 15 layers, from zMin+50 up to zMin+2850.
            if (height < 0.1) return;   // 墙体过低，直接跳过

            // 纵向根数（保证铅直）
            int count = Math.Max(1, (int)((height - 2 * cover) / spacing) + 1);

            if (enableStart)
                CreateLineEnd(wall, barType, p0, tangent, normal,
                              halfW, cover, bend, zMin, zMax,
                              count, spacing, true, config.RebarShape);

            if (enableEnd)
                CreateLineEnd(wall, barType, p1, tangent, normal,
                              halfW, cover, bend, zMin, zMax,
                              count, spacing, false, config.RebarShape);
        }

        private void CreateLineEnd(
    Wall wall, RebarBarType barType,
    XYZ wallEnd, XYZ tangent, XYZ normal,
    double halfW, double cover, double bend,
    double zMin, double zMax, int count, double spacing,
    bool isStart, string shapeName)
        {
            // 弯折方向（指向墙内）
            XYZ outDir = isStart ? tangent : tangent.Negate();

            for (int i = 0; i < count; i++)
            {
                double z = zMin + cover + spacing * i;
                // The tolerance keeps a layer landing exactly on the top cover line, which
                // rounding could otherwise push out.
                if (z > zMax - cover + 1e-9) break;   // 铅直条带不超过墙体

                // 一侧端点及弯折
                XYZ p0 = wallEnd + outDir * cover + normal * (halfW - cover);
                p0 = new XYZ(p0.X, p0.Y, z);
                XYZ p1 = p0 + outDir * bend;

                // 另一侧端点及弯折
                XYZ p2c = wallEnd + outDir * cover - normal * (halfW - cover);
                p2c = new XYZ(p2c.X, p2c.Y, z);
                XYZ p3 = p2c + outDir * bend;


                // A layer is skipped when a leg or the crossbar is shorter than 0.01 ft. This
                // happens with a near-zero bend length or a wall barely thicker than twice the
                // cover.
                if (p1.DistanceTo(p0) < 0.01 || p0.DistanceTo(p2c) < 0.01 ||
                    p2c.DistanceTo(p3) < 0.01) continue;

                var curves = new List<Curve>
     {
        Line.CreateBound(p1, p0),
        Line.CreateBound(p0, p2c),
        Line.CreateBound(p2c, p3)
    };

                // The curves form one continuous polyline (leg, crossbar, leg) lying in a
                // horizontal plane, so the plane normal passed is Z.
                var newRebar = Rebar.CreateFromCurves(
    _doc,
    RebarStyle.Standard,
    barType,
    null, null,
    wall,
    XYZ.BasisZ,         // 横切平面法向：水平
    curves,
    RebarHookOrientation.Left,
    RebarHookOrientation.Left,
    true, true);

                DialogExtensions.AssignRebarShape(newRebar, _doc, shapeName);
            }
        }
    }
}
