/*
 * Places a run of stacked L-shaped columns: main bars on the corners and edges of the tie
 * rectangles the plan profile breaks into (RebarUtils.GetStirrupRects and
 * DistributeBarsForProfile), or on the centres set by hand, and one tie per rectangle at each
 * height of the spacing pattern. The T-column generator lays its bars the same way.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class LColumnRebarGenerator
    {
        private const double MmToFeet = 0.0032808398950131233;

        private readonly Document _doc;

        public LColumnRebarGenerator(Document doc)
        {
            _doc = doc;
        }

        public void Generate(List<Element> tramo, LColumnRebarConfig config)
        {
            for (int i = 0; i < tramo.Count; i++)
                PorPerfil(_doc, tramo[i], config.MainBarType, config.NumberOfBars, config.StirrupBarType, config.StirrupSpacing,
                    config.StirrupBothSides, config.Cover, config.IsTopColumn && i == tramo.Count - 1, config.ManualBarX, config.ManualBarY);
        }

        /// <summary>
        /// Bars of a column that is not the top one run 40 diameters above its top for the
        /// splice; a top column ends in a 90° hook. Returns how many bars and ties were placed.
        /// </summary>
        internal static int PorPerfil(Document doc, Element columna, string barra, int cantidad, string estribo, string separacion,
            bool ambosLados, double recubrimientoMm, bool superior, List<double> manualX, List<double> manualY)
        {
            BoundingBoxXYZ bb = columna.get_BoundingBox(null);
            if (bb == null) return 0;
            double coverFt = recubrimientoMm * MmToFeet;
            double z0 = bb.Min.Z, z1 = bb.Max.Z;
            if (z1 - z0 < 0.1) return 0;

            List<(double, double, double, double)> rects = RebarUtils.GetStirrupRects(RebarUtils.GetColumnProfile(columna), coverFt);
            if (rects.Count == 0) return 0;

            List<XYZ> puntos = new List<XYZ>();
            if (manualX.Count > 0 && manualX.Count == manualY.Count)
                for (int i = 0; i < manualX.Count; i++) puntos.Add(new XYZ(manualX[i], manualY[i], 0));
            else puntos = RebarUtils.DistributeBarsForProfile(rects, cantidad);

            int colocadas = 0;
            RebarBarType tipo = DialogExtensions.FindRebarBarType(doc, barra);
            if (tipo != null)
            {
                double extension = superior ? 0 : tipo.BarModelDiameter * 40.0;
                RebarHookType gancho = superior ? DialogExtensions.FindHookTypeByAngle(doc, 90.0, 1.0) : null;
                foreach (XYZ p in puntos)
                {
                    IList<Curve> curvas = new List<Curve> { Line.CreateBound(new XYZ(p.X, p.Y, z0), new XYZ(p.X, p.Y, z1 + extension)) };
                    Rebar.CreateFromCurves(doc, RebarStyle.Standard, tipo, null, gancho, columna, XYZ.BasisX, curvas,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    colocadas++;
                }
            }

            RebarBarType tipoEstribo = DialogExtensions.FindRebarBarType(doc, estribo);
            if (tipoEstribo == null) return colocadas;
            foreach (double h in DialogExtensions.ComputeSpacingPositions(separacion, ambosLados, z1 - z0, coverFt))
            {
                double z = z0 + h;
                foreach (var (xMin, yMin, xMax, yMax) in rects)
                {
                    XYZ a = new XYZ(xMin, yMin, z), b = new XYZ(xMax, yMin, z), c = new XYZ(xMax, yMax, z), d = new XYZ(xMin, yMax, z);
                    IList<Curve> lazo = new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) };
                    Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, tipoEstribo, null, null, columna, XYZ.BasisZ, lazo,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    colocadas++;
                }
            }
            return colocadas;
        }
    }
}
