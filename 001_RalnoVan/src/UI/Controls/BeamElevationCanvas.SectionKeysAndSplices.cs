/*
 * Handles keyboard and context-menu editing of the cross-section, and draws, hit-tests and edits
 * splices (laps or couplers) in the elevation. Pointer hits are resolved by BarraSeccionEn,
 * GrapaEn or TraslapeEn into run and item indices. These indices are kept in shared selection
 * fields (_selBarras, _selGrapa, _trasSel, _trasArr), which the drawing code reads to paint halos.
 * A splice drag runs IniciarArrastreTraslape, then ArrastrarTraslape on each move, then
 * SoltarTraslape. Every edit ends by raising TramosCambiados and/or SeleccionCambiada and
 * calling InvalidateVisual, and splice edits also mark the run and every run linked to it as
 * edited.
 */
using RalnoVan.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RalnoVan.UI.Controls;

public sealed partial class BeamElevationCanvas : FrameworkElement
{
    /// <summary>
    /// Returns true when the key is consumed; false lets the key reach other handlers, as with
    /// Escape when nothing is selected or arrows with no bars selected. Modifiers are read from
    /// Keyboard, not from the event.
    /// </summary>
    private bool TeclaSeccion(BeamPreviewData d, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        switch (e.Key)
        {
            // Delete and Backspace are always marked handled, even when the selection is empty.
            case Key.Back:
            case Key.Delete:
                BorrarSeleccionSeccion(d);
                e.Handled = true; return true;
            case Key.Escape:
                // With nothing to clear, the key is left unhandled.
                if (_selBarras.Count == 0 && _selGrapa < 0) return false;
                _selBarras.Clear(); _selGrapa = -1;
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual(); e.Handled = true; return true;
            case Key.Return:
                // Enter is swallowed in every tool but only calls AnadirEstriboCerrado when
                // Herramienta is BeamSectionTool.Cerrado.
                if (Herramienta == BeamSectionTool.Cerrado) AnadirEstriboCerrado();
                e.Handled = true; return true;
            case Key.A when ctrl:
            {
                // Selects every bar of every non-removed run that VisibleEnCorte reports at the
                // cut position of the section's span, stored as (run index, bar index) pairs; the
                // tie selection is dropped.
                int vSel = VanoSeccion(d); double xSel = XCorte(d, vSel);
                _selBarras.Clear(); _selGrapa = -1;
                for (int i = 0; i < d.Tramos.Count; i++)
                {
                    BeamBarRun t = d.Tramos[i];
                    if (t.Quitada || !VisibleEnCorte(t, vSel, xSel)) continue;
                    var barras = BarrasDe(d, t);
                    for (int k = 0; k < barras.Count; k++) _selBarras.Add((i, k));
                }
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual(); e.Handled = true; return true;
            }
            case Key.PageUp or Key.PageDown:
            {
                int vCambio = VanosDe(d).Count;
                // Steps the active span by one and clamps it to 0..count-1; with no spans the
                // inner Min gives -1 and the outer Max returns 0. Example: 3 spans, VanoActivo 2,
                // PageDown gives min(2, 3) = 2, so it stays on the last span.
                VanoActivo = Math.Max(0, Math.Min(vCambio - 1, VanoActivo + (e.Key == Key.PageDown ? 1 : -1)));
                // Changing span drops both selections and resets _ajustado.
                _selBarras.Clear(); _selGrapa = -1; _ajustado = false;
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual(); e.Handled = true; return true;
            }
            case Key.Left or Key.Right or Key.Up or Key.Down:
            {
                if (_selBarras.Count == 0) return false;
                // One millimetre is 1/12/25.4 = 1/304.8 ft, so Shift gives the fine 1 mm step and
                // the plain key 5 mm.
                double paso = (shift ? 1 : 5) * (1.0 / 12.0 / 25.4);   // 1 ó 5 mm, en pies
                double dx = e.Key == Key.Left ? -paso : e.Key == Key.Right ? paso : 0;
                double dy = e.Key == Key.Up ? paso : e.Key == Key.Down ? -paso : 0;
                // la primera tecla materializa las barras en modo manual
                foreach (var (ti, _) in _selBarras) Materializar(d, d.Tramos[ti]);
                // RecordarOrigen runs on every step, after materialising; arrow moves raise only
                // TramosCambiados, never SeleccionCambiada.
                RecordarOrigen(d);
                DesplazarSeleccion(d, dx, dy, false);
                TramosCambiados?.Invoke(this, EventArgs.Empty);
                e.Handled = true; return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Bars are hit-tested first, so a tie is only considered when no bar is under p; nothing opens
    /// when neither is hit.
    /// </summary>
    private void MenuSeccion(BeamPreviewData d, Point p)
    {
        var barra = BarraSeccionEn(d, p);
        int grapa = barra is null ? GrapaEn(d, p) : -1;
        if (barra is null && grapa < 0) return;

        var cm = NuevoMenu();
        if (barra is var (it, ib))
        {
            // Right-clicking a bar already in the selection keeps a multi-selection, so the menu's
            // delete acts on all of them; an unselected bar replaces the selection.
            if (!_selBarras.Contains((it, ib))) { _selBarras.Clear(); _selBarras.Add((it, ib)); }
            _selGrapa = -1;
            BeamBarRun t = d.Tramos[it];

            // A removed run offers no diameters, only the restore item.
            if (!t.Quitada) AgregarDiametros(cm, t, BarrasDe(d, t).Count);
            Separar(cm);

            if (t.Quitada)
            {
                MenuItem rest = new() { Header = Localization.Lang.Get("Beam_RestoreBar") };
                rest.Click += (_, _) => { t.Quitada = false; TramosCambiados?.Invoke(this, EventArgs.Empty); InvalidateVisual(); };
                cm.Items.Add(rest);
            }
            else
            {
                // The header switches to the plural text when more than one bar is selected.
                MenuItem borrar = new() { Header = Localization.Lang.Get(_selBarras.Count > 1 ? "Beam_DeleteBars" : "Beam_DeleteBar"), InputGestureText = "Supr" };
                borrar.Click += (_, _) => BorrarSeleccionSeccion(d);
                cm.Items.Add(borrar);
            }

            // The layout reset item only appears for runs with Editada set.
            if (t.Editada)
            {
                MenuItem rep = new() { Header = Localization.Lang.Get("Beam_ResetLayout") };
                rep.Click += (_, _) => RestablecerReparto(d, t);
                cm.Items.Add(rep);
            }
        }
        else
        {
            _selGrapa = grapa; _selBarras.Clear();
            BeamTieDef g = d.Grapas[grapa];
            // The disabled first item acts as a title: the tie type plus its diameter when that is
            // not blank.
            string nombre = g.Tipo switch
            {
                TieType.Tie135_135 => Localization.Lang.Get("IrrCol_Tie135135"),
                TieType.Tie135_90 => Localization.Lang.Get("IrrCol_Tie13590"),
                TieType.Tie90_90 => Localization.Lang.Get("IrrCol_Tie9090"),
                _ => Localization.Lang.Get("IrrCol_TieClosed"),
            };
            cm.Items.Add(new MenuItem { Header = nombre + (string.IsNullOrWhiteSpace(g.Diametro) ? "" : " · Ø " + g.Diametro), IsEnabled = false, FontWeight = FontWeights.SemiBold });
            foreach (string dia in TiposBarra)
            {
                // Each item captures its own diameter string and is checked when it equals the
                // tie's current one.
                string elegido = dia;
                MenuItem m = new() { Header = "Ø " + dia, IsChecked = dia == g.Diametro };
                m.Click += (_, _) => { g.Diametro = elegido; TramosCambiados?.Invoke(this, EventArgs.Empty); InvalidateVisual(); };
                cm.Items.Add(m);
            }
            Separar(cm);
            MenuItem del = new() { Header = Localization.Lang.Get("Beam_RemoveTie"), InputGestureText = "Supr" };
            // Removes the tie object from d.Grapas by reference, clears the tie selection and
            // raises both events.
            del.Click += (_, _) => { d.Grapas.Remove(g); _selGrapa = -1; SeleccionCambiada?.Invoke(this, EventArgs.Empty); TramosCambiados?.Invoke(this, EventArgs.Empty); InvalidateVisual(); };
            cm.Items.Add(del);
        }
        // Raised before opening because the selection has already changed, whatever item is chosen
        // later.
        SeleccionCambiada?.Invoke(this, EventArgs.Empty);
        InvalidateVisual(); cm.IsOpen = true;
    }

    /// <summary>Autoriza seleccionar y arrastrar los traslapes.</summary>
    public bool PermitirTraslapes { get; set; }

    // ----- geometría del traslape -----
    // el acoplador ocupa 8 diámetros, nunca menos de 90 mm
    private static double LargoAcopladorFt(BeamBarRun t) => Math.Max(8.0 * t.DiametroFt, 90.0 / 304.8);

    /// <summary>Redondea una longitud al paso de los traslapes.</summary>
    private static double Redondear(double ft) => Math.Round(ft / PasoTraslapeFt) * PasoTraslapeFt;

    // Media longitud de la zona: la del acoplador o la mitad del traslape.
    private static double MedioZona(BeamPreviewData d, BeamBarRun t, BeamSplicePreview sp) =>
        d.TraslapeAcoplador ? LargoAcopladorFt(t) / 2 : sp.Largo / 2;

    /// <summary>Extremos y sentido de decalaje de un traslape, en pantalla.</summary>
    private (Point s0, Point s1, Vector despl, Point centro) GeoTraslape(BeamPreviewData d, BeamBarRun t, BeamSplicePreview sp, bool alterno)
    {
        // The staggered copy sits at Centro + Desfase, and the height is read with AlturaEn at
        // that same x.
        double desde = sp.Centro + (alterno ? sp.Desfase : 0);
        double h = AlturaEn(t, desde);
        double medio = MedioZona(d, t, sp);
        double grosor = GrosorBarra(t.DiametroFt);
        // A vertical screen shift of bar thickness plus 2.5 px, signed by Lado(t), so the second
        // bar of a lap is drawn beside the first instead of over it.
        Vector despl = new(0, (Lado(t) > 0 ? 1.0 : -1.0) * (grosor + 2.5));
        return (APantalla(desde - medio, h), APantalla(desde + medio, h), despl, APantalla(desde, h));
    }

    // El decalado solo cuenta con dos barras o más.
    private static bool Alterna(BeamBarRun t, BeamSplicePreview sp, int barras) =>
        barras >= 2 && Math.Abs(sp.Desfase) > 1e-4;

    /// <summary>Dibuja todos los traslapes; el de debajo se ve tenue en los acuerdos alternos.</summary>
    private void DibujarTraslapes(DrawingContext dc, BeamPreviewData d)
    {
        // Nothing is drawn while splices are inactive, and removed runs are skipped.
        if (!d.TraslapeActivo) return;
        for (int ti = 0; ti < d.Tramos.Count; ti++)
        {
            BeamBarRun t = d.Tramos[ti];
            if (t.Quitada) continue;
            int nb = BarrasDe(d, t).Count;
            for (int si = 0; si < t.Traslapes.Count; si++)
            {
                BeamSplicePreview sp = t.Traslapes[si];
                bool alterno = Alterna(t, sp, nb);
                if (alterno)   // el de debajo, tenue, para no confundir dos solapas con una sola
                    DibujarUnTraslape(dc, d, t, sp, true, _trasSel?.ti == ti && _trasSel?.si == si && _trasSel?.b == true);
                // The staggered copy is drawn first so the main one paints over it; each is
                // highlighted only when _trasSel matches run, splice and the same main/staggered
                // flag.
                DibujarUnTraslape(dc, d, t, sp, false, _trasSel?.ti == ti && _trasSel?.si == si && _trasSel?.b == false);
            }
        }
    }

    private void DibujarUnTraslape(DrawingContext dc, BeamPreviewData d, BeamBarRun t,
        BeamSplicePreview sp, bool alterno, bool sel)
    {
        var g = GeoTraslape(d, t, sp, alterno);
        var s0 = g.s0; var s1 = g.s1; var despl = g.despl; var centro = g.centro;
        double grosor = GrosorBarra(t.DiametroFt);

        double pulso = alterno ? sp.Centro + sp.Desfase : sp.Centro;
        double medio = MedioZona(d, t, sp);
        // Warns when the zone overlaps any joint by more than 1e-6 ft; touching edges do not
        // count. Example: centre 3.0 and half length 0.5 give 2.5..3.5, which overlaps a joint
        // 3.4..4.0, so aviso is true.
        bool aviso = d.Nudos.Any(n => pulso + medio > n.xIni + 1e-6 && pulso - medio < n.xFin - 1e-6);
        // The half opacity pushed for the staggered copy is popped at its early return below; the
        // main copy pushes nothing.
        if (alterno) dc.PushOpacity(0.5);

        Point cola;
        if (d.TraslapeAcoplador)
        {
            // el acoplador: un rectángulo redondeado con un brillo arriba
            double ancho = Math.Max(9, s1.X - s0.X);
            Rect rect = new(centro.X - ancho / 2, centro.Y - grosor / 2 - 3, ancho, grosor + 6);
            if (sel) dc.DrawRoundedRectangle(null, new Pen(HaloBrush, 6), rect, 3, 3);
            // A warning swaps the border to the warning brush and thickens it from 1 to 1.8.
            dc.DrawRoundedRectangle(AcopladorBrush, new Pen(aviso ? AvisoBrush : AcopladorBorde, aviso ? 1.8 : 1), rect, 2.5, 2.5);
            dc.DrawLine(new Pen(BrilloBrush, 1), new Point(rect.Left + 2, rect.Top + 2), new Point(rect.Right - 2, rect.Top + 2));
            // The diamond sits 7 px above the coupler body.
            cola = new Point(centro.X, rect.Top - 7);
        }
        else
        {
            var color = PincelDe(t);
            // The halo follows the offset bar and is 8 px wider than it.
            if (sel) dc.DrawLine(Lapiz(HaloBrush, grosor + 8), s0 + despl, s1 + despl);
            Barra(dc, color, t.DiametroFt, s0 + despl, s1 + despl);
            var gancho = new Pen(color, 1.0);
            dc.DrawLine(gancho, s0, s0 + despl);                 // gancho de conexión de cada barra
            dc.DrawLine(gancho, s1, s1 + despl);
            // End grips appear only on the main lap, matching TraslapeEn, which returns the resize
            // part (b = 1) only for the main copy.
            if (!alterno)
            {
                dc.DrawEllipse(Brushes.White, new Pen(GripBrush, 1.3), s0 + despl, 3.2, 3.2);
                dc.DrawEllipse(Brushes.White, new Pen(GripBrush, 1.3), s1 + despl, 3.2, 3.2);
            }
            // The dashed warning box spans from the bar to the offset bar, padded by one bar
            // thickness.
            if (aviso) dc.DrawRectangle(null,
                new Pen(AvisoBrush, 1.2) { DashStyle = DashStyles.Dash }, new Rect(s0 + new Vector(0, -grosor), s1 + despl + new Vector(0, grosor)));
            // For laps the diamond marks the centre of the offset bar.
            cola = centro + despl;
        }

        Rombo(dc, cola, sel, aviso);

        if (alterno) { dc.Pop(); return; }   // un rótulo basta

        // Only the main copy gets a label: the short coupler text, or "Lₛ" with the lap length
        // from Metros.
        string etq = d.TraslapeAcoplador ? Localization.Lang.Get("Beam_CouplerShort") : "Lₛ " + Metros(sp.Largo);
        var texto = Formato(etq, 9, aviso ? AvisoBrush : d.TraslapeAcoplador ? AcopladorBorde : PincelDe(t), true);
        // The label goes below the lower of centre and diamond when Lado(t) is positive, above the
        // upper one otherwise, clear by half a bar thickness plus 5 px.
        double ty = Lado(t) > 0 ? Math.Max(centro.Y, cola.Y) + grosor / 2 + 5 : Math.Min(centro.Y, cola.Y) - grosor / 2 - texto.Height - 5;
        dc.DrawText(texto, new Point(centro.X - texto.Width / 2, ty));
    }

    /// <summary>
    /// Draws a diamond with a 4.5 px half-diagonal around p; the fill prefers the warning colour,
    /// then selection, then the plain grip colour.
    /// </summary>
    private void Rombo(DrawingContext dc, Point p, bool sel, bool aviso)
    {
        StreamGeometry sg = new();
        using (var c = sg.Open()) { c.BeginFigure(new Point(p.X, p.Y - 4.5), true, true); c.LineTo(new Point(p.X + 4.5, p.Y), true, false); c.LineTo(new Point(p.X, p.Y + 4.5), true, false); c.LineTo(new Point(p.X - 4.5, p.Y), true, false); }
        sg.Freeze();
        dc.DrawGeometry(aviso ? AvisoBrush : sel ? SeleccionBrush : GripBrush, new Pen(Brushes.White, 1.2), sg);
    }

    /// <summary>Avisa de las barras cuya pieza supera el largo comercial.</summary>
    private void AvisosPieza(DrawingContext dc, BeamPreviewData d)
    {
        // A stock length of zero or less turns the check off.
        if (d.StockFt <= 0) return;
        foreach (BeamBarRun t in d.Tramos)
        {
            // Runs within 0.01 ft of the stock length are not flagged.
            if (t.Quitada || t.PiezaMaxFt <= d.StockFt + 0.01) continue;
            var txt = Formato("⚠ " + string.Format(Localization.Lang.Get("Beam_PieceTooLong"), Metros(t.PiezaMaxFt), Metros(d.StockFt)), 9.5, AvisoBrush, true);
            // The run is clipped to the model x range of the visible width so the warning sits
            // over the visible part; example: run 2..30 ft with a view of 0..12 ft centres it at
            // 7.
            double desde = Math.Max(t.Desde, AModeloX(0));
            double hasta = Math.Min(t.Hasta, AModeloX(ActualWidth));
            if (hasta <= desde) continue;                // toda la barra cae fuera de la vista
            var centro = APantalla((desde + hasta) / 2, t.Altura);
            // Placed 18 px above the bar when Lado(t) is positive, 18 px below otherwise.
            double ty = Lado(t) > 0 ? centro.Y - txt.Height - 18 : centro.Y + 18;
            dc.DrawText(txt, new Point(centro.X - txt.Width / 2, ty));
        }
    }

    // ----- interacción con el traslape -----
    /// <summary>Traslape bajo el puntero: tramo, traslape, qué parte se agarra y si es el alterno.</summary>
    private (int ti, int si, int b, bool alterno)? TraslapeEn(BeamPreviewData d, Point p)
    {
        if (!PermitirTraslapes || !d.TraslapeActivo) return null;
        for (int ti = 0; ti < d.Tramos.Count; ti++)
        {
            BeamBarRun t = d.Tramos[ti];
            if (t.Quitada) continue;
            int nb = BarrasDe(d, t).Count;
            for (int si = 0; si < t.Traslapes.Count; si++)
            {
                BeamSplicePreview sp = t.Traslapes[si];
                // Only splices that Alterna accepts have a staggered copy to test.
                bool[] alternos = Alterna(t, sp, nb) ? new[] { false, true } : new[] { false };
                foreach (bool alterno in alternos)
                {
                    var g = GeoTraslape(d, t, sp, alterno);
                    var s0 = g.s0; var s1 = g.s1; var despl = g.despl; var centro = g.centro;
                    int esq = alterno ? 2 : 0;
                    if (d.TraslapeAcoplador)
                    {
                        // agarrable por el cuerpo y por la tapa
                        double grosor = GrosorBarra(t.DiametroFt);
                        // A coupler can also be taken within 7 px of a point 10 px above its
                        // centre.
                        Point tapa = new(centro.X, centro.Y - grosor / 2 - 10);
                        if ((p - tapa).Length <= 7) return (ti, si, esq, alterno);
                        // The body box is at least 6 px half-wide and reaches 5 px past half the
                        // bar thickness vertically.
                        if (Math.Abs(p.X - centro.X) <= Math.Max(6, (s1.X - s0.X) / 2 + 2)
                            && Math.Abs(p.Y - centro.Y) <= grosor / 2 + 5) return (ti, si, esq, alterno);
                    }
                    else
                    {
                        // End grips are tested before the body, so a click near an end resizes
                        // instead of moving.
                        if (!alterno && ((p - (s0 + despl)).Length <= 6 || (p - (s1 + despl)).Length <= 6))
                            return (ti, si, 1, false);
                        // Otherwise a hit within 7 px of the diamond or 4 px of the offset bar
                        // grabs the whole copy.
                        if ((p - (centro + despl)).Length <= 7 || DistanciaSegmento(p, s0 + despl, s1 + despl) <= 4) return (ti, si, esq, alterno);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns false when no splice is under p.
    /// </summary>
    private bool IniciarArrastreTraslape(BeamPreviewData d, Point p)
    {
        var hit = TraslapeEn(d, p);
        if (hit is not { ti: var ti, si: var si, b: var b, alterno: var alt }) return false;
        var sp = d.Tramos[ti].Traslapes[si];
        double xm = AModeloX(p.X);
        _trasSel = (ti, si, alt);
        _trasArr = (ti, si, b);
        // _trasAgarre keeps the gap between pointer and grabbed centre so the splice does not
        // jump; example: pointer at 5.2 ft on a centre at 5.0 stores 0.2, and dragging to 6.2 ft
        // gives 6.0 before rounding. Resizing stores 0, as the length comes from the absolute
        // distance to Centro.
        _trasAgarre = b switch
        {
            0 => xm - sp.Centro,
            2 => xm - (sp.Centro + sp.Desfase),
            _ => 0
        };
        // Starting a drag clears _seleccion and sets _barraSel to the splice's run; capturing the
        // mouse keeps moves arriving after the pointer leaves the control.
        _trasMovido = false; _seleccion = null; _barraSel = ti;
        CaptureMouse(); InvalidateVisual(); return true;
    }

    private void ArrastrarTraslape(BeamPreviewData d, Point p)
    {
        // _trasArr must have been set by IniciarArrastreTraslape.
        var a = _trasArr!.Value;
        // A drag whose stored indices no longer fit the lists is ignored.
        if (a.ti >= d.Tramos.Count || a.si >= d.Tramos[a.ti].Traslapes.Count) return;
        BeamBarRun t = d.Tramos[a.ti];
        BeamSplicePreview sp = t.Traslapes[a.si];
        double xm = AModeloX(p.X);

        switch (a.b)
        {
            case 0:   // el traslape entero se desliza
                // The pointer position is rounded to the splice step before LimitarCentro keeps
                // the zone and its stagger inside the run.
                sp.Centro = LimitarCentro(d, t, sp, Redondear(xm - _trasAgarre));
                break;
            case 1:   // alargar o encoger
                // cabida is twice the distance from the centre to the nearer run end, the longest
                // lap fitting around that centre; the length is clamped between LapMinFt and the
                // larger of LapMinFt and cabida. Example: run 0..10 ft, centre 2 gives cabida 4; a
                // pointer 3 ft away asks for 6, so Largo becomes 4.
                double cabida = 2.0 * Math.Max(0, Math.Min(sp.Centro - t.Desde, t.Hasta - sp.Centro));
                sp.Largo = Math.Max(LapMinFt, Math.Min(Redondear(2.0 * Math.Abs(xm - sp.Centro)), Math.Max(LapMinFt, cabida)));
                break;
            case 2:   // modo alterno: se mueve la solapa desfasada
                double medio = MedioZona(d, t, sp);
                // The staggered centre is kept so its half zone stays inside the run, then stored
                // as an offset from Centro.
                double desf = Math.Max(t.Desde + medio, Math.Min(t.Hasta - medio, Redondear(xm - _trasAgarre)));
                sp.Desfase = desf - sp.Centro;
                break;
        }
        _trasMovido = true;
        // Any drag step marks this run and every run linked to it as having edited splices.
        MarcarTraslapesEditados(d, a.ti);
        InvalidateVisual();
    }

    private void SoltarTraslape()
    {
        // TramosCambiados is raised only if the splice actually moved, so a click that merely
        // selects does not trigger it.
        bool mov = _trasMovido;
        _trasArr = null; _trasMovido = false;
        if (mov) TramosCambiados?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    /// <summary>Deja al traslape dentro de la barra, contando su desfase.</summary>
    private static double LimitarCentro(BeamPreviewData d, BeamBarRun t, BeamSplicePreview sp, double centro)
    {
        // A negative Desfase puts the staggered copy on the left and raises the minimum; a
        // positive one lowers the maximum. If the run is too short for both, the centre goes to
        // the run midpoint. Example: run 0..4, half zone 0.5, Desfase 1 gives 0.5..2.5.
        double medio = MedioZona(d, t, sp);
        double min = t.Desde + medio + Math.Max(0, -sp.Desfase);
        double max = t.Hasta - medio - Math.Max(0, sp.Desfase);
        return max < min ? (t.Desde + t.Hasta) / 2 : Math.Max(min, Math.Min(max, centro));
    }

    /// <summary>
    /// Marca los traslapes del tramo y de todos los tramos enlazados con él;
    /// al desmarcarlos, los borra.
    /// </summary>
    private static void MarcarTraslapesEditados(BeamPreviewData d, int indice, bool editados = true)
    {
        // Walks depth-first from indice over EnlacesVisibles, whose second and third items are run
        // indices; the visited set stops cycles so each linked run is set once. Example: links 0–1
        // and 1–2, starting at 2, reach 1 and then 0. With editados false every reached run also
        // loses all its splices.
        var adyacencia = EnlacesVisibles(d).ToList();
        var vistos = new HashSet<int> { indice };
        var cola = new Stack<int>();
        cola.Push(indice);
        while (cola.Count > 0)
        {
            int i = cola.Pop();
            d.Tramos[i].TraslapesEditados = editados;
            if (!editados) d.Tramos[i].Traslapes.Clear();
            foreach (var (_, a, b) in adyacencia)
            {
                int otro = a == i ? b : b == i ? a : -1;
                if (otro >= 0 && vistos.Add(otro)) cola.Push(otro);
            }
        }
    }

    private bool TeclaTraslape(BeamPreviewData d, KeyEventArgs e)
    {
        // The third item of _trasSel is the main/staggered flag; stale indices clear the selection
        // and leave the key unhandled.
        if (_trasSel is not { ti: var ti, si: var si, b: var alt }) return false;
        if (ti >= d.Tramos.Count || si >= d.Tramos[ti].Traslapes.Count) { _trasSel = null; return false; }
        BeamBarRun t = d.Tramos[ti];
        BeamSplicePreview sp = t.Traslapes[si];
        // Steps are 10 mm with Shift and 50 mm without, in feet; unlike dragging, key moves are
        // not rounded to the splice step.
        double paso = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 * (1.0 / 12.0 / 25.4) : 50 * (1.0 / 12.0 / 25.4);

        switch (e.Key)
        {
            case Key.Back:
            case Key.Delete:
                // Deletion still falls through to marking the run and its linked runs as edited.
                t.Traslapes.RemoveAt(si); _trasSel = null; break;
            case Key.Left or Key.Right:
                double dx = e.Key == Key.Right ? paso : -paso;
                if (alt)
                {
                    double medioA = MedioZona(d, t, sp);
                    // The staggered copy is clamped so its half zone stays inside the run, then
                    // stored relative to Centro.
                    sp.Desfase = Math.Max(t.Desde + medioA, Math.Min(t.Hasta - medioA, sp.Centro + sp.Desfase + dx)) - sp.Centro;
                }
                else sp.Centro = LimitarCentro(d, t, sp, sp.Centro + dx);
                break;
            case Key.Up or Key.Down:
                // Coupler length comes from LargoAcopladorFt, not Largo, so Up and Down are left
                // unhandled for couplers.
                if (d.TraslapeAcoplador) return false;
                // Only the LapMinFt lower bound applies to lengths set by keys.
                sp.Largo = Math.Max(LapMinFt, sp.Largo + (e.Key == Key.Up ? paso : -paso));
                break;
            // Escape only deselects and changes no data.
            case Key.Escape: _trasSel = null; InvalidateVisual(); e.Handled = true; return true;
            default: return false;
        }
        MarcarTraslapesEditados(d, ti);
        e.Handled = true; TramosCambiados?.Invoke(this, EventArgs.Empty); InvalidateVisual(); return true;
    }

    /// <summary>
    /// Selects the splice under p and opens its menu; returns false when there is none.
    /// </summary>
    private bool MenuTraslape(BeamPreviewData d, Point p)
    {
        var hit = TraslapeEn(d, p);
        if (hit is not { ti: var ti, si: var si, alterno: var alt }) return false;
        _trasSel = (ti, si, alt);
        BeamBarRun t = d.Tramos[ti];
        BeamSplicePreview sp = t.Traslapes[si];

        ContextMenu cm = NuevoMenu();
        cm.Items.Add(new MenuItem
        {
            Header = d.TraslapeAcoplador ? Localization.Lang.Get("AutoLap_Coupler") : Localization.Lang.Get("AutoLap_Traditional") + " · Lₛ " + Metros(sp.Largo),
            IsEnabled = false, FontWeight = FontWeights.SemiBold
        });
        // Offered only for traditional laps with a positive LapAutoFt; it swaps in a new splice at
        // the same centre that carries only Largo and Centro.
        if (!d.TraslapeAcoplador && t.LapAutoFt > 0)
            OpcionLongitud(cm, string.Format(Localization.Lang.Get("Beam_SpliceAci"), Metros(t.LapAutoFt)), () =>
            {
                MarcarTraslapesEditados(d, ti);
                t.Traslapes[si] = new BeamSplicePreview { Largo = t.LapAutoFt, Centro = sp.Centro };
                TramosCambiados?.Invoke(this, EventArgs.Empty);
            });
        if (BarrasDe(d, t).Count >= 2)    // sin vecina con la que acordar, decalar no aporta nada
        {
            // The toggle either clears the stagger or sets it to 0.05 / 0.3048 ft, that is 50 mm.
            bool desfasado = Math.Abs(sp.Desfase) > 1e-4;
            OpcionLongitud(cm, Localization.Lang.Get(desfasado ? "Beam_SpliceNoStagger" : "Beam_SpliceStagger"), () =>
            {
                MarcarTraslapesEditados(d, ti);
                sp.Desfase = desfasado ? 0 : 0.05 / 0.3048;
                TramosCambiados?.Invoke(this, EventArgs.Empty);
            });
        }
        Separar(cm);
        MenuItem borrar = new() { Header = Localization.Lang.Get("Beam_RemoveSplice"), InputGestureText = "Supr" };
        // Removal uses the index captured when the menu opened and, like the Delete key, marks the
        // run and its linked runs as edited.
        borrar.Click += (_, _) => { MarcarTraslapesEditados(d, ti); t.Traslapes.RemoveAt(si); _trasSel = null; SeleccionCambiada?.Invoke(this, EventArgs.Empty); TramosCambiados?.Invoke(this, EventArgs.Empty); InvalidateVisual(); };
        cm.Items.Add(borrar);
        AgregarRestablecer(cm, d, ti);
        InvalidateVisual(); cm.IsOpen = true; return true;
    }
}
