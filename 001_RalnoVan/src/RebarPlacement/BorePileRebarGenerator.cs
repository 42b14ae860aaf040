using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    /// <summary>
    /// Places the longitudinal bars and the spiral of a bored pile from a BorePileRebarConfig, on
    /// the pile's bounding box (the sibling of BeamRebarGenerator and ColumnRebarGenerator).
    /// </summary>
    public partial class BorePileRebarGenerator
    {
        /// <summary>
        /// Equals 1/304.8; a 75 mm cover becomes about 0.246 ft.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        /// <summary>
        /// Each turn of the spiral is drawn as this many straight chords.
        /// </summary>
        private const int ChordsPerTurn = 24;

        private readonly Document _doc;

        public BorePileRebarGenerator(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Bars stand evenly on the circle one cover inside the pile face, over the whole pile
        /// height. The spiral runs on the same circle from one cover above the toe to one cover
        /// below the head, one turn per SpiralSpacing; each turn is placed as its own closed
        /// tie, since a curve-built bar has to lie in one plane.
        /// </summary>
        public void PlaceBorePileRebar(Element pile, BorePileRebarConfig config)
        {
            BoundingBoxXYZ bb = pile.get_BoundingBox(null);
            if (bb == null) return;

            double coverFt = config.Cover * MmToFeet;
            double z0 = bb.Min.Z;
            double z1 = bb.Max.Z;
            if (z1 - z0 < 0.1) return;

            double cx = (bb.Min.X + bb.Max.X) / 2.0;
            double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
            // The smaller half-extent is the pile radius, so a box a little out of square still
            // keeps the bars inside the concrete.
            double radius = Math.Min(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) / 2.0 - coverFt;
            if (radius < 0.01) return;

            RebarBarType mainType = DialogExtensions.FindRebarBarType(_doc, config.MainBarType);
            if (mainType != null && config.NumberOfBars > 0)
            {
                for (int i = 0; i < config.NumberOfBars; i++)
                {
                    // Bars start on the +X axis, e.g. 8 bars sit 45 degrees apart.
                    double angle = 2.0 * Math.PI * i / config.NumberOfBars;
                    double x = cx + radius * Math.Cos(angle);
                    double y = cy + radius * Math.Sin(angle);
                    IList<Curve> curves = new List<Curve>
                    {
                        Line.CreateBound(new XYZ(x, y, z0), new XYZ(x, y, z1))
                    };
                    XYZ norm = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);

                    Rebar rebar = Rebar.CreateFromCurves(
                        _doc, RebarStyle.Standard, mainType, null, null,
                        pile, norm, curves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left,
                        true, true);

                    DialogExtensions.AssignRebarShape(rebar, _doc, config.MainBarShape);
                }
            }

            RebarBarType spiralType = DialogExtensions.FindRebarBarType(_doc, config.SpiralBarType);
            if (spiralType == null || config.SpiralSpacing <= 0) return;

            double pitchFt = config.SpiralSpacing * MmToFeet;
            double top = z1 - coverFt;
            // The small tolerance keeps a turn that lands on the last height despite rounding.
            for (double z = z0 + coverFt; z <= top + 1e-9; z += pitchFt)
            {
                IList<Curve> turn = new List<Curve>();
                for (int i = 0; i < ChordsPerTurn; i++)
                {
                    double a1 = 2.0 * Math.PI * i / ChordsPerTurn;
                    double a2 = 2.0 * Math.PI * (i + 1) / ChordsPerTurn;
                    turn.Add(Line.CreateBound(
                        new XYZ(cx + radius * Math.Cos(a1), cy + radius * Math.Sin(a1), z),
                        new XYZ(cx + radius * Math.Cos(a2), cy + radius * Math.Sin(a2), z)));
                }

                Rebar hoop = Rebar.CreateFromCurves(
                    _doc, RebarStyle.StirrupTie, spiralType, null, null,
                    pile, XYZ.BasisZ, turn,
                    RebarHookOrientation.Left, RebarHookOrientation.Left,
                    true, true);

                DialogExtensions.AssignRebarShape(hoop, _doc, config.SpiralShape);
            }
        }
    }
}
