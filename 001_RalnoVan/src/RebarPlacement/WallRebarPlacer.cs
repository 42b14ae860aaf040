/*
 * Places straight reinforcement bars in a straight wall from a WallRebarConfig, which gives the
 * bar type, cover, spacing, layer count and shape. The wall line, type width and bounding box
 * supply the geometry. For each layer, horizontal bars run along the wall between the end covers
 * at rising heights, and vertical bars run between the bottom and top covers at steps along the
 * wall. Unsupported walls and bad settings return without placing anything. Each bar is created
 * with Rebar.CreateFromCurves and then passed to DialogExtensions.AssignRebarShape, so the call
 * needs an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using RalnoVan.Models;

namespace RebarPlacement
{
    /// <summary>
    /// Gera armadura horizontal e vertical em paredes retas, em uma ou duas camadas.
    /// </summary>
    public class WallRebarPlacer
    {
        private readonly Document _doc;

        public WallRebarPlacer(Document doc)
        {
            _doc = doc;
        }

        public void PlaceRebarInWall(Wall wall, WallRebarConfig config)
        {
            var locCurve = wall.Location as LocationCurve;
            if (locCurve == null) return;

            var line = locCurve.Curve as Line;
            // Curved walls have an Arc as location curve, so this check stops them here.
            if (line == null) return; // Suporta apenas paredes retas

            RebarBarType barType = DialogExtensions.FindRebarBarType(_doc, config.Diameter);
            if (barType == null) return;

            double cover = config.Cover * 0.0032808398950131233; // mm to feet
            double spacing = config.Spacing * 0.0032808398950131233; // mm to feet
            // A spacing below 0.01 ft, about 3 mm, including zero or negative values, exits early.
            // Without this the count divisions below would blow up.
            if (spacing < 0.01) return;

            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            double length = start.DistanceTo(end);
            XYZ direction = (end - start).Normalize();
            // The normal is the wall direction turned 90° counter-clockwise in plan. Layer offsets
            // move bars along it through the wall thickness.
            XYZ normal = new XYZ(-direction.Y, direction.X, 0).Normalize();

            double thickness = wall.WallType.Width;
            // The height comes from the wall's bounding box; a missing box or a height below
            // 0.1 ft places nothing.
            BoundingBoxXYZ wallBox = wall.get_BoundingBox(null);
            double height = wallBox != null ? wallBox.Max.Z - wallBox.Min.Z : 0;
            if (height < 0.1) return;

            double zBase = wall.get_BoundingBox(null)?.Min.Z ?? 0;
            double zTop = zBase + height;

            // Deslocamento de cada camada em relação ao eixo da parede
            List<double> layerOffsets = new List<double>();
            if (config.TwoLayers)
            {
                // Two layers sit cover in from each face, measured from the wall line. Example: a
                // 200 mm type with 25 mm cover gives offsets of +75 and −75 mm. A single layer
                // lies on the wall line itself.
                double layerOffset = thickness / 2 - cover;
                layerOffsets.Add(layerOffset);
                layerOffsets.Add(-layerOffset);
            }
            else
            {
                layerOffsets.Add(0);
            }

            foreach (double layerOffset in layerOffsets)
            {
                XYZ shift = normal * layerOffset;

                // 1. Barras horizontais
                int horizontalCount = Math.Max(1, (int)((height - 2 * cover) / spacing) + 1);
                for (int i = 0; i < horizontalCount; i++)
                {
                    double z = zBase + cover + spacing * i;
                    if (z > zTop - cover + 1e-9) break;

                    XYZ startOnLayer = start.Add(direction * cover).Add(shift);
                    // Horizontal bars stop cover short of each wall end along the line. Bars
                    // shorter than 0.05 ft are skipped rather than passed to
                    // Rebar.CreateFromCurves.
                    XYZ endOnLayer = end.Add(direction * -cover).Add(shift);
                    XYZ p1 = new XYZ(startOnLayer.X, startOnLayer.Y, z);
                    XYZ p2 = new XYZ(endOnLayer.X, endOnLayer.Y, z);
                    if (p1.DistanceTo(p2) < 0.05) continue;

                    var curves = new List<Curve> { Line.CreateBound(p1, p2) };
                    // The normal passed is the wall's plan normal, so the bar's plane contains the
                    // wall line and the vertical. Hook types are null, and the two true flags let
                    // Revit reuse an existing shape or create a new one.
                    Rebar rebar = Rebar.CreateFromCurves(
                        _doc, RebarStyle.Standard, barType, null, null, wall,
                        normal, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left,
                        true, true
                    );
                    DialogExtensions.AssignRebarShape(rebar, _doc, config.Shape);
                }

                // 2. Barras verticais
                int verticalCount = Math.Max(1, (int)((length - 2 * cover) / spacing) + 1);
                for (int i = 0; i < verticalCount; i++)
                {
                    double along = cover + spacing * i;
                    if (along > length - cover + 1e-9) break;

                    XYZ basePoint = start.Add(direction * along).Add(shift);
                    XYZ bottom = new XYZ(basePoint.X, basePoint.Y, zBase + cover);
                    XYZ top = new XYZ(basePoint.X, basePoint.Y, zTop - cover);
                    if (bottom.DistanceTo(top) < 0.05) continue;

                    var curves = new List<Curve> { Line.CreateBound(bottom, top) };
                    // The wall direction is the normal here, so each vertical bar lies in the
                    // plane across the wall thickness.
                    Rebar rebar = Rebar.CreateFromCurves(
                        _doc, RebarStyle.Standard, barType, null, null, wall,
                        direction, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left,
                        true, true
                    );
                    DialogExtensions.AssignRebarShape(rebar, _doc, config.Shape);
                }
            }
        }
    }
}
