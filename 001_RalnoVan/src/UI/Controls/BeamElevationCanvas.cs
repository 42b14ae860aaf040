/*
 * Draws the side elevation of a beam into a WPF drawing context and sets up the view for it.
 * EncajeAlzado fits a scale and origin to the vertical range from Limites and to the horizontal
 * reach of the beam and its columns. RenderAlzado calls it only while _ajustado is false, then
 * paints columns, concrete, axes, stirrups, runs, links, handles, labels and dimensions from back
 * to front. The overview strip is painted last and stores its rectangle in _mapa, which EnMapa and
 * CentrarEnMapa read for hit tests. Their answers therefore always reflect the most recent render.
 * The drag, join and selection fields hold pointer state shared with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Controls;

/// <summary>
/// Alzado de la viga y editor de sus barras: hormigón, columnas, estribos,
/// corridas, enlaces, cotas y un mapa de vanos para moverse por la viga.
/// </summary>
public sealed partial class BeamElevationCanvas : FrameworkElement
{
    private const double UmbralUnionPx = 16;

    private Point _inicioArrastre;
    private double _valorOriginal;
    /// <summary>
    /// True while a join between two run ends is in progress; LigaUnion draws nothing unless it is
    /// set.
    /// </summary>
    private bool _uniendo;

    /// <summary>Último cursor de la unión en curso, para dibujar la liga.</summary>
    private Point _puntoRaton;

    // ─── Unir dos extremos ───────────────────────────────────────────────────
    private bool _ciclar;

    /// <summary>Arrastre sobre el mapa de vanos.</summary>
    private bool _arrastrandoMapa;

    private const double GripPx = 7;
    private const double HitPx = 12;

    /// <summary>
    /// Saved by EncajeAlzado as the screen offset of the model. CentrarEnMapa changes only its X,
    /// so clicks on the strip pan horizontally and keep the vertical framing.
    /// </summary>
    private BeamSectionTool _herramienta;
    private Point _origen;
    /// <summary>
    /// Set once EncajeAlzado has run, so the fit is computed on the first render only and later
    /// pans and zooms are not overwritten.
    /// </summary>
    private bool _ajustado;
    /// <summary>
    /// Tells LigaUnion which end of _tramoActivo the join starts from: false is the start, true is
    /// the end.
    /// </summary>
    private bool _extremoFinal;
    private bool _movido;
    /// <summary>
    /// Selected run end; handle drawing compares it with each run and end to add the selection
    /// ring.
    /// </summary>
    private (int Tramo, bool Final)? _seleccion;

    // ─── Navegación con el ratón ─────────────────────────────────────────────
    private bool _paneando;
    private bool _orbitando;
    private Point _ultimoRaton;

    private BeamBarHook? _ganchoEditado, _ganchoRespaldo;

    /// <summary>El cuadro de texto se está rellenando desde el código.</summary>
    private bool _textoPorCodigo;

    private BeamBarHook? _ganchoArrastrado;

    /// <summary>El gancho arrastrado ya se ha movido.</summary>
    private bool _ganchoMovido;

    /// <summary>Paso de la rejilla al desplazar, en milímetros.</summary>
    private const double PasoRejillaMm = 5;

    private (int, int)? _sobre;
    private int _corte;
    private bool _moviendo;
    private bool _copiando;
    private bool _bandeando;
    private bool _movidoSec;
    private Point _inicioSec;
    private Point _puntoSec;

    private (int ti, int si, bool b)? _trasSel;

    private (int ti, int si, int b)? _trasArr;

    private double _trasAgarre;

    private bool _trasMovido;

    private Vector _pan3D;

    private double _cx, _cu, _cv;

    private static double MunonDe(BeamPreviewData d) =>
        d.Cajas.Count > 0 || d.Columnas.Count > 0 ? d.MunonFt : 0;

    // ─── Geometría (alzado) ──────────────────────────────────────────────────

    /// <summary>Rango vertical visible: el del canto variable si lo hay.</summary>
    private static (double Arriba, double Abajo) Limites(BeamPreviewData d)
    {
        // The margin from MunonDe is added only when boxes or columns exist; a bare beam gets no
        // extra space above or below.
        double m = MunonDe(d);
        // Without sections the range falls back to 0..Canto; with sections it is the highest top
        // and the lowest bottom, so a beam of varying depth fits entirely.
        double arriba = d.Secciones.Count > 0 ? d.Secciones.Max(s => s.Arriba) : d.Canto;
        double abajo = d.Secciones.Count > 0 ? d.Secciones.Min(s => s.Abajo) : 0;
        return (arriba + m, abajo - m);
    }

    private void EncajeAlzado(BeamPreviewData d)
    {
        _ajustado = true;
        (double arriba, double abajo) = Limites(d);
        // 30 px frame on every side, plus 66 px of header reserved only in the height.
        const double f = 30;
        const double cabecera = 66;
        // Both usable sizes are floored at 40 px so a window that is not yet measured still gives
        // a positive width and height.
        double anchoU = Math.Max(40, ActualWidth - 2 * f);
        double altoU = Math.Max(40, ActualHeight - 2 * f - cabecera);
        // El largo va del extremo más izquierdo (columna o viga) al más derecho:
        // una columna puede quedar fuera de la geometría de la viga.
        double x0 = Math.Min(0, d.Cajas.Count > 0 ? d.Cajas.Min(c => c.Desde) : 0);
        double x1 = Math.Max(d.Largo, d.Cajas.Count > 0 ? d.Cajas.Max(c => c.Hasta) : d.Largo);

        // One uniform scale, the tighter of width and height fits. Example: a 1000 by 600 window
        // gives 940 by 474 usable; a 20 ft beam spanning 2.5 ft vertically gives min(47, 189.6) =
        // 47 px per ft.
        double sx = Math.Min(anchoU / (x1 - x0), altoU / (arriba - abajo));
        var vanos = VanosDe(d);
        // Si el canto queda demasiado bajo en pantalla, se encuadra solo el vano activo.
        if (d.Canto * sx < 38 && vanos.Count > 0)
        {
            // VanoActivo is clamped into the span list, so an out-of-range index frames the first
            // or last span.
            var (ini, fin) = vanos[Math.Max(0, Math.Min(VanoActivo, vanos.Count - 1))];
            // Padding is 12% of the span, but never less than 2 ft. Example: a 60 ft beam in 940
            // px gives 15.7 px per ft, and a 1.5 ft depth draws at 23.5 px, below 38. Framing span
            // 0..20 then pads by 2.4 ft and the scale rises to 940 / 24.8 ≈ 37.9.
            double pad = Math.Max(0.12 * (fin - ini), 2); // pies
            x0 = ini - pad;
            x1 = fin + pad;
            sx = Math.Min(anchoU / (x1 - x0), altoU / (arriba - abajo));
        }
        // The negated comparison also catches NaN as well as zero or negative scales.
        if (!(sx > 0)) sx = 1; // viga degenerada o ventana aún sin medida
        _scale = _scaleY = sx;
        // X puts the midpoint of x0..x1 at the window centre. Y includes arriba * sx so the top of
        // the range sits 60 px down plus half the spare height.
        _origen = new Point(ActualWidth / 2 - (x0 + x1) / 2 * sx, 60 + (altoU - (arriba - abajo) * sx) / 2 + arriba * sx);
    }

    // ─── Render ──────────────────────────────────────────────────────────────

    private void RenderAlzado(DrawingContext dc, BeamPreviewData d)
    {
        if (!_ajustado) EncajeAlzado(d);
        var vanos = VanosDe(d);
        var (limArriba, limAbajo) = Limites(d);
        // With no sections, a single section taken from span 0 stands in for the whole beam.
        var secciones = d.Secciones.Count > 0 ? d.Secciones : [SeccionDe(d, 0)];

        Pen borde = new Pen(ConcreteEdge, 1.1);
        if (d.Cajas.Count > 0)
        {
            foreach (var c in d.Cajas)
            {
                // Boxes are clipped to the visible range. A box reaching past it gets a break line
                // on that edge, e.g. a top at 10 ft with the limit at 3 ft is cut at 3 ft and
                // marked there.
                double arriba = Math.Min(c.Arriba, limArriba), abajo = Math.Max(c.Abajo, limAbajo);
                if (arriba <= abajo) continue;
                Point a = APantalla(c.Desde, arriba), b = APantalla(c.Hasta, abajo);
                dc.DrawRectangle(ColumnFill, borde, new Rect(a, b));
                if (c.Arriba > limArriba + 1e-6) Rotura(dc, a.X, b.X, a.Y);
                if (c.Abajo < limAbajo - 1e-6) Rotura(dc, a.X, b.X, b.Y);
            }
        }
        else foreach (var (xCara, xEje) in d.Columnas)
        {
            // Without boxes, each column is drawn from face to axis across the whole visible
            // range, so both break lines are always drawn.
            Point a = APantalla(xCara, limArriba), b = APantalla(xEje, limAbajo);
            dc.DrawRectangle(ColumnFill, borde, new Rect(a, b));
            Rotura(dc, a.X, b.X, a.Y);
            Rotura(dc, a.X, b.X, b.Y);
        }
        // Concrete goes over the columns, hiding the part of each column inside the beam.
        foreach (var s in secciones)
            dc.DrawRectangle(ConcreteGradient, null, new Rect(APantalla(s.Desde, s.Arriba), APantalla(s.Hasta, s.Abajo)));

        // Nudo sobre la columna.
        if (d.Cajas.Count > 0)
            foreach (var c in d.Cajas)
            {
                // The joint fill is clamped to 0..Largo and skipped when the column lies wholly
                // outside the beam.
                var s = SeccionEnX(d, (c.Desde + c.Hasta) / 2);
                double a0 = Math.Max(c.Desde, 0), a1 = Math.Min(c.Hasta, d.Largo);
                if (a1 > a0)
                    dc.DrawRectangle(NudoFill, null, new Rect(APantalla(a0, s.Arriba), APantalla(a1, s.Abajo)));
            }
        else foreach (var (xCara, xEje) in d.Columnas)
        {
            var s = SeccionEnX(d, (xCara + xEje) / 2);
            dc.DrawRectangle(NudoFill, null, new Rect(APantalla(xCara, s.Arriba), APantalla(xEje, s.Abajo)));
        }

        // El vano activo se resalta sutilmente sobre el hormigón.
        if (vanos.Count > 1 && VanoActivo < vanos.Count)
        {
            // The highlight uses the section of the active span, so it follows that span's own top
            // and bottom.
            var s = SeccionDe(d, VanoActivo);
            dc.DrawRectangle(VanoActivoBrush, null,
                new Rect(APantalla(vanos[VanoActivo].Item1, s.Arriba), APantalla(vanos[VanoActivo].Item2, s.Abajo)));
        }

        // Contorno de la viga sobre el relleno: hay que ver dónde empieza y
        // dónde acaba el hormigón aun cuando no se esté editando ninguna barra.
        Pen contorno = new Pen(ConcreteEdge, 1.4);
        foreach (var s in secciones)
            dc.DrawRectangle(null, contorno, new Rect(APantalla(s.Desde, s.Arriba), APantalla(s.Hasta, s.Abajo)));

        Ejes(dc, d, vanos, limArriba, limAbajo);

        // Estribos vistos de alzado; los retirados, en discontinuo.
        double espesor = Math.Max(2.2, d.EstriboDiametroFt * _scale);
        Pen quitado = new Pen(StirrupOffBrush, Math.Min(espesor, 3)) { DashStyle = DashStyles.Dash };
        var cEstribo = AceroRealista.Tono(StirrupBrush, 0.32);
        for (int i = 0; i < d.EstribosX.Count; i++)
        {
            double x = d.EstribosX[i];
            var s = SeccionEnX(d, x);
            // Each stirrup runs between the bottom and top of the section at its own x, inset by
            // the cover at both ends.
            Point a = APantalla(x, s.Abajo + d.CoverFt), b = APantalla(x, s.Arriba - d.CoverFt);
            // RemovedStirrups holds indexes into EstribosX, not positions, so they must stay in
            // step with that list.
            if (RemovedStirrups.Contains(i)) dc.DrawLine(quitado, a, b);
            else AceroRealista.Barra(dc, a, b, espesor, cEstribo, true);
        }

        // Runs are painted after stirrups so bars sit in front; _barraSel picks the one drawn with
        // a halo.
        for (int i = 0; i < d.Tramos.Count; i++) DibujarCorrida(dc, d.Tramos[i], i == _barraSel);

        // Enlaces entre tramos.
        foreach (var (l, a, b) in EnlacesVisibles(d))
            DibujarEnlace(dc, d, l, a, b);

        DibujarGanchos(dc, d);

        DibujarTraslapes(dc, d);

        for (int i = 0; i < d.Tramos.Count; i++)
        {
            var t = d.Tramos[i];
            Point p0 = PuntoExtremo(d, (i, false)), p1 = PuntoExtremo(d, (i, true));

            // Tirador en el extremo que se arrastra; punto si solo admite uniones.
            if (!t.Quitada)
            {
                // A draggable end gets a square handle. A fixed end gets a dot only when joins are
                // allowed, and otherwise nothing. Removed runs get neither but keep their label.
                if (t.ArrastraInicio) Tirador(dc, p0, _seleccion is { } s0 && s0.Tramo == i && !s0.Final);
                else if (PermitirUniones) Punto(dc, p0, _seleccion is { } s0b && s0b.Tramo == i && !s0b.Final);
                if (t.ArrastraFin) Tirador(dc, p1, _seleccion is { } s1 && s1.Tramo == i && s1.Final);
                else if (PermitirUniones) Punto(dc, p1, _seleccion is { } s1b && s1b.Tramo == i && s1b.Final);
            }
            Rotulo(dc, d, t, p0, p1);
        }

        // Cota de cada vano y de la viga entera, abajo.
        Cotas(dc, d, vanos, limAbajo);

        AvisosPieza(dc, d);

        // Liga discontinua mientras se unen dos extremos.
        LigaUnion(dc, d);

        // Drawn last so it lies on top; it also refreshes _mapa for hit testing.
        DibujarMapa(dc, d);
    }

    /// <summary>
    /// Ejes de apoyo en trazo y punto y, con varios vanos, el rótulo de cada uno.
    /// </summary>
    private void Ejes(DrawingContext dc, BeamPreviewData d, IReadOnlyList<(double, double)> vanos,
        double limArriba, double limAbajo)
    {
        // Dash-dot pattern: 12 px dash, 3 gap, 2 dot, 3 gap.
        Pen pen = new Pen(EjeBrush, 0.9) { DashStyle = new DashStyle([12, 3, 2, 3], 0) };
        double y0 = APantalla(0, limArriba).Y - 22, y1 = APantalla(0, limAbajo).Y + 8;

        // Shared supports are merged within 0.05 ft. Spans (0,5) and (5,12) give axes 0, 5 and 12,
        // so the middle axis is drawn once.
        var ejes = new List<double>();
        foreach (var (desde, hasta) in vanos)
            foreach (double x in new[] { desde, hasta })
                if (!ejes.Any(e => Math.Abs(e - x) < 0.05)) ejes.Add(x);
        foreach (double x in ejes)
        {
            double px = APantalla(x, 0).X;
            dc.DrawLine(pen, new Point(px, y0), new Point(px, y1));
        }

        // A single span gets axes but no span labels.
        if (vanos.Count < 2) return;
        for (int k = 0; k < vanos.Count; k++)
        {
            // Labels are numbered from 1, and the active span uses the selection colour.
            var etq = Formato(string.Format(Lang.Get("Beam_Span"), k + 1), 10.5, k == VanoActivo ? SeleccionBrush : SutilBrush, true);
            double mx = APantalla((vanos[k].Item1 + vanos[k].Item2) / 2, 0).X;
            dc.DrawText(etq, new Point(mx - etq.Width / 2, y0 - etq.Height + 4));
        }
    }

    /// <summary>
    /// Grosor de pintado de una corrida: el diámetro a escala, con suelo y techo
    /// para que las barras finas y las gruesas sigan siendo manejables.
    /// </summary>
    private double GrosorBarra(double diaFt) => Acotar(diaFt * _scaleY, 3.4, 40);

    private void Barra(DrawingContext dc, Brush pincel, double diaFt, Point a, Point b)
        => AceroRealista.Barra(dc, a, b, GrosorBarra(diaFt), AceroRealista.Tono(pincel, 0.32), true);

    private void DibujarCorrida(DrawingContext dc, BeamBarRun t, bool seleccionada)
    {
        Brush pincel = PincelDe(t);
        // Each part from PartesDe is a straight horizontal piece at its own height, so a run can
        // step between levels.
        foreach (var (x0, x1, altura) in PartesDe(t))
        {
            Point a = APantalla(x0, altura), b = APantalla(x1, altura);
            if (t.Quitada)
            {
                // Removed runs keep a fixed 8 px halo and a thin dashed line, whatever their
                // diameter.
                if (seleccionada) dc.DrawLine(Lapiz(HaloBrush, 8), a, b);
                dc.DrawLine(new Pen(StirrupOffBrush, 1.6) { DashStyle = DashStyles.Dash }, a, b);
            }
            else
            {
                // The halo is 7 px wider than the bar, so it shows 3.5 px on each side.
                if (seleccionada) dc.DrawLine(Lapiz(HaloBrush, GrosorBarra(t.DiametroFt) + 7), a, b);
                Barra(dc, pincel, t.DiametroFt, a, b);
            }
        }
    }

    /// <summary>
    /// Enlace: une con una barra los extremos de los dos tramos que empalma y
    /// marca cada extremo con un punto blanco.
    /// </summary>
    private void DibujarEnlace(DrawingContext dc, BeamPreviewData d, BeamBarLink l, int a, int b)
    {
        Point pa = PuntoExtremo(d, (a, l.FinA)), pb = PuntoExtremo(d, (b, l.FinB));
        var t = d.Tramos[a];
        Brush c = PincelDe(t);
        // The bar takes the colour and diameter of run a. It is skipped when the ends are 2 px or
        // closer, leaving only the dots.
        if ((pa - pb).Length > 2) Barra(dc, c, t.DiametroFt, pa, pb);
        // El punto blanco marca los dos trozos.
        Pen fino = new Pen(c, 1.4);
        dc.DrawEllipse(Brushes.White, fino, pa, 2.8, 2.8);
        dc.DrawEllipse(Brushes.White, fino, pb, 2.8, 2.8);
    }

    // ─── Tiradores ───────────────────────────────────────────────────────────
    /// Cuadro para un extremo que puede moverse.
    private void Tirador(DrawingContext dc, Point p, bool seleccionado)
    {
        // The 10 px selection ring is shared with Punto, so selected ends look alike whatever
        // their kind.
        if (seleccionado) dc.DrawEllipse(null, new Pen(SeleccionBrush, 2), p, 10, 10);
        dc.DrawRectangle(GripBrush, new Pen(Brushes.White, 1.2), new Rect(p.X - 3.5, p.Y - 3.5, 7, 7));
    }

    /// Círculo blanco para un extremo que solo se une a otro.
    private void Punto(DrawingContext dc, Point p, bool seleccionado)
    {
        if (seleccionado) dc.DrawEllipse(null, new Pen(SeleccionBrush, 2), p, 10, 10);
        dc.DrawEllipse(Brushes.White, new Pen(MainBrush, 1.4), p, 3.5, 3.5);
    }

    /// <summary>Línea de rotura donde la columna sigue fuera de la vista.</summary>
    private void Rotura(DrawingContext dc, double x0, double x1, double y)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The zigzag overhangs the column by 6 px on each side, with a 5 px kink up and down
            // at the middle.
            ctx.BeginFigure(new Point(x0 - 6, y), false, false);
            ctx.LineTo(new Point((x0 + x1) / 2 - 5, y), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point((x0 + x1) / 2 - 2, y - 5), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point((x0 + x1) / 2 + 2, y + 5), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point((x0 + x1) / 2 + 5, y), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x1 + 6, y), isStroked: true, isSmoothJoin: false);
        }
        // Freezing the geometry makes it read-only once built.
        geo.Freeze();
        dc.DrawGeometry(null, new Pen(ConcreteEdge, 1.1), geo);
    }

    /// <summary>
    /// Rótulo de la corrida: número de barras y tipo, encima o debajo según el
    /// lado de la barra.
    /// </summary>
    private void Rotulo(DrawingContext dc, BeamPreviewData d, BeamBarRun t, Point p0, Point p1)
    {
        int n = BarrasDe(d, t).Count;
        // Runs with no bars get no label.
        if (n <= 0) return;

        var etq = Formato($"{n}Ø{t.Tipo}", 10.5, t.Quitada ? SutilBrush : TextBrush, negrita: false);
        int lado = Lado(t);
        // Placement depends on both Lado and the sign of Vano. With Lado 1, Vano below 0 puts the
        // label above the bar and otherwise below; Lado -1 reverses this, and any other side puts
        // it above.
        bool arriba = t.Vano < 0;
        double y = lado switch
        {
            1 => arriba ? p0.Y - etq.Height - 3 : p0.Y + 3,
            -1 => arriba ? p0.Y + 3 : p0.Y - etq.Height - 3,
            _ => p0.Y - etq.Height - 3,
        };
        // Only p0.Y is used, so the label is placed for a level bar; X is centred between both
        // ends.
        dc.DrawText(etq, new Point((p0.X + p1.X) / 2 - etq.Width / 2, y));
    }

    /// <summary>
    /// Cotas: la longitud de cada tramo arrastrable, la de cada vano y, con
    /// varios vanos, la de la viga entera.
    /// </summary>
    private void Cotas(DrawingContext dc, BeamPreviewData d, IReadOnlyList<(double, double)> vanos, double limAbajo)
    {
        foreach (var t in d.Tramos)
        {
            // Length dimensions appear only on live runs with at least one draggable end.
            if (t.Quitada || (!t.ArrastraInicio && !t.ArrastraFin)) continue;
            var etq = Formato(Metros(t.Hasta - t.Desde), 9.5, AddBrush);
            var a = APantalla(t.Desde, t.Altura);
            var b = APantalla(t.Hasta, t.Altura);
            // Por encima o por debajo de la sección según el lado de la barra.
            var s = SeccionDe(d, Math.Max(0, t.Vano));
            double y = Lado(t) > 0 ? APantalla(0, s.Arriba).Y - etq.Height - 2 : APantalla(0, s.Abajo).Y + 2;
            dc.DrawText(etq, new Point((a.X + b.X) / 2 - etq.Width / 2, y));
        }

        // Cada vano de eje a eje y, con varios, la viga entera debajo.
        double yc = APantalla(0, limAbajo).Y + 24;
        foreach (var (ini, fin) in vanos)
            Cota(dc, APantalla(ini, 0).X, APantalla(fin, 0).X, yc, Metros(fin - ini));
        if (vanos.Count > 1) Cota(dc, APantalla(0, 0).X, APantalla(d.Largo, 0).X, yc + 22, Metros(d.Largo));
    }

    private void Cota(DrawingContext dc, double x0, double x1, double y, string texto)
    {
        Pen l = new Pen(CotaBrush, 0.9);
        dc.DrawLine(l, new Point(x0, y), new Point(x1, y));
        foreach (double x in new[] { x0, x1 })
        {
            // Each end gets a 45° slash and a 10 px vertical tick; the text is centred just above
            // the line.
            dc.DrawLine(l, new Point(x - 3, y + 3), new Point(x + 3, y - 3));
            dc.DrawLine(l, new Point(x, y - 5), new Point(x, y + 5));
        }
        var etq = Formato(texto, 10, TextBrush);
        dc.DrawText(etq, new Point((x0 + x1) / 2 - etq.Width / 2, y - etq.Height - 1));
    }

    // ─── Unir dos extremos ───────────────────────────────────────────────────
    private void LigaUnion(DrawingContext dc, BeamPreviewData d)
    {
        // Returns early when no join is active or _tramoActivo does not index a run.
        if (!_uniendo || _tramoActivo < 0 || _tramoActivo >= d.Tramos.Count) return;
        Point a = PuntoExtremo(d, (_tramoActivo, _extremoFinal));
        var destino = DestinoUnion(d, (_tramoActivo, _extremoFinal), _puntoRaton);
        // The line snaps to the target end when DestinoUnion finds one; otherwise it follows the
        // raw cursor.
        Point b = destino is var (t, f) ? PuntoExtremo(d, (t, f)) : _puntoRaton;
        // Verde si hay un extremo al que engancharse.
        Brush colorLinea = destino is not null ? ValidoBrush : SeleccionBrush;
        dc.DrawLine(new Pen(colorLinea, 2) { DashStyle = DashStyles.Dash }, a, b);
        dc.DrawEllipse(null, new Pen(SeleccionBrush, 2), a, 10, 10);
        if (destino is not null)
        {
            // The target ring uses HitPx as its radius.
            dc.DrawEllipse(null, new Pen(ValidoBrush, 2.4), b, HitPx, HitPx);
            dc.DrawEllipse(ValidoBrush, null, b, 3, 3);
        }
    }

    // ─── Mapa de la viga ─────────────────────────────────────────────────────

    /// <summary>
    /// Franja con la viga entera, sus columnas, el vano activo y el tramo que
    /// se ve. Solo aparece si la viga no cabe entera en la ventana.
    /// </summary>
    private void DibujarMapa(DrawingContext dc, BeamPreviewData d)
    {
        double vistoDesde = AModeloX(0), vistoHasta = AModeloX(ActualWidth);
        // When the visible x range covers the whole beam within 0.01 ft, the strip is hidden and
        // _mapa emptied, so EnMapa returns false.
        if (vistoDesde <= 0.01 && vistoHasta >= d.Largo - 0.01)
        {
            _mapa = Rect.Empty;
            return;
        }

        const double margen = 30;
        double ancho = Math.Max(60, ActualWidth - 60);
        _mapa = new Rect(margen, 6, ancho, 12);
        // k is pixels per foot along the strip. Example: a 1000 px window gives 940 px; a 40 ft
        // beam gives k = 23.5, so span 10..20 ft covers x 265 to 500.
        double k = ancho / d.Largo;
        dc.DrawRoundedRectangle(MapaFondo, new Pen(ConcreteEdge, 0.8), _mapa, 3, 3);

        var vanos = VanosDe(d);
        if (vanos.Count > 1 && VanoActivo < vanos.Count)
            dc.DrawRectangle(VanoActivoBrush, null,
                new Rect(margen + vanos[VanoActivo].Item1 * k, 7, Math.Max(1, (vanos[VanoActivo].Item2 - vanos[VanoActivo].Item1) * k), 10));

        if (d.Cajas.Count > 0)
            foreach (var c in d.Cajas)
            {
                // Columns are clamped to 0..Largo and kept at least 2 px wide so narrow ones stay
                // visible.
                double desde = Acotar(c.Desde, 0, d.Largo), hasta = Acotar(c.Hasta, 0, d.Largo);
                dc.DrawRectangle(MapaColumna, null, new Rect(margen + desde * k, 7, Math.Max(2, (hasta - desde) * k), 10));
            }
        else foreach (var (xCara, xEje) in d.Columnas)
            dc.DrawRectangle(MapaColumna, null, new Rect(margen + xCara * k, 7, Math.Max(2, (xEje - xCara) * k), 10));

        // The viewport frame is clamped to the beam, at least 4 px wide and taller than the strip
        // so it stands out.
        double v0 = margen + Acotar(vistoDesde, 0, d.Largo) * k;
        double v1 = margen + Acotar(vistoHasta, 0, d.Largo) * k;
        dc.DrawRoundedRectangle(null, new Pen(SeleccionBrush, 1.8), new Rect(v0, 4, Math.Max(4, v1 - v0), 16), 3, 3);
    }

    private bool EnMapa(Point p) =>
        !_mapa.IsEmpty && p.X >= _mapa.Left - 4 && p.X <= _mapa.Right + 4 && p.Y >= _mapa.Top - 4 && p.Y <= _mapa.Bottom + 4;

    /// <summary>Centra la vista en el punto del mapa pulsado y activa su vano.</summary>
    private void CentrarEnMapa(BeamPreviewData d, Point p)
    {
        if (_mapa.IsEmpty) return;
        // The click becomes a fraction of the strip clamped to 0..1, then feet. Example: x 500 on
        // a strip at 30 and 940 wide gives 0.5, i.e. 20 ft of a 40 ft beam.
        double x = Acotar((p.X - _mapa.X) / _mapa.Width, 0, 1) * d.Largo;
        // Only the horizontal origin changes, placing x at the window centre at the current scale.
        _origen = new Point(ActualWidth / 2 - x * _scale, _origen.Y);
        // The span under the clicked point becomes active, then a redraw is requested.
        VanoActivo = VanoEn(d, x);
        InvalidateVisual();
    }
}
