/*
 * Reinforces columns of any polygonal section and gives the irregular-column window the same
 * section to draw. The section is the column's plan profile (its bounding box when the model
 * gives no solid); the tie path is that profile moved inward by the cover. Main bars stand on the
 * tie path: one on each of its corners and the rest spread along its sides by length, or where
 * the user dragged them (offsets from the centroid of the tie path). Bars run from the bottom of
 * the stack to its top, with the bar end offsets, and get a bottom hook along their stored
 * direction or toward the footing centre. Ties are laid per column with the spacing pattern,
 * restarted between crossing beams, less the ones removed in the preview: the perimeter tie on
 * the tie path and each custom tie through its bars. What can't be placed goes to Issues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Helpers.ColumnPlacer;
using RalnoVan.Models;
using RalnoVan.UI.Controls;

namespace RevitService
{
    public sealed class RebarGenerationService
    {
        /// <summary>Hook leg when none is given: 12 bar diameters.</summary>
        private const double HookDiameters = 12;

        private readonly Document _doc;

        public RebarGenerationService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>What could not be placed, one line each.</summary>
        public List<string> Issues { get; } = new List<string>();

        /// <summary>The plan section of a column: outline, tie path and bar positions (ft).</summary>
        public sealed class IrregularSection
        {
            public List<Pt2> Profile { get; set; } = new List<Pt2>();
            public List<Pt2> StirrupPath { get; set; } = new List<Pt2>();
            public List<Pt2> Bars { get; set; } = new List<Pt2>();
            public double ZBottom { get; set; }
            public double ZTop { get; set; }
        }

        /// <summary>Plan centre of the element at its underside; null without a box.</summary>
        public XYZ? GetElementCenter(Element e, IrregularColumnRebarConfig cfg)
        {
            BoundingBoxXYZ? bb = e.get_BoundingBox(null);
            if (bb == null) return null;
            return new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Min.Z);
        }

        /// <summary>Plan outline of the element, counter-clockwise.</summary>
        public List<Pt2> GetElementPoints(Element e, IrregularColumnRebarConfig cfg) => Perfil(e);

        /// <summary>Diameter (mm) of the named bar type, or read from the name when no type has it.</summary>
        public double ParseTypeDiameterMm(string name)
        {
            RebarBarType? t = new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>().FirstOrDefault(b => b.Name == name);
            return (t != null ? t.BarDiameterFt() : RebarUtils.ParseBarDiameterFt(name)) * RebarUtils.FtToMm;
        }

        public IrregularSection? BuildIrregularSection(Element column, IrregularColumnRebarConfig cfg)
        {
            BoundingBoxXYZ? bb = column.get_BoundingBox(null);
            List<Pt2> perfil = Perfil(column);
            if (bb == null || perfil.Count < 3) return null;
            var s = new IrregularSection { Profile = perfil, ZBottom = bb.Min.Z, ZTop = bb.Max.Z };
            s.StirrupPath = Adentro(perfil, cfg.Cover * RebarUtils.MmToFt);
            if (s.StirrupPath.Count < 3) return s;

            if (cfg.BarMode == IrregularBarMode.Manual && cfg.ManualBarX.Count > 0 && cfg.ManualBarX.Count == cfg.ManualBarY.Count)
            {
                Pt2 c = PlantaColumnas.Centroide(s.StirrupPath);
                s.Bars = cfg.ManualBarX.Zip(cfg.ManualBarY, (x, y) => new Pt2(c.X + x, c.Y + y)).ToList();
            }
            else
            {
                s.Bars = Repartir(s.StirrupPath, cfg.BarCount);
            }
            return s;
        }

        public void GenerateColumn(Element column, IrregularColumnRebarConfig cfg) =>
            GenerateStack(new List<Element> { column }, cfg);

        public void GenerateStack(List<Element> stack, IrregularColumnRebarConfig cfg)
        {
            if (stack.Count == 0) return;
            Element host = stack[0];
            IrregularSection? s = BuildIrregularSection(host, cfg);
            if (s == null || s.StirrupPath.Count < 3)
            {
                Issues.Add(host.Id + ": " + host.Name);
                return;
            }

            RebarBarType? main = RebarUtils.FindBarType(_doc, cfg.MainBarType);
            var boxes = stack.Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (main != null && boxes.Count > 0)
            {
                double zBot = boxes.Min(b => b.Min.Z) + cfg.BarBottomOffsetFt;
                double zTop = boxes.Max(b => b.Max.Z) + cfg.BarTopOffsetFt;
                XYZ? centro = GetElementCenter(host, cfg);
                for (int i = 0; i < s.Bars.Count; i++)
                {
                    RebarBarType tipo = i < cfg.BarTypePerBar.Count && !string.IsNullOrWhiteSpace(cfg.BarTypePerBar[i])
                        && RebarUtils.FindBarType(_doc, cfg.BarTypePerBar[i]) is { } propio ? propio : main;
                    double d = tipo.BarDiameterFt();
                    Pt2 p = s.Bars[i];
                    XYZ dir = i < cfg.HookDirX.Count && i < cfg.HookDirY.Count
                        ? new XYZ(cfg.HookDirX[i], cfg.HookDirY[i], 0)
                        : centro == null ? XYZ.Zero : new XYZ(centro.X - p.X, centro.Y - p.Y, 0);
                    double pata = !cfg.UseStartHook ? 0 : cfg.StartHookMm > 0 ? cfg.StartHookMm * RebarUtils.MmToFt : d * HookDiameters;
                    IList<Curve> curvas = RebarUtils.BuildBarWithHooks(new XYZ(p.X, p.Y, zBot), new XYZ(p.X, p.Y, zTop),
                        dir, pata, 0, double.MaxValue, out XYZ normal);
                    Rebar.CreateFromCurves(_doc, RebarStyle.Standard, tipo, null, null, host, normal, curvas,
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                }
            }

            RebarBarType? tie = RebarUtils.FindBarType(_doc, cfg.StirrupBarType);
            if (tie == null) return;
            var lazos = new List<List<Pt2>>();
            if (cfg.AutoPerimeterStirrup) lazos.Add(s.StirrupPath);
            foreach (CustomStirrup cs in cfg.CustomStirrups)
            {
                if (cs.BarIndices.Count < 2 || cs.BarIndices.Any(i => i < 0 || i >= s.Bars.Count))
                {
                    Issues.Add(host.Id + ": " + string.Join(",", cs.BarIndices));
                    continue;
                }
                var barras = cs.BarIndices.Select(i => s.Bars[i]).ToList();
                lazos.Add(barras.Count == 2 ? barras : IrregularColumnGeometry.StirrupThrough(barras));
            }

            foreach (Element column in stack)
            {
                BoundingBoxXYZ? bb = column.get_BoundingBox(null);
                if (bb == null) continue;
                var vigas = RebarUtils.GetCrossingBeamIntervals(_doc, bb, bb.Min.Z, bb.Max.Z);
                var alturas = RebarUtils.ComputeColumnStirrupZsAtBeams(cfg.StirrupSpacing, cfg.StirrupsBothEnds,
                        bb.Min.Z, bb.Max.Z, cfg.Cover * RebarUtils.MmToFt, vigas)
                    .Where(z => !cfg.RemovedStirrupZ.Any(q => Math.Abs(q - z) < 1e-6));
                foreach (double z in alturas)
                    foreach (var lazo in lazos)
                    {
                        var curvas = new List<Curve>();
                        // A two-bar tie is one straight leg; a loop closes on its first point.
                        int lados = lazo.Count == 2 ? 1 : lazo.Count;
                        for (int i = 0; i < lados; i++)
                        {
                            Pt2 a = lazo[i], b = lazo[(i + 1) % lazo.Count];
                            curvas.Add(Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)));
                        }
                        Rebar.CreateFromCurves(_doc, RebarStyle.StirrupTie, tie, null, null, column, XYZ.BasisZ, curvas,
                            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    }
            }
        }

        /// <summary>Plan outline (ft), counter-clockwise: the solid's profile, else the box.</summary>
        private static List<Pt2> Perfil(Element e)
        {
            var pts = RebarUtils.GetColumnProfile(e).Select(p => new Pt2(p.X, p.Y)).ToList();
            if (pts.Count < 3)
            {
                BoundingBoxXYZ? bb = e.get_BoundingBox(null);
                if (bb == null) return new List<Pt2>();
                pts = new List<Pt2>
                {
                    new Pt2(bb.Min.X, bb.Min.Y), new Pt2(bb.Max.X, bb.Min.Y),
                    new Pt2(bb.Max.X, bb.Max.Y), new Pt2(bb.Min.X, bb.Max.Y),
                };
            }
            if (Poly2.SignedArea(pts) < 0) pts.Reverse();
            return pts;
        }

        /// <summary>
        /// The counter-clockwise outline moved inward by d: each side shifted along its inward
        /// normal, neighbouring shifted sides meeting at the new corners. Empty when the cover
        /// closes the section.
        /// </summary>
        private static List<Pt2> Adentro(List<Pt2> pts, double d)
        {
            int n = pts.Count;
            var res = new List<Pt2>(n);
            for (int i = 0; i < n; i++)
            {
                Pt2 a0 = pts[(i - 1 + n) % n], a1 = pts[i], b1 = pts[(i + 1) % n];
                Pt2 d0 = (a1 - a0) * (1 / (a1 - a0).Length), d1 = (b1 - a1) * (1 / (b1 - a1).Length);
                Pt2 p0 = a0 + new Pt2(-d0.Y, d0.X) * d, p1 = a1 + new Pt2(-d1.Y, d1.X) * d;
                double cruz = d0.Cross(d1);
                res.Add(Math.Abs(cruz) < 1e-9 ? p1 : p0 + d0 * ((p1 - p0).Cross(d1) / cruz));
            }
            // An inset whose sides turned round or that vanished leaves no room for bars.
            bool vuelta = Enumerable.Range(0, n).Any(i =>
            {
                Pt2 nuevo = res[(i + 1) % n] - res[i], viejo = pts[(i + 1) % n] - pts[i];
                return nuevo.X * viejo.X + nuevo.Y * viejo.Y <= 0;
            });
            return !vuelta && Poly2.SignedArea(res) > 1e-9 ? res : new List<Pt2>();
        }

        /// <summary>
        /// Bars on the tie path: its corners first (as many as asked for), the rest spread along
        /// its sides in proportion to their length, evenly within each side.
        /// </summary>
        private static List<Pt2> Repartir(List<Pt2> lazo, int total)
        {
            if (total <= 0) return new List<Pt2>();
            var barras = lazo.Take(total).ToList();
            int resto = total - barras.Count;
            if (resto <= 0) return barras;
            int n = lazo.Count;
            var largos = Enumerable.Range(0, n).Select(i => lazo[i].DistanceTo(lazo[(i + 1) % n])).ToList();
            double perimetro = largos.Sum();
            // Each side gets its share rounded down; what is left goes to the longest sides.
            var porLado = largos.Select(l => (int)Math.Floor(resto * l / perimetro)).ToList();
            foreach (int i in Enumerable.Range(0, n).OrderByDescending(i => largos[i]).Take(resto - porLado.Sum()))
                porLado[i]++;
            for (int i = 0; i < n; i++)
                for (int k = 1; k <= porLado[i]; k++)
                    barras.Add(lazo[i] + (lazo[(i + 1) % n] - lazo[i]) * ((double)k / (porLado[i] + 1)));
            return barras;
        }
    }
}
