/*
 * Places a plate (shear wall) for the automatic rebar job. The walls of one plate are those of the
 * batch (Conjunto) whose location lines meet end to end with it, directly or through others. Each
 * free end of the plate gets an edge element: the main bars in two rows inside the cover, along a
 * length equal to the thickness but at least 300 mm, with closed ties at the spacing pattern's
 * heights; the web gets the mesh of WallRebarPlacer. What could not be placed goes to Issues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class PlacaRebarGenerator
    {
        private const double MmToFeet = 0.0032808398950131233;
        private const double Tolerancia = 0.05;

        private readonly Document _doc;

        public PlacaRebarGenerator(Document doc)
        {
            _doc = doc;
        }

        /// <summary>The walls of the batch the plates are looked for in.</summary>
        public List<Element> Conjunto { get; set; } = new List<Element>();

        /// <summary>What could not be placed, accumulated over every Generate call.</summary>
        public List<string> Issues { get; } = new List<string>();

        /// <summary>The walls of the batch joined to this one end to end, itself included.</summary>
        public List<Element> PiezasDeLaPlaca(Element muro)
        {
            var grupo = new List<Element> { muro };
            for (int i = 0; i < grupo.Count; i++)
                foreach (Element otro in Conjunto)
                    if (!grupo.Any(g => g.Id == otro.Id) && Extremos(grupo[i]).Any(a => Extremos(otro).Any(b => a.DistanceTo(b) <= Tolerancia)))
                        grupo.Add(otro);
            return grupo;
        }

        public void Generate(Element principal, PlacaRebarConfig config)
        {
            List<Element> grupo = PiezasDeLaPlaca(principal);
            RebarBarType barra = DialogExtensions.FindRebarBarType(_doc, config.MainBarType);
            RebarBarType estribo = DialogExtensions.FindRebarBarType(_doc, config.StirrupBarType);
            if (barra == null) Issues.Add(principal.Id + ": " + config.MainBarType);
            if (estribo == null) Issues.Add(principal.Id + ": " + config.StirrupBarType);

            foreach (Wall muro in grupo.OfType<Wall>())
            {
                if (!(muro.Location is LocationCurve lc) || !(lc.Curve is Line eje)) { Issues.Add(muro.Id + ": " + muro.Name); continue; }
                BoundingBoxXYZ bb = muro.get_BoundingBox(null);
                if (bb == null) continue;
                double cover = config.Cover * MmToFeet;
                double espesor = muro.Width;
                double z0 = bb.Min.Z + cover, z1 = bb.Max.Z - cover;

                // An end that meets another wall of the plate is not free: it carries no edge.
                for (int extremo = 0; extremo < 2; extremo++)
                {
                    XYZ punto = eje.GetEndPoint(extremo);
                    if (grupo.Any(o => o.Id != muro.Id && Extremos(o).Any(p => p.DistanceTo(punto) <= Tolerancia))) continue;
                    XYZ haciaDentro = (eje.GetEndPoint(1 - extremo) - punto).Normalize();
                    Borde(muro, config, barra, estribo, punto, haciaDentro, espesor, cover, z0, z1, Math.Min(eje.Length / 2, Math.Max(espesor, 300 * MmToFeet)));
                }

                // The web mesh, one or two curtains.
                var alma = new WallRebarConfig { Cover = config.Cover, Diameter = config.WebBarType, Spacing = config.WebSpacingMm, TwoLayers = config.WebTwoCurtains };
                if (DialogExtensions.FindRebarBarType(_doc, alma.Diameter) == null) Issues.Add(muro.Id + ": " + alma.Diameter);
                else new WallRebarPlacer(_doc).PlaceRebarInWall(muro, alma);
            }
        }

        private void Borde(Wall muro, PlacaRebarConfig config, RebarBarType barra, RebarBarType estribo, XYZ extremo, XYZ haciaDentro,
            double espesor, double cover, double z0, double z1, double largo)
        {
            XYZ normal = new XYZ(-haciaDentro.Y, haciaDentro.X, 0);
            double medio = espesor / 2 - cover;
            double util = largo - cover;
            if (barra != null && config.NumberOfBars > 0 && z1 - z0 > 0.1)
            {
                // Two rows, one per face; a single bar per row stands at the end.
                int porFila = (config.NumberOfBars + 1) / 2;
                for (int i = 0; i < config.NumberOfBars; i++)
                {
                    int k = i / 2;
                    double a = cover + (porFila > 1 ? util * k / (porFila - 1) : 0);
                    XYZ p = extremo + haciaDentro * Math.Min(a, largo) + normal * (i % 2 == 0 ? medio : -medio);
                    IList<Curve> linea = new List<Curve> { Line.CreateBound(new XYZ(p.X, p.Y, z0), new XYZ(p.X, p.Y, z1)) };
                    Rebar.CreateFromCurves(_doc, RebarStyle.Standard, barra, null, null, muro, normal, linea,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                }
            }
            if (estribo == null) return;
            foreach (double h in DialogExtensions.ComputeSpacingPositions(config.StirrupSpacing, config.StirrupBothSides, z1 - z0, 0))
            {
                double z = z0 + h;
                XYZ a = extremo + haciaDentro * cover + normal * medio, b = extremo + haciaDentro * largo + normal * medio;
                XYZ c = extremo + haciaDentro * largo - normal * medio, d = extremo + haciaDentro * cover - normal * medio;
                IList<Curve> lazo = new List<Curve>
                {
                    Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)), Line.CreateBound(new XYZ(b.X, b.Y, z), new XYZ(c.X, c.Y, z)),
                    Line.CreateBound(new XYZ(c.X, c.Y, z), new XYZ(d.X, d.Y, z)), Line.CreateBound(new XYZ(d.X, d.Y, z), new XYZ(a.X, a.Y, z))
                };
                Rebar.CreateFromCurves(_doc, RebarStyle.StirrupTie, estribo, null, null, muro, XYZ.BasisZ, lazo,
                    RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            }
        }

        private static IEnumerable<XYZ> Extremos(Element muro)
        {
            Curve c = (muro.Location as LocationCurve)?.Curve;
            if (c == null) yield break;
            yield return c.GetEndPoint(0);
            yield return c.GetEndPoint(1);
        }
    }
}
