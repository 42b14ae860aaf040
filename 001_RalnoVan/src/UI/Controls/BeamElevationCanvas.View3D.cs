/*
 * Builds the splice items of the canvas context menu and draws the 3D view of the beam
 * reinforcement with WPF 2D primitives. Every 3D point passes through Proyectar, an orthographic
 * rotation about the beam's mid-length, and then through P3, which scales, centres and pans it
 * onto the canvas. Render3D first fixes the rotation centre, the projected centre and, only once,
 * the fit scale; every later P3 call depends on these. It then paints in a fixed order: supports,
 * stirrups, bars, hooks, links, ties, splices, and last the translucent concrete sections. The
 * menu handlers change the span's splice list and edited flag, raise TramosCambiados and repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Controls;

public sealed partial class BeamElevationCanvas
{
    // ══════════════════════ traslapes ══════════════════════

    private void AgregarItemsTraslape(ContextMenu menu, BeamPreviewData d, int indice, System.Windows.Point p)
    {
        // Gives no splice items when splices are disabled on the canvas or inactive in the data,
        // or when the span is removed.
        if (!PermitirTraslapes || !d.TraslapeActivo) return;
        var t = d.Tramos[indice];
        if (t.Quitada) return;
        // The click position is turned into a model X when the menu opens, so the splice goes
        // where the user right-clicked and not where the menu item sits.
        var xAqui = AModeloX(p.X);
        Separar(menu);
        var nuevo = new MenuItem { Header = Lang.Get("Beam_AddSplice") };
        nuevo.Click += (_, _) =>
        {
            // With no automatic lap length the splice gets 1 ft. Stagger only makes sense with at
            // least two bars, so a single bar gets zero offset.
            var s = new BeamSplicePreview { Largo = t.LapAutoFt > 0 ? t.LapAutoFt : 1, Desfase = BarrasDe(d, t).Count >= 2 ? t.DesfaseAutoFt : 0 };
            // The rounded click X is clamped so the whole splice zone fits inside the span.
            s.Centro = LimitarCentro(d, t, s, Redondear(xAqui));
            // Si la zona desfasada excede el tramo, el desfase pasa al otro lado
            // y el centro se vuelve a encajar.
            if (s.Centro + s.Desfase + MedioZona(d, t, s) > t.Hasta) s.Desfase = -s.Desfase;
            // Clamps again because flipping the offset moves the zone to the other side of the
            // centre. Example: Centro 9, Desfase 0.5, half zone 1, Hasta 10 gives 10.5 > 10, so
            // Desfase becomes -0.5 and the zone then reaches only 10.
            s.Centro = LimitarCentro(d, t, s, s.Centro);
            t.Traslapes.Add(s);
            // Keeps the list ordered by centre, so the selection index must be looked up after the
            // sort, not taken from the position of Add.
            t.Traslapes.Sort((a, b) => a.Centro.CompareTo(b.Centro));
            // Selects the new splice so it can be edited at once.
            _trasSel = (indice, t.Traslapes.IndexOf(s), false);
            // Marks the span as hand-edited, which makes the reset item appear on the next menu.
            MarcarTraslapesEditados(d, indice, true);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        };
        menu.Items.Add(nuevo);
        // The reset item is offered in the same menu under the add item.
        AgregarRestablecer(menu, d, indice);
    }

    /// <summary>Restablece los traslapes del tramo: deja de marcarlo como
    /// editado.</summary>
    private void AgregarRestablecer(ContextMenu menu, BeamPreviewData d, int indice)
    {
        var editado = d.Tramos[indice];
        // The reset item only appears when the span has hand edits.
        if (!editado.TraslapesEditados) return;
        var item = new MenuItem { Header = Lang.Get("Beam_ResetSplices") };
        item.Click += (_, _) =>
        {
            // Clears the selection first, because after a reset the selected index may no longer
            // point at an existing splice.
            _trasSel = null;
            MarcarTraslapesEditados(d, indice, false);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        };
        menu.Items.Add(item);
    }

    // ══════════════════════ vista 3D (renderer nativo WPF) ══════════════════════

    /// <summary>Proyección ortográfica compartida con las barras y enlaces:
    /// (u hacia la derecha, v hacia arriba, profundidad).</summary>
    private (double u, double v, double z) Proyectar(double x, double y, double z)
    {
        // Rotation is about the beam's mid-length (_cx), so orbiting keeps the beam centred.
        var px = x - _cx;
        double cosG = Math.Cos(_giro), sinG = Math.Sin(_giro);
        double cosT = Math.Cos(_inclinacion), sinT = Math.Sin(_inclinacion);
        // Turns about the vertical axis by _giro, then tilts by _inclinacion. With both at zero, u
        // = x - _cx, v = z and the depth is the lateral y, which gives a plain elevation. Larger
        // depth is farther away, and Caja paints that first.
        var a1 = px * cosG - y * sinG;
        var b1 = px * sinG + y * cosG;
        return (a1, z * cosT + b1 * sinT, b1 * cosT - z * sinT);
    }

    private System.Windows.Point P3(double x, double y, double z)
    {
        var (u, v, _) = Proyectar(x, y, z);
        // Screen Y grows downward, so v is subtracted. _cu/_cv put the projected bounding-box
        // centre at the canvas centre before zoom and pan are applied.
        return new System.Windows.Point(
            ActualWidth / 2 + (u - _cu) * _s3 * _zoom3D + _pan3D.X,
            ActualHeight / 2 - (v - _cv) * _s3 * _zoom3D + _pan3D.Y);
    }

    private void Render3D(DrawingContext dc, BeamPreviewData d)
    {
        // Must be set before any projection below, since Proyectar reads _cx.
        _cx = d.Largo / 2;
        var (zMax, zMin) = Limites(d);
        // With no sections, a single section taken at X = 0 stands for the whole beam.
        var secs = d.Secciones.Count > 0 ? d.Secciones : new List<BeamSpanSection> { SeccionDe(d, 0) };
        // The length range is widened to take in support boxes that stick out past the beam ends.
        double yMin = Math.Min(0, d.Cajas.Count > 0 ? d.Cajas.Min(c => c.Desde) : 0);
        double yMax = Math.Max(d.Largo, d.Cajas.Count > 0 ? d.Cajas.Max(c => c.Hasta) : d.Largo);
        double lsMin = secs.Min(s => s.Lateral - s.Ancho / 2), lsMax = secs.Max(s => s.Lateral + s.Ancho / 2);
        if (d.Cajas.Count > 0)
        {
            lsMin = Math.Min(lsMin, d.Cajas.Min(c => c.LatMin));
            lsMax = Math.Max(lsMax, d.Cajas.Max(c => c.LatMax));
        }
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        // Projects the eight corners of the box holding the beam and supports to get the extent on
        // screen.
        foreach (var x in new[] { yMin, yMax })
            foreach (var s in new[] { lsMin, lsMax })
                foreach (var z in new[] { zMin, zMax })
                {
                    var (u, v, _) = Proyectar(x, s, z);
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u); minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }
        _cu = (minU + maxU) / 2; _cv = (minV + maxV) / 2;
        // The fit scale is set only on the first draw, so later rotation or zoom does not refit.
        // There are 60/70 px margins, and 1e-6 guards a zero extent.
        if (!_ajustado)
        {
            _ajustado = true;
            _s3 = Math.Min((ActualWidth - 60) / Math.Max(1e-6, maxU - minU), (ActualHeight - 70) / Math.Max(1e-6, maxV - minV));
            // Also catches NaN, for example when the control has no size yet.
            if (!(_s3 > 0)) _s3 = 1;
        }
        var gris = Color.FromRgb(184, 188, 200);
        if (d.Cajas.Count > 0)
            foreach (var c in d.Cajas)
            {
                // lo is the clipped top and hi the clipped bottom, so a box is drawn only where it
                // overlaps the beam's height range.
                double lo = Math.Min(c.Arriba, zMax), hi = Math.Max(c.Abajo, zMin);
                if (lo > hi) Caja(dc, c.Desde, c.Hasta, c.LatMin, c.LatMax, hi, lo, gris, 120);
            }
        else
            foreach (var (cx, cy) in d.Columnas)
            {
                // Without support boxes, each column spans its X range and is drawn at least as
                // wide as the beam, centred on the axis.
                var m = Math.Max(d.Ancho, cy - cx) / 2;
                Caja(dc, cx, cy, -m, m, zMin, zMax, gris, 120);
            }
        double rec = d.CoverFt, stDia = d.EstriboDiametroFt;
        // Stirrup line width in pixels, never thinner than 2 px. The corner radius is two stirrup
        // diameters.
        double sw3 = Math.Max(2.0, stDia * _s3 * _zoom3D);
        double r3 = 2.0 * stDia * _s3 * _zoom3D;
        var stC = AceroRealista.Tono(StirrupBrush, 0.32);
        for (int si = 0; si < d.EstribosX.Count; si++)
        {
            // Removed stirrups are skipped by index, so indices into EstribosX must stay stable.
            if (RemovedStirrups.Contains(si)) continue;
            var ex = d.EstribosX[si];
            var s = SeccionEnX(d, ex);
            // Inset by the cover plus half the stirrup diameter so the tube centreline lies inside
            // the concrete face.
            double ml = s.Ancho / 2 - rec - stDia / 2, mv = s.Abajo + rec + stDia / 2, mh = s.Arriba - rec - stDia / 2;
            var stPts = new[] { P3(ex, s.Lateral - ml, mv), P3(ex, s.Lateral + ml, mv), P3(ex, s.Lateral + ml, mh), P3(ex, s.Lateral - ml, mh) };
            AceroRealista.Tubo(dc, stPts, true, sw3, stC, r3);
        }
        foreach (var t in d.Tramos)
        {
            if (t.Quitada) continue;
            var pincelT = PincelDe(t);
            var barras = BarrasDe(d, t);
            foreach (var (ca, cb, ccz) in PartesDe(t))
            {
                // Each straight part takes the lateral offset of the section at its midpoint, so a
                // span crossing sections with different offsets is drawn in pieces.
                double latT = SeccionEnX(d, (ca + cb) / 2).Lateral;
                foreach (var ps in barras)
                    Barra3D(dc, pincelT, t.DiametroFt, P3(ca, latT + ps.Lat, ccz + ps.Dz), P3(cb, latT + ps.Lat, ccz + ps.Dz));
            }
        }
        foreach (var (h, t) in GanchosVisibles(d))
        {
            double hx = h.Fin ? t.Hasta : t.Desde, hz = AlturaExtremo(t, h.Fin);
            double hLat = SeccionEnX(d, hx).Lateral;
            // Millimetres to feet (304.8 mm per foot): a 300 mm hook is about 0.98 ft, pointing up
            // or down.
            double hL = h.LargoMm / (25.4 * 12) * (h.Arriba ? 1 : -1);
            foreach (var ps in BarrasDe(d, t))
                Barra3D(dc, PincelDe(t), t.DiametroFt, P3(hx, hLat + ps.Lat, hz + ps.Dz), P3(hx, hLat + ps.Lat, hz + ps.Dz + hL));
        }
        foreach (var (l, ia, ib) in EnlacesVisibles(d))
            Enlace3D(dc, d, l, d.Tramos[ia], d.Tramos[ib]);
        Grapas3D(dc, d);
        Traslapes3D(dc, d);
        // secciones de concreto
        var con = Color.FromRgb(214, 216, 224);
        // Concrete is painted last with low alpha so the steel shows through it.
        foreach (var s in secs) Caja(dc, s.Desde, s.Hasta, s.Lateral - s.Ancho / 2, s.Lateral + s.Ancho / 2, s.Abajo, s.Arriba, con, 60);
    }

    /// <summary>Enlace entre dos tramos en 3D: cada barra del primero se une con
    /// la libre más cercana lateralmente del segundo.</summary>
    private void Enlace3D(DrawingContext dc, BeamPreviewData d, BeamBarLink l, BeamBarRun ta, BeamBarRun tb)
    {
        var a = BarrasDe(d, ta);
        var b = BarrasDe(d, tb);
        // Only as many bars as the smaller span has are linked; the rest are left without a link.
        int n = Math.Min(a.Count, b.Count);
        if (n == 0) return;
        double xa = l.FinA ? ta.Hasta : ta.Desde, xb = l.FinB ? tb.Hasta : tb.Desde;
        double za = AlturaExtremo(ta, l.FinA), zb = AlturaExtremo(tb, l.FinB);
        double lateralA = SeccionEnX(d, xa).Lateral, lateralB = SeccionEnX(d, xb).Lateral;
        var usadas = new HashSet<int>();
        // Greedy pairing from the lowest lateral offset upward: earlier bars claim their nearest
        // partner first. Because n never exceeds b.Count, First always finds a free bar.
        foreach (var pa in a.OrderBy(q => q.Lat).Take(n))
        {
            int mejor = Enumerable.Range(0, b.Count).Where(i => !usadas.Contains(i)).OrderBy(i => Math.Abs(b[i].Lat - pa.Lat)).First();
            usadas.Add(mejor);
            // The far end takes its lateral offset and height from the matched bar.
            Barra3D(dc, PincelDe(ta), ta.DiametroFt, P3(xa, lateralA + pa.Lat, za + pa.Dz), P3(xb, lateralB + b[mejor].Lat, zb + b[mejor].Dz));
        }
    }

    /// <summary>Grapas en 3D con el color de <see cref="TieVisuals"/>: el estribo
    /// cerrado como tubo, las demás como barra recta.</summary>
    private void Grapas3D(DrawingContext dc, BeamPreviewData d)
    {
        if (d.Grapas.Count == 0) return;
        var vanos = VanosDe(d);
        foreach (var g in d.Grapas)
        {
            var tono = AceroRealista.Tono(TieVisuals.BrushOf(g.Tipo), 0.32);
            double hilo = DiametroGrapa(d, g) * _s3 * _zoom3D;
            var sw = Math.Max(2.0, hilo);
            // A tie marked for all spans repeats in every span. An out-of-range span index is
            // skipped.
            foreach (var v in g.TodosLosTramos ? Enumerable.Range(0, vanos.Count) : new[] { g.Vano })
            {
                if (v < 0 || v >= vanos.Count) continue;
                double lateral = SeccionDe(d, v).Lateral;
                for (int ei = 0; ei < d.EstribosX.Count; ei++)
                {
                    double x = d.EstribosX[ei];
                    // A tie is drawn at every remaining stirrup whose X lies within the span,
                    // bounds included.
                    if (RemovedStirrups.Contains(ei) || x < vanos[v].Item1 || x > vanos[v].Item2) continue;
                    var pts = PuntosGrapa(d, g, v, x);
                    if (pts == null) continue;
                    if (g.Tipo == TieType.ClosedStirrup)
                    {
                        // Estribo cerrado: rectángulo que abraza todas las barras
                        // de la grapa.
                        double u = pts.Max(q => q.Item3) + DiametroGrapa(d, g) / 2;
                        // The rectangle bounds all the tie's points in lateral and height, widened
                        // on each side by the largest third component plus half the tie diameter.
                        double iy = pts.Min(q => q.Item1) - u, my = pts.Max(q => q.Item1) + u, mz = pts.Min(q => q.Item2) - u, az = pts.Max(q => q.Item2) + u;
                        var arc = new[] { P3(x, lateral + iy, mz), P3(x, lateral + my, mz), P3(x, lateral + my, az), P3(x, lateral + iy, az) };
                        AceroRealista.Tubo(dc, arc, true, sw, tono, 2.0 * hilo);
                    }
                    else AceroRealista.Barra(dc, P3(x, lateral + pts[0].Item1, pts[0].Item2), P3(x, lateral + pts[1].Item1, pts[1].Item2), sw, tono);
                }
            }
        }
    }

    /// <summary>Traslapes en 3D: en cada zona las barras alternas se desfasan;
    /// con acoplador se dibuja el manguito, si no, la barra de traslape al lado
    /// de la barra.</summary>
    private void Traslapes3D(DrawingContext dc, BeamPreviewData d)
    {
        if (!d.TraslapeActivo) return;
        foreach (var t in d.Tramos)
        {
            if (t.Quitada || t.Traslapes.Count == 0) continue;
            var barras = BarrasDe(d, t);
            // Bars are ranked by lateral offset so that staggering alternates across the width.
            var orden = Enumerable.Range(0, barras.Count).OrderBy(j => barras[j].Lat).ToList();
            var pareja = barras.Count >= 2;
            foreach (var sp in t.Traslapes)
                for (int k = 0; k < orden.Count; k++)
                {
                    var ps = barras[orden[k]];
                    // With two or more bars, odd-ranked bars move by Desfase. Example: four bars,
                    // Centro 5, Desfase 0.6 puts ranks 0 and 2 at 5 and ranks 1 and 3 at 5.6.
                    double xs = sp.Centro + ((pareja && k % 2 == 1) ? sp.Desfase : 0);
                    double lat = SeccionEnX(d, xs).Lateral + ps.Lat;
                    double z = AlturaEn(t, xs) + ps.Dz;
                    if (d.TraslapeAcoplador)
                    {
                        var lap = LargoAcopladorFt(t) / 2;
                        AceroRealista.Barra(dc, P3(xs - lap, lat, z), P3(xs + lap, lat, z),
                            Math.Max(3.0, t.DiametroFt * 1.6 * _s3 * _zoom3D), AceroRealista.Tono(AcopladorBrush, 0.45));
                    }
                    else
                    {
                        // The lap bar is drawn one diameter to the side, toward the centreline:
                        // bars right of it move left, the others move right.
                        double sy = ps.Lat > 0.001 ? -t.DiametroFt : t.DiametroFt;
                        Barra3D(dc, PincelDe(t), t.DiametroFt, P3(xs - sp.Largo / 2, lat + sy, z), P3(xs + sp.Largo / 2, lat + sy, z));
                    }
                }
        }
    }

    private void Barra3D(DrawingContext dc, Brush pincel, double diaFt, System.Windows.Point a, System.Windows.Point b)
        => AceroRealista.Barra(dc, a, b, Math.Max(3.0, diaFt * _s3 * _zoom3D), AceroRealista.Tono(pincel, 0.32));

    /// <summary>Caras del prisma (índices de vértices) y sus normales.</summary>
    private static readonly int[][] Caras = { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 1, 2, 6, 5 }, new[] { 0, 3, 7, 4 } };
    private static readonly (double x, double y, double z)[] Normales = { (0, 0, -1), (0, 0, 1), (0, -1, 0), (0, 1, 0), (1, 0, 0), (-1, 0, 0) };

    private void Caja(DrawingContext dc, double x0, double x1, double y0, double y1, double z0, double z1, Color color, byte alfa)
    {
        var v = new[] { (x0, y0, z0), (x1, y0, z0), (x1, y1, z0), (x0, y1, z0), (x0, y0, z1), (x1, y0, z1), (x1, y1, z1), (x0, y1, z1) };
        double cosG = Math.Cos(_giro), sinG = Math.Sin(_giro), cosT = Math.Cos(_inclinacion), sinT = Math.Sin(_inclinacion);
        // Edge opacity is twice the fill alpha plus 40, capped at 255: alpha 120 gives 255 and
        // alpha 60 gives 160.
        var edge = new Pen(new SolidColorBrush(Color.FromArgb((byte)Math.Min(255, alfa * 2 + 40), 110, 110, 120)), 0.8); edge.Freeze();
        // Painter's order: faces are painted farthest first, by the mean projected depth of their
        // corners.
        foreach (var idx in Enumerable.Range(0, 6).OrderByDescending(i => Caras[i].Average(k => Proyectar(v[k].Item1, v[k].Item2, v[k].Item3).z)))
        {
            var n = Normales[idx];
            // zView is the negated depth of the rotated normal, positive when the face turns
            // toward the viewer.
            double dotView = n.x * sinG + n.y * cosG, zView = -(dotView * cosT - n.z * sinT);
            // Shade is kept within 0.4 to 1. With no rotation, a front face (normal -y) gets 0.92
            // and the top face 0.74.
            double shade = Math.Min(1.0, Math.Max(0.4, 0.62 + 0.30 * Math.Max(0, zView) + 0.12 * n.z));
            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                var p0 = v[Caras[idx][0]];
                gc.BeginFigure(P3(p0.Item1, p0.Item2, p0.Item3), isFilled: true, isClosed: true);
                for (int i = 1; i < 4; i++) { var p = v[Caras[idx][i]]; gc.LineTo(P3(p.Item1, p.Item2, p.Item3), true, false); }
            }
            g.Freeze();
            var fill = new SolidColorBrush(Color.FromArgb(alfa, (byte)(color.R * shade), (byte)(color.G * shade), (byte)(color.B * shade))); fill.Freeze();
            dc.DrawGeometry(fill, edge, g);
        }
    }

    // ══════════════════════ paleta ══════════════════════
    private static readonly Brush ValidoBrush = Solido(0x34, 0xC7, 0x59);
    private static readonly Brush MapaFondo = Solido(0xF2, 0xF2, 0xF7, 240);
    private static readonly Brush MapaColumna = Solido(0xA8, 0xAC, 0xB8);
    private static readonly Brush ConcreteGradient = Gradiente(Color.FromRgb(0xF7, 0xF7, 0xFA), Color.FromRgb(0xDF, 0xE0, 0xE7));
    private static readonly Brush NudoFill = Solido(0xC9, 0xCC, 0xD8, 0x90);
    private static readonly Brush BrilloBrush = Solido(0xFF, 0xFF, 0xFF, 0x70);
    private static readonly Brush CotaBrush = Solido(0x6E, 0x6E, 0x73);
    private static readonly Brush SutilBrush = Solido(0x8E, 0x8E, 0x93);
    private static readonly Brush EjeBrush = Solido(0xB0, 0x6A, 0x2A, 0xB0);
    private static readonly Brush SeleccionBrush = Solido(0x00, 0x7A, 0xFF);
    private static readonly Brush VanoActivoBrush = Solido(0x00, 0x7A, 0xFF, 0x14);
    private static readonly Brush HaloBrush = Solido(0x00, 0x7A, 0xFF, 0x45);
    private static readonly Brush BandaFondo = Solido(0x00, 0x7A, 0xFF, 0x18);
    private static readonly Brush PildoraFondo = Solido(0xE5, 0xE5, 0xEA);
    private static readonly Brush FantasmaBrush = Solido(0x00, 0x7A, 0xFF, 0x60);
    // Acople mecánico en 3D.
    private static readonly Brush AcopladorBrush = Solido(0x00, 0xAA, 0x3C);
    private static readonly Brush AcopladorBorde = Solido(0x0B, 0x6B, 0x2C);
    private static readonly Brush AvisoBrush = Solido(0xD7, 0x26, 0x1E);
    // Paso de edición de los traslapes: 10 mm.
    private static readonly double PasoTraslapeFt = 10.0 / 304.8;
    // Largo mínimo de traslape: 300 mm.
    private static readonly double LapMinFt = 300.0 / 304.8;
}
