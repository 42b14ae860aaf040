using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Models;

namespace RebarPlacement
{
    /// <summary>
    /// Places the main bars and rectangular ties of a rectangular column from a ColumnRebarConfig,
    /// on the column's bounding box (the sibling of BeamRebarGenerator).
    /// </summary>
    public partial class ColumnRebarGenerator
    {
        /// <summary>
        /// Equals 1/304.8; a 30 mm cover becomes about 0.098 ft.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        private readonly Document _doc;

        public ColumnRebarGenerator(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Main bars stand on the core rectangle (the box less the cover), laid out by
        /// RebarUtils.DistributePerimeterBars: the corners first, the rest in pairs on opposite faces. A column that is not the top one gets its bars
        /// extended 40 diameters above its top for the splice; a top column gets a 90° hook
        /// instead. Ties follow the stirrup spacing pattern over the column height.
        /// </summary>
        public void PlaceColumnRebar(Element column, ColumnRebarConfig config)
        {
            BoundingBoxXYZ bb = column.get_BoundingBox(null);
            if (bb == null) return;

            double coverFt = config.Cover * MmToFeet;
            double z0 = bb.Min.Z;
            double z1 = bb.Max.Z;
            double height = z1 - z0;
            // Columns under 0.1 ft, about 30 mm, are skipped.
            if (height < 0.1) return;

            double xMin = bb.Min.X + coverFt, xMax = bb.Max.X - coverFt;
            double yMin = bb.Min.Y + coverFt, yMax = bb.Max.Y - coverFt;
            // A cover as large as half the section leaves no core for bars.
            if (xMax - xMin < 0.01 || yMax - yMin < 0.01) return;

            RebarBarType mainType = DialogExtensions.FindRebarBarType(_doc, config.MainBarType);
            if (mainType != null && config.NumberOfBars > 0)
            {
                double extension = config.IsTopColumn ? 0 : mainType.BarModelDiameter * 40.0;
                RebarHookType topHook = config.IsTopColumn ? DialogExtensions.FindHookTypeByAngle(_doc, 90.0, 1.0) : null;

                foreach (XYZ p in RebarUtils.DistributePerimeterBars(xMin, xMax, yMin, yMax, config.NumberOfBars))
                {
                    IList<Curve> curves = new List<Curve>
                    {
                        Line.CreateBound(new XYZ(p.X, p.Y, z0), new XYZ(p.X, p.Y, z1 + extension))
                    };
                    // The hook of a top column turns towards the column centre.
                    XYZ inward = new XYZ((xMin + xMax) / 2 - p.X, (yMin + yMax) / 2 - p.Y, 0);
                    XYZ norm = inward.IsZeroLength() ? XYZ.BasisX : inward.Normalize().CrossProduct(XYZ.BasisZ);

                    Rebar rebar = Rebar.CreateFromCurves(
                        _doc, RebarStyle.Standard, mainType, null, topHook,
                        column, norm, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left,
                        true, true);

                    DialogExtensions.AssignRebarShape(rebar, _doc, config.MainBarShape);
                }
            }

            RebarBarType tieType = DialogExtensions.FindRebarBarType(_doc, config.StirrupBarType);
            // Like the beam stirrups, ties have no count check; they are placed whenever a type is
            // found.
            if (tieType == null) return;

            List<double> heights = DialogExtensions.ComputeSpacingPositions(
                config.StirrupSpacing, config.StirrupBothSides, height, coverFt);
            foreach (double h in heights)
            {
                double z = z0 + h;
                XYZ a = new XYZ(xMin, yMin, z), b = new XYZ(xMax, yMin, z);
                XYZ c = new XYZ(xMax, yMax, z), d = new XYZ(xMin, yMax, z);
                IList<Curve> loop = new List<Curve>
                {
                    Line.CreateBound(a, b),
                    Line.CreateBound(b, c),
                    Line.CreateBound(c, d),
                    Line.CreateBound(d, a)
                };

                Rebar tie = Rebar.CreateFromCurves(
                    _doc, RebarStyle.StirrupTie, tieType, null, null,
                    column, XYZ.BasisZ, loop,
                    RebarHookOrientation.Left, RebarHookOrientation.Left,
                    true, true);

                DialogExtensions.AssignRebarShape(tie, _doc, config.StirrupShape);
            }
        }
    }
}
