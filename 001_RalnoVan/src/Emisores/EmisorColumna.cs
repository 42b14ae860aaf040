/*
 * Places the reinforcement of a column of orthogonal polygonal section (L, T, a placa ...) and feeds the
 * column preview with the same geometry. The section comes from the column's plan profile (its
 * bounding box when the model gives no solid), split into tie rectangles inset by the cover; the
 * main bars stand on those rectangles (RebarUtils.DistributeBarsForProfile) unless the user
 * dragged them, in which case the stored offsets from the centre of the bar bounds are used.
 * A stack is reinforced with continuous bars from the bottom of its first column to the top of
 * its last; a column that is not the top one carries its bars up one tension lap for the splice
 * above, a top column ends them with a hook toward the section. The bottom hook, when asked for,
 * points along the stored hook direction of the bar, or else toward the footing centre. Ties are
 * laid per column with the spacing pattern, restarted between the beams that cross it when
 * AutoTrimToBeams is set, minus the ones removed in the preview: the tie rectangles (while the
 * perimeter tie is on) and the user's ties through their bars. With laps on and bars longer than
 * the stock length, the bars are cut into stock pieces spliced by one tension lap (or butted at a
 * coupler), each splice kept out of the beam-column joints; edited splices are taken as placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.UI.Controls;
using RebarPlacement;
using Pt2 = RalnoVan.Helpers.ColumnPlacer.Pt2;

namespace RalnoVan.Emisores
{
    public sealed class EmisorColumna : IColumnSource, IColumnLapSource
    {
        /// <summary>Hook leg when none is given: 12 bar diameters.</summary>
        private const double HookDiameters = 12;

        private readonly Document _doc;

        public EmisorColumna(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// The settings the preview draws from (the window edits this same object): an L, T or
        /// placa configuration.
        /// </summary>
        public object? Preview { get; set; }

        public void Draw(Element column, LColumnRebarConfig cfg) => Draw(new List<Element> { column }, Armado.De(cfg));
        public void Draw(List<Element> stack, LColumnRebarConfig cfg) => Draw(stack, Armado.De(cfg));
        public void Draw(Element column, TColumnRebarConfig cfg) => Draw(new List<Element> { column }, Armado.De(cfg));
        public void Draw(List<Element> stack, TColumnRebarConfig cfg) => Draw(stack, Armado.De(cfg));
        public void Draw(Element wall, PlacaRebarConfig cfg) => Draw(new List<Element> { wall }, Armado.De(cfg));

        /// <summary>
        /// Hook direction of each bar for the preview: the stored direction where there is one,
        /// else from the bar toward the footing centre; null without a footing and without stored
        /// directions, so the preview falls back to its own.
        /// </summary>
        public List<Pt2>? PosicionarBarras(IReadOnlyList<Pt2> bars, List<double> hookDirX, List<double> hookDirY, XYZ? footingCenter)
        {
            if (footingCenter == null && hookDirX.Count == 0) return null;
            var dirs = new List<Pt2>();
            for (int i = 0; i < bars.Count; i++)
            {
                XYZ d = HookDir(i, new XYZ(bars[i].X, bars[i].Y, 0), hookDirX, hookDirY, footingCenter);
                dirs.Add(new Pt2(d.X, d.Y));
            }
            return dirs;
        }

        private void Draw(List<Element> stack, Armado a)
        {
            if (stack.Count == 0) return;
            Element host = stack[0];
            Seccion? s = Leer(host, a);
            if (s == null) return;

            RebarBarType? main = RebarUtils.FindBarType(_doc, a.MainBarType);
            var boxes = stack.Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (main != null && s.Bars.Count > 0 && boxes.Count > 0)
            {
                double zBot = boxes.Min(b => b.Min.Z) + a.BarBottomOffsetFt;
                double zTop = boxes.Max(b => b.Max.Z) + a.BarTopOffsetFt
                              + (a.IsTopColumn ? 0 : RebarUtils.TensionLapSpliceFt(main.BarDiameterFt()));
                var piezas = Piezas(Plan(stack, a, main)!, zBot, zTop);
                XYZ? footing = new IrregularColumnRebarReader(_doc).ReadFullMat(host, new IrregularColumnRebarConfig { FoundationCover = a.FoundationCoverMm });
                for (int i = 0; i < s.Bars.Count; i++)
                {
                    RebarBarType type = i < a.BarTypePerBar.Count && RebarUtils.FindBarType(_doc, a.BarTypePerBar[i]) is { } own
                        && !string.IsNullOrWhiteSpace(a.BarTypePerBar[i]) ? own : main;
                    double d = type.BarDiameterFt();
                    XYZ p = s.Bars[i];
                    XYZ dir = HookDir(i, p, a.HookDirX, a.HookDirY, footing ?? s.Centre);
                    double leg = a.StartHookMm > 0 ? a.StartHookMm * RebarUtils.MmToFt : d * HookDiameters;
                    for (int k = 0; k < piezas.Count; k++)
                    {
                        // Only the first piece has the bottom hook and only the last the top one.
                        IList<Curve> curves = RebarUtils.BuildBarWithHooks(
                            new XYZ(p.X, p.Y, piezas[k].Desde), new XYZ(p.X, p.Y, piezas[k].Hasta), dir,
                            k == 0 && a.UseStartHook ? leg : 0, k == piezas.Count - 1 && a.IsTopColumn ? d * HookDiameters : 0,
                            s.Size, out XYZ normal);
                        Rebar.CreateFromCurves(_doc, RebarStyle.Standard, type, null, null, host, normal, curves,
                            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    }
                }
            }

            RebarBarType? tie = RebarUtils.FindBarType(_doc, a.StirrupBarType);
            if (tie == null) return;
            // The user's ties go through the bars of the first column's section: a closed loop
            // round three or more bars, a single leg between two.
            var propios = a.CustomStirrups
                .Where(c => c.BarIndices.Count >= 2 && c.BarIndices.All(i => i >= 0 && i < s.Bars.Count))
                .Select(c => c.BarIndices.Select(i => new Pt2(s.Bars[i].X, s.Bars[i].Y)).ToList())
                .Select(b => b.Count == 2 ? b : IrregularColumnGeometry.StirrupThrough(b))
                .ToList();
            foreach (Element column in stack)
            {
                Seccion? cs = Leer(column, a);
                if (cs == null) continue;
                var lazos = a.AutoPerimeterStirrup
                    ? cs.Rects.Select(r => new List<Pt2> { new Pt2(r.Item1, r.Item2), new Pt2(r.Item3, r.Item2), new Pt2(r.Item3, r.Item4), new Pt2(r.Item1, r.Item4) }).ToList()
                    : new List<List<Pt2>>();
                lazos.AddRange(propios);
                foreach (double z in Estribos(column, a))
                    foreach (var lazo in lazos)
                    {
                        int lados = lazo.Count == 2 ? 1 : lazo.Count;
                        var curvas = Enumerable.Range(0, lados).Select(i => (Curve)Line.CreateBound(
                            new XYZ(lazo[i].X, lazo[i].Y, z), new XYZ(lazo[(i + 1) % lazo.Count].X, lazo[(i + 1) % lazo.Count].Y, z))).ToList();
                        Rebar.CreateFromCurves(_doc, RebarStyle.StirrupTie, tie, null, null, column, XYZ.BasisZ, curvas,
                            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    }
            }
        }

        public ColumnPreviewData? BuildPreviewData(Element column)
        {
            Armado a = Armado.De(Preview);
            Seccion? s = Leer(column, a);
            BoundingBoxXYZ? bb = column.get_BoundingBox(null);
            if (s == null || bb == null) return null;
            RebarBarType? main = RebarUtils.FindBarType(_doc, a.MainBarType);
            RebarBarType? tie = RebarUtils.FindBarType(_doc, a.StirrupBarType);
            return new ColumnPreviewData
            {
                ZBottom = bb.Min.Z,
                ZTop = bb.Max.Z,
                MainDiameterFt = main?.BarDiameterFt() ?? 0,
                StirrupDiameterFt = tie?.BarDiameterFt() ?? 0,
                Profile = s.Profile.Select(p => new Pt2(p.X, p.Y)).ToList(),
                CoreBarCount = s.Bars.Count,
                CoverTooLarge = s.Rects.Count == 0,
                StirrupLoops = s.Rects.Select(r => new List<Pt2>
                    { new Pt2(r.Item1, r.Item2), new Pt2(r.Item3, r.Item2), new Pt2(r.Item3, r.Item4), new Pt2(r.Item1, r.Item4) }).ToList(),
                BarBounds = s.Bounds,
                Bars = s.Bars.Select(p => new Pt2(p.X, p.Y)).ToList(),
                BarTypeNames = a.BarTypePerBar.ToList(),
                HookLengthFt = a.StartHookMm > 0 ? a.StartHookMm * RebarUtils.MmToFt : -1,
                HookDirs = a.HookDirX.Zip(a.HookDirY, (x, y) => new Pt2(x, y)).ToList(),
                HostName = column.Name,
            };
        }

        public List<ColumnStory> BuildPreviewData(List<Element> stack)
        {
            Armado a = Armado.De(Preview);
            var stories = new List<ColumnStory>();
            foreach (Element column in stack)
            {
                BoundingBoxXYZ? bb = column.get_BoundingBox(null);
                if (bb == null) continue;
                stories.Add(new ColumnStory
                {
                    Name = column.Name,
                    ZBottom = bb.Min.Z,
                    ZTop = bb.Max.Z,
                    HeightM = (bb.Max.Z - bb.Min.Z) * RebarUtils.FtToMm / 1000.0,
                    BarCount = Leer(column, a)?.Bars.Count ?? 0,
                    StirrupCount = Estribos(column, a).Count,
                });
            }
            return stories;
        }

        public List<double> ReadOffsets(Element column) => Estribos(column, Armado.De(Preview));

        public ColumnSplicePlan? LeerTraslapes(List<Element> stack)
        {
            Armado a = Armado.De(Preview);
            RebarBarType? main = RebarUtils.FindBarType(_doc, a.MainBarType);
            return main == null ? null : Plan(stack, a, main);
        }

        /// <summary>
        /// The splice plan of a stack: bars from its bottom to its top (plus the lap above when it
        /// is not the top column), in stock-length pieces. Each splice is a tension lap long (a
        /// coupler has none), placed as high as the stock allows and lowered below any beam-column
        /// joint it would fall in; the edited spots replace them when the user moved them.
        /// </summary>
        private ColumnSplicePlan? Plan(List<Element> stack, Armado a, RebarBarType main)
        {
            var boxes = stack.Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return null;
            double lap = RebarUtils.TensionLapSpliceFt(main.BarDiameterFt());
            double zBot = boxes.Min(b => b.Min.Z) + a.BarBottomOffsetFt;
            double zTop = boxes.Max(b => b.Max.Z) + a.BarTopOffsetFt + (a.IsTopColumn ? 0 : lap);
            IColumnLapConfig? cfg = a.Lap;
            bool acoplador = cfg?.LapType == LapMode.Coupler;
            var plan = new ColumnSplicePlan
            {
                Activo = cfg?.LapEnabled == true,
                Acoplador = acoplador,
                Editados = cfg?.SplicesEdited == true,
                StockFt = (cfg?.StockLengthM ?? 0) / 0.3048,
                ZRef = zBot,
                LapAutoFt = acoplador ? 0 : lap,
                PiezaMaxFt = (cfg?.StockLengthM ?? 0) / 0.3048,
                Barras = Leer(stack[0], a)?.Bars.Count ?? 0,
            };
            plan.Nudos = stack.SelectMany(ReadTraslapes).Select(t => (t.Abajo, t.ArribaTope)).ToList();
            plan.Necesita = plan.StockFt > 0 && zTop - zBot > plan.StockFt;
            if (!plan.Necesita) return plan;

            if (plan.Editados && cfg!.SpliceSpots.Count > 0)
            {
                plan.Empalmes = cfg.SpliceSpots.Select(e => new BeamSplicePreview
                {
                    Centro = zBot + e.CentroMm * RebarUtils.MmToFt, Largo = e.LapMm * RebarUtils.MmToFt, Desfase = e.DesfaseMm * RebarUtils.MmToFt,
                }).OrderBy(e => e.Centro).ToList();
                return plan;
            }
            double largo = plan.LapAutoFt;
            // A stock no longer than the lap can't be spliced: the bars stay whole.
            if (plan.StockFt <= largo) return plan;
            double desde = zBot;
            while (zTop - desde > plan.StockFt)
            {
                double centro = desde + plan.StockFt - largo / 2;
                foreach (var (abajo, arriba) in plan.Nudos.OrderByDescending(n => n.Item1))
                    if (centro + largo / 2 > abajo && centro - largo / 2 < arriba) centro = abajo - largo / 2;
                // A joint too close to the start leaves no room for a piece: the splice stays put.
                if (centro - largo / 2 <= desde) centro = desde + plan.StockFt - largo / 2;
                plan.Empalmes.Add(new BeamSplicePreview { Centro = centro, Largo = largo });
                desde = centro - largo / 2;
            }
            return plan;
        }

        /// <summary>
        /// Bar pieces (ft) from the plan: one piece without active splices, otherwise pieces that
        /// overlap over each lap or meet at each coupler.
        /// </summary>
        private static List<(double Desde, double Hasta)> Piezas(ColumnSplicePlan plan, double zBot, double zTop)
        {
            var piezas = new List<(double, double)>();
            double desde = zBot;
            if (plan.Activo && plan.Necesita)
                foreach (var e in plan.Empalmes.OrderBy(e => e.Centro))
                {
                    double medio = plan.Acoplador ? 0 : e.Largo / 2;
                    piezas.Add((desde, e.Centro + medio));
                    desde = e.Centro - medio;
                }
            piezas.Add((desde, zTop));
            return piezas;
        }

        public List<(double Abajo, double ArribaTope)> ReadTraslapes(Element column)
        {
            BoundingBoxXYZ? bb = column.get_BoundingBox(null);
            if (bb == null) return new List<(double, double)>();
            return RebarUtils.GetCrossingBeamIntervals(_doc, bb, bb.Min.Z, bb.Max.Z)
                .Select(r => (r.zMin, r.zMax)).ToList();
        }

        /// <summary>Tie heights (ft) of one column, less those removed in the preview.</summary>
        private List<double> Estribos(Element column, Armado a)
        {
            BoundingBoxXYZ? bb = column.get_BoundingBox(null);
            if (bb == null) return new List<double>();
            var beams = a.AutoTrimToBeams
                ? ReadTraslapes(column).Select(t => (t.Abajo, t.ArribaTope)).ToList()
                : new List<(double, double)>();
            return RebarUtils.ComputeColumnStirrupZsAtBeams(a.StirrupSpacing, a.StirrupBothSides,
                    bb.Min.Z, bb.Max.Z, a.Cover * RebarUtils.MmToFt, beams)
                .Where(z => !a.RemovedStirrupZ.Any(q => Math.Abs(q - z) < 1e-6))
                .ToList();
        }

        private XYZ HookDir(int i, XYZ bar, List<double> hookDirX, List<double> hookDirY, XYZ? toward)
        {
            if (i < hookDirX.Count && i < hookDirY.Count)
                return new XYZ(hookDirX[i], hookDirY[i], 0);
            if (toward == null) return XYZ.Zero;
            XYZ d = new XYZ(toward.X - bar.X, toward.Y - bar.Y, 0);
            return d.IsZeroLength() ? XYZ.Zero : d.Normalize();
        }

        /// <summary>Profile, tie rectangles and bar positions of a column; null without a box.</summary>
        private Seccion? Leer(Element column, Armado a)
        {
            List<XYZ> profile = RebarUtils.GetColumnProfile(column);
            if (profile.Count < 4)
            {
                BoundingBoxXYZ? bb = column.get_BoundingBox(null);
                if (bb == null) return null;
                profile = new List<XYZ>
                {
                    new XYZ(bb.Min.X, bb.Min.Y, 0), new XYZ(bb.Max.X, bb.Min.Y, 0),
                    new XYZ(bb.Max.X, bb.Max.Y, 0), new XYZ(bb.Min.X, bb.Max.Y, 0),
                };
            }
            var rects = RebarUtils.GetStirrupRects(profile, a.Cover * RebarUtils.MmToFt);
            var s = new Seccion { Profile = profile, Rects = rects };
            if (rects.Count == 0) return s;

            double x0 = rects.Min(r => r.Item1), y0 = rects.Min(r => r.Item2);
            double x1 = rects.Max(r => r.Item3), y1 = rects.Max(r => r.Item4);
            s.Bounds = new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) };
            s.Centre = new XYZ((x0 + x1) / 2, (y0 + y1) / 2, 0);
            s.Size = Math.Max(x1 - x0, y1 - y0);
            // Dragged positions hold only while their count still matches the bar count.
            if (a.ManualBarX.Count == a.NumberOfBars && a.ManualBarY.Count == a.NumberOfBars && a.NumberOfBars > 0)
            {
                Pt2 c = Helpers.ColumnPlacer.PlantaColumnas.Centroide(s.Bounds);
                s.Bars = a.ManualBarX.Zip(a.ManualBarY, (x, y) => new XYZ(c.X + x, c.Y + y, 0)).ToList();
            }
            else
            {
                s.Bars = RebarUtils.DistributeBarsForProfile(rects, a.NumberOfBars);
            }
            return s;
        }

        private sealed class Seccion
        {
            public List<XYZ> Profile = new List<XYZ>();
            public List<(double, double, double, double)> Rects = new List<(double, double, double, double)>();
            public List<Pt2> Bounds = new List<Pt2>();
            public List<XYZ> Bars = new List<XYZ>();
            public XYZ? Centre;
            public double Size;
        }

        /// <summary>The settings the L, T and placa configurations share, read from any of them.</summary>
        private sealed class Armado
        {
            public double Cover, FoundationCoverMm, StartHookMm, BarBottomOffsetFt, BarTopOffsetFt;
            public string MainBarType = "", StirrupBarType = "", StirrupSpacing = "";
            public int NumberOfBars;
            public bool StirrupBothSides, AutoTrimToBeams, AutoPerimeterStirrup = true, UseStartHook, IsTopColumn;
            public List<double> RemovedStirrupZ = new List<double>(), HookDirX = new List<double>(), HookDirY = new List<double>(),
                ManualBarX = new List<double>(), ManualBarY = new List<double>();
            public List<string> BarTypePerBar = new List<string>();
            public IColumnLapConfig? Lap;
            public List<CustomStirrup> CustomStirrups = new List<CustomStirrup>();

            public static Armado De(object? cfg) => cfg switch
            {
                LColumnRebarConfig l => new Armado
                {
                    Cover = l.Cover, FoundationCoverMm = l.FoundationCoverMm, StartHookMm = l.StartHookMm,
                    BarBottomOffsetFt = l.BarBottomOffsetFt, BarTopOffsetFt = l.BarTopOffsetFt,
                    MainBarType = l.MainBarType, StirrupBarType = l.StirrupBarType, StirrupSpacing = l.StirrupSpacing,
                    NumberOfBars = l.NumberOfBars, StirrupBothSides = l.StirrupBothSides, AutoTrimToBeams = l.AutoTrimToBeams,
                    AutoPerimeterStirrup = l.AutoPerimeterStirrup, UseStartHook = l.UseStartHook, IsTopColumn = l.IsTopColumn,
                    RemovedStirrupZ = l.RemovedStirrupZ, HookDirX = l.HookDirX, HookDirY = l.HookDirY,
                    ManualBarX = l.ManualBarX, ManualBarY = l.ManualBarY, BarTypePerBar = l.BarTypePerBar, CustomStirrups = l.CustomStirrups, Lap = l,
                },
                TColumnRebarConfig t => new Armado
                {
                    Cover = t.Cover, FoundationCoverMm = t.FoundationCoverMm, StartHookMm = t.StartHookMm,
                    BarBottomOffsetFt = t.BarBottomOffsetFt, BarTopOffsetFt = t.BarTopOffsetFt,
                    MainBarType = t.MainBarType, StirrupBarType = t.StirrupBarType, StirrupSpacing = t.StirrupSpacing,
                    NumberOfBars = t.NumberOfBars, StirrupBothSides = t.StirrupBothSides, AutoTrimToBeams = t.AutoTrimToBeams,
                    AutoPerimeterStirrup = t.AutoPerimeterStirrup, UseStartHook = t.UseStartHook, IsTopColumn = t.IsTopColumn,
                    RemovedStirrupZ = t.RemovedStirrupZ, HookDirX = t.HookDirX, HookDirY = t.HookDirY,
                    ManualBarX = t.ManualBarX, ManualBarY = t.ManualBarY, BarTypePerBar = t.BarTypePerBar, CustomStirrups = t.CustomStirrups, Lap = t,
                },
                PlacaRebarConfig p => new Armado
                {
                    Cover = p.Cover, FoundationCoverMm = p.FoundationCoverMm, StartHookMm = p.StartHookMm,
                    BarBottomOffsetFt = p.BarBottomOffsetFt, BarTopOffsetFt = p.BarTopOffsetFt,
                    MainBarType = p.MainBarType, StirrupBarType = p.StirrupBarType, StirrupSpacing = p.StirrupSpacing,
                    NumberOfBars = p.NumberOfBars, StirrupBothSides = p.StirrupBothSides, AutoTrimToBeams = p.AutoTrimToBeams,
                    AutoPerimeterStirrup = p.AutoPerimeterStirrup, UseStartHook = p.UseStartHook,
                    RemovedStirrupZ = p.RemovedStirrupZ, HookDirX = p.HookDirX, HookDirY = p.HookDirY,
                    ManualBarX = p.ManualBarX, ManualBarY = p.ManualBarY, BarTypePerBar = p.BarTypePerBar, CustomStirrups = p.CustomStirrups,
                },
                _ => new Armado(),
            };
        }
    }
}
