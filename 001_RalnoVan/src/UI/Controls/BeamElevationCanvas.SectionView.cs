/*
 * Draws the cross-section of the active span at a chosen cut, and handles the context menu and
 * inline hook-length editor that edit the beam data behind it. RenderSeccion picks the span with
 * VanoSeccion and the cut abscissa with XCorte, then paints only runs that VisibleEnCorte accepts
 * and only ties whose every referenced bar is cut there. _corte (0 left support, 1 mid-span, 2
 * right support) is shared between SincronizarCorte and XCorte. The editor keeps the hook under
 * edit and its backup in _ganchoEditado and _ganchoRespaldo; AbrirEditor sets them, PosicionEditor
 * reads them during layout, and ConfirmarEditor or CancelarEditor end in CerrarEditor, which
 * clears them. Menu items change Data only when clicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Controls;

/// <summary>
/// Lienzo de la viga de hormigón: sección con sus barras, estribo y grapas,
/// cotas de movimiento y menú contextual para editar barras, uniones y ganchos.
/// </summary>
public sealed partial class BeamElevationCanvas : FrameworkElement
{
    /// <summary>Abre el editor sobre el trazo del gancho. Con
    /// <paramref name="respaldo"/> nulo, Esc borra el gancho; si no, Esc
    /// devuelve el largo y el sentido del respaldo. El texto sale
    /// preseleccionado, de modo que escribir sin más lo reemplaza.</summary>
    void AbrirEditor(BeamBarHook g, BeamBarHook? respaldo)
    {
        // Otro gancho en edición se confirma antes de abrir este.
        if (_ganchoEditado != null && !ReferenceEquals(_ganchoEditado, g)) ConfirmarEditor(false);
        // The hook is stored before layout is invalidated so that PosicionEditor, which reads it,
        // can place the box on the next arrange pass.
        _ganchoEditado = g;
        // A null backup here later makes Esc remove the hook instead of restoring it.
        _ganchoRespaldo = respaldo;
        PonerTexto(g.LargoMm);
        _editorCaja.Visibility = Visibility.Visible;
        // Measure and arrange are both invalidated because the box has just become visible and its
        // desired size depends on the new text.
        InvalidateMeasure();
        InvalidateArrange();
        InvalidateVisual();
        // Focus is deferred at Input priority so it runs after the box has been laid out; a
        // collapsed element cannot take keyboard focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // If the editor was closed, or moved to another hook, before this runs, the stale
            // request is dropped so focus does not land on the wrong editor.
            if (!ReferenceEquals(_ganchoEditado, g)) return;
            _editor.Focus();
            Keyboard.Focus(_editor);
            _editor.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Tecla del editor: Intro confirma, Esc cancela y las flechas
    /// arriba/abajo voltean el gancho sin salir del editor. Las tres se marcan
    /// Handled para que no sigan subiendo por el árbol.</summary>
    void EditorTecla(object sender, KeyEventArgs e)
    {
        // Other keys are left unhandled, so digits and editing keys still reach the text box.
        switch (e.Key)
        {
            case Key.Return:
                ConfirmarEditor(true);
                e.Handled = true;
                break;
            case Key.Escape:
                CancelarEditor();
                e.Handled = true;
                break;
            case Key.Up:
            case Key.Down:
                // Up sets Arriba to true and Down sets it to false. With no hook under edit the
                // key is still consumed and only a repaint happens.
                if (_ganchoEditado != null)
                    _ganchoEditado.Arriba = e.Key == Key.Up;
                InvalidateVisual();
                e.Handled = true;
                break;
        }
    }

    /// <summary>Confirma el valor del editor. Enter devuelve el foco al canvas;
    /// perder el foco de otra forma no, para no robárselo de un clic a otra
    /// pestaña.</summary>
    void ConfirmarEditor(bool devolverFoco)
    {
        // The hook is read into a local first because CerrarEditor clears the field.
        BeamBarHook? g = _ganchoEditado;
        if (g == null) return;
        // Un valor no leído no toca el modelo.
        if (LeerMm(_editor.Text) is double mm) g.LargoMm = mm;
        CerrarEditor();
        // Listeners are notified after the editor has closed, and they are notified even when the
        // text did not parse and the length was left unchanged.
        TramosCambiados?.Invoke(this, EventArgs.Empty);
        if (devolverFoco) Focus();
    }

    void CancelarEditor()
    {
        BeamBarHook? g = _ganchoEditado;
        if (g == null) return;
        // With no backup the hook is removed from Data.Ganchos. If Data is null nothing is
        // removed, but the editor still closes.
        if (_ganchoRespaldo == null) Data?.Ganchos.Remove(g);
        else
        {
            // Both length and direction are restored, which undoes typed text as well as flips
            // made with the arrow keys. Unlike confirming, cancelling raises no change
            // notification.
            g.LargoMm = _ganchoRespaldo.LargoMm;
            g.Arriba = _ganchoRespaldo.Arriba;
        }
        CerrarEditor();
        // Cancelling always returns focus to the canvas, whichever way it was triggered.
        Focus();
    }

    void CerrarEditor()
    {
        _ganchoEditado = null;
        _ganchoRespaldo = null;
        if (_editorCaja.Visibility != Visibility.Collapsed)
            _editorCaja.Visibility = Visibility.Collapsed;
        InvalidateVisual();
    }

    /// <summary>Coloca la caja del editor junto al extremo largo del gancho que
    /// edita, centrada en vertical y dentro del área del canvas.</summary>
    Point PosicionEditor(Size area)
    {
        BeamPreviewData? d = Data;
        BeamBarHook? g = _ganchoEditado;
        // If Data, the hook or the hook's run is missing, the box is parked far off-screen instead
        // of being placed.
        BeamBarRun? t = d == null || g == null ? null : RunDe(d, g);
        if (t == null) return new Point(-1000, -1000);
        (Point esquina, Point longEnd) = PuntosGancho(t, g);
        Size tam = _editorCaja.DesiredSize;
        // When Fin is set the box sits to the right of the long end; otherwise it sits to the
        // left. In both cases it is HitPx away from that end.
        double x = g.Fin ? longEnd.X + HitPx : longEnd.X - HitPx - tam.Width;
        double y = longEnd.Y - tam.Height / 2;
        // The position is clamped to a 4 px margin. The inner Math.Max keeps the upper bound at
        // least 4, so a box wider than the area pins at 4. Example: area width 100 and box width
        // 120 give an upper bound of max(4, −24) = 4, so x becomes 4.
        return new Point(
            Math.Max(4, Math.Min(x, Math.Max(4, area.Width - tam.Width - 4))),
            Math.Max(4, Math.Min(y, Math.Max(4, area.Height - tam.Height - 4))));
    }

    /// <summary>Menú contextual anclado al canvas y abierto en el puntero.</summary>
    ContextMenu NuevoMenu() => new()
    {
        PlacementTarget = this,
        Placement = PlacementMode.MousePoint
    };

    /// <summary>Separador entre grupos del menú: ni al principio ni dos
    /// seguidos.</summary>
    static void Separar(ContextMenu menu)
    {
        if (menu.Items.Count == 0) return;
        if (menu.Items[menu.Items.Count - 1] is Separator) return;
        menu.Items.Add(new Separator());
    }

    /// <summary>Título con el recuento y el diámetro de la barra, y un ítem por
    /// diámetro con el actual marcado; elegir otro avisa por
    /// <c>DiametroCambiado</c>.</summary>
    void AgregarDiametros(ContextMenu menu, BeamBarRun barra, int cuantas)
    {
        ItemCollection items = menu.Items;
        // The title is disabled so it reads as a header and cannot be clicked. The localized label
        // loses its trailing colon and spaces before the count and type are appended.
        var titulo = new MenuItem
        {
            Header = string.Format("{0} · {1} Ø {2}",
                Lang.Get("Beam_Diameter").TrimEnd(':', ' '), cuantas, barra.Tipo),
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold
        };
        items.Add(titulo);
        // Each iteration has its own elegido, so every click handler captures its own diameter.
        foreach (string elegido in TiposBarra)
        {
            var item = new MenuItem
            {
                Header = "Ø " + elegido,
                IsChecked = elegido == barra.Tipo
            };
            item.Click += (_, _) =>
            {
                // Picking the current diameter does nothing. The menu never changes the bar
                // itself; that is left to DiametroCambiado subscribers.
                if (elegido != barra.Tipo) DiametroCambiado?.Invoke(barra, elegido);
            };
            menu.Items.Add(item);
        }
    }

    void MenuContextual(BeamPreviewData d, Point p)
    {
        // When the lap menu claims the point, it replaces this menu entirely.
        if (PermitirTraslapes && MenuTraslape(d, p)) return;

        // La unión bajo el punto, si el canvas une barras.
        BeamBarLink? enlace = PermitirUniones ? EnlaceEnPunto(d, p) : null;

        // Encima del trazo de un gancho el menú es el de la barra que ese
        // gancho sirve, no el de la barra de debajo.
        BeamBarHook? gancho = PermitirUniones ? GanchoEnLinea(d, p) : null;
        // A hook under the point selects its own run. Example: a point on the trace of a hook
        // whose run is at index 3 gives indice 3, even if another bar lies underneath. A hook
        // whose run cannot be found falls back to the bar under the point.
        int indice = gancho != null && RunDe(d, gancho) is BeamBarRun hg
            ? d.Tramos.IndexOf(hg)
            : BarraEn(d, p);
        // If neither a bar nor a join is found, no menu opens, even when a hook was hit.
        if (indice < 0 && enlace == null) return;

        var menu = NuevoMenu();
        if (indice >= 0)
        {
            BeamBarRun barra = d.Tramos[indice];
            _barraSel = indice;
            // Solo los canvas que unen barras llevan estas acciones; una barra
            // quitada no ofrece cambio de diámetro.
            if (PermitirUniones)
            {
                if (!barra.Quitada)
                    AgregarDiametros(menu, barra, BarrasDe(d, barra).Count);

                Separar(menu);
                var quitar = new MenuItem
                {
                    Header = Lang.Get(barra.Quitada ? "Beam_RestoreBar" : "Beam_DeleteBar"),
                    InputGestureText = "Supr"
                };
                quitar.Click += (_, _) => AlternarQuitada(d, indice);
                menu.Items.Add(quitar);
            }
            // Lap items are offered for any bar under the point, including on canvases that do not
            // join bars.
            AgregarItemsTraslape(menu, d, indice, p);
        }

        if (enlace != null)
        {
            Separar(menu);
            var separar = new MenuItem { Header = Lang.Get("Beam_SplitJoin") };
            separar.Click += (_, _) =>
            {
                // The join is removed only when the item is clicked; building the menu changes
                // nothing.
                d.Enlaces.Remove(enlace);
                TramosCambiados?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
            };
            menu.Items.Add(separar);
        }

        if (gancho != null)
        {
            Separar(menu);
            var quitarGancho = new MenuItem
            {
                Header = Lang.Get("Beam_RemoveHook"),
                InputGestureText = "Supr"
            };
            quitarGancho.Click += (_, _) =>
            {
                d.Ganchos.Remove(gancho);
                TramosCambiados?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
            };
            menu.Items.Add(quitarGancho);
        }

        // Every group can be skipped, for example for a bar on a canvas without joins and without
        // lap items, so an empty menu is never opened.
        if (menu.Items.Count == 0) return;
        InvalidateVisual(); // el resaltado de selección se pinta antes de abrir
        menu.IsOpen = true;
    }

    /// <summary>Gancho cuyo trazo pasa a 7 px o menos del punto.</summary>
    BeamBarHook? GanchoEnLinea(BeamPreviewData d, Point p)
    {
        // The first hook in GanchosVisibles order whose trace lies within 7 px wins.
        foreach ((BeamBarHook g, BeamBarRun t) in GanchosVisibles(d))
        {
            (Point esquina, Point longEnd) = PuntosGancho(t, g);
            if (DistanciaSegmento(p, esquina, longEnd) <= 7) return g;
        }
        return null;
    }

    /// <summary>
    /// Counts selected positions, each stored as a (run index, bar index) pair.
    /// </summary>
    public int BarrasMarcadas => _selBarras.Count;

    public int CuantasGrapas => Data?.Grapas.Count ?? 0;

    /// <summary>
    /// Any tool other than the three tie tools maps to a closed stirrup.
    /// </summary>
    RalnoVan.Models.TieType TipoDeHerramienta() => Herramienta switch
    {
        BeamSectionTool.Grapa135 => TieType.Tie135_135,
        BeamSectionTool.Grapa13590 => TieType.Tie135_90,
        BeamSectionTool.Grapa90 => TieType.Tie90_90,
        _ => TieType.ClosedStirrup
    };

    /// <summary>Lleva el corte de la sección al de la corrida: apoyo izquierdo,
    /// centro del vano o apoyo derecho; las demás lo dejan como está.</summary>
    void SincronizarCorte(BeamBarRun t)
    {
        // Example: choosing a BotAdd run sets _corte to 1, which XCorte reads as mid-span.
        _corte = t.Clase switch
        {
            BeamRunKind.TopAddLeft => 0,
            BeamRunKind.BotAdd => 1,
            BeamRunKind.TopAddRight => 2,
            _ => _corte
        };
    }

    /// <summary>
    /// Clamps VanoActivo into the span list. With no spans, Count − 1 is −1 and the result is 0.
    /// </summary>
    int VanoSeccion(BeamPreviewData d) =>
        Math.Max(0, Math.Min(VanoActivo, VanosDe(d).Count - 1));

    /// <summary>Abscisa en pies del corte: a media luz para el centro; en un
    /// apoyo, a la mitad del refuerzo de ese extremo dentro de la sección o, si
    /// no lo hay, a un décimo de la luz desde el apoyo.</summary>
    double XCorte(BeamPreviewData d, int v)
    {
        BeamSpanSection sec = SeccionDe(d, v);
        (double ini, double fin) = VanosDe(d)[v];
        double luz = fin - ini;
        if (_corte == 1) return (ini + fin) / 2;
        BeamRunKind extremo = _corte == 0 ? BeamRunKind.TopAddLeft : BeamRunKind.TopAddRight;
        // Only the first non-removed run of this span at the matching end is used.
        BeamBarRun? t = d.Tramos.FirstOrDefault(r =>
            r.Vano == v && r.Clase == extremo && !r.Quitada);
        if (t != null)
        {
            // The cut is placed in the overlap of the run and the section. Example: a run from 0
            // to 3 ft and a section from 1 to 5 ft overlap from 1 to 3 ft, so the cut is at 2 ft.
            double des = Math.Max(t.Desde, sec.Desde);
            double has = Math.Min(t.Hasta, sec.Hasta);
            if (has > des) return (des + has) / 2;
        }
        // Example: for a span from 10 to 20 ft with no usable run, the left cut is at 11 ft and
        // the right cut at 19 ft.
        return _corte == 0 ? ini + 0.1 * luz : fin - 0.1 * luz;
    }

    /// <summary>Una corrida que la sección corta: la del vano activo o una
    /// común a todos, que cubra la abscisa del corte.</summary>
    static bool VisibleEnCorte(BeamBarRun t, int v, double x) =>
        (t.Vano < 0 || t.Vano == v) && x >= t.Desde - 1e-6 && x <= t.Hasta + 1e-6;

    /// <summary>Diámetro que pinta y que mide una grapa: su propio valor o,
    /// dejado en blanco, el del estribo.</summary>
    double DiametroGrapa(BeamPreviewData d, BeamTieDef g) =>
        !string.IsNullOrWhiteSpace(g.Diametro) && DiametrosFt.TryGetValue(g.Diametro, out double ft)
            ? ft : d.EstriboDiametroFt;

    /// <summary>Lateral, altura en pies y radio de cada barra que la grapa liga
    /// en este corte; null si alguna falta o cae fuera del corte, si la grapa
    /// no es de este vano o si liga menos de dos barras.</summary>
    List<(double Lat, double Alt, double R)>? PuntosGrapa(
        BeamPreviewData d, BeamTieDef g, int v, double x)
    {
        if (!g.TodosLosTramos && g.Vano != v) return null;
        var pts = new List<(double, double, double)>();
        foreach (BeamBarRefDef r in g.Barras)
        {
            // Any reference to another span, a missing or removed run, a run the cut misses, or an
            // index out of range hides the whole tie rather than drawing part of it.
            if (r.Vano >= 0 && r.Vano != v) return null;
            int tramo = IndiceDe(d, r.Clase, r.Vano);
            if (tramo < 0) return null;
            BeamBarRun t = d.Tramos[tramo];
            if (t.Quitada || !VisibleEnCorte(t, v, x)) return null;
            List<BeamBarPos> barras = BarrasDe(d, t);
            if (r.Indice < 0 || r.Indice >= barras.Count) return null;
            // The height is the run's height at the cut plus the bar's Dz offset. R is half the
            // run's diameter, in feet.
            pts.Add((barras[r.Indice].Lat, AlturaEn(t, x) + barras[r.Indice].Dz,
                t.DiametroFt / 2));
        }
        // A tie that references fewer than two bars yields null and is not drawn.
        return pts.Count >= 2 ? pts : null;
    }

    /// <summary>Dibuja la sección del vano activo en el corte: hormigón,
    /// recubrimiento, estribo, grapas, barras con su rótulo, cota, lectura del
    /// movimiento, banda de selección y fantasma de la barra nueva.</summary>
    void RenderSeccion(DrawingContext dc, BeamPreviewData d)
    {
        int v = VanoSeccion(d);
        BeamSpanSection sec = SeccionDe(d, v);
        double ancho = sec.Ancho;
        double alto = sec.Arriba - sec.Abajo;
        double x = XCorte(d, v);

        // La primera vez encaja la sección en el área, con sitio para los rótulos.
        if (!_ajustado)
        {
            // The flag is set first and the fit runs only once, so later values of _scale and
            // _origen are not overwritten by repaints.
            _ajustado = true;
            // Example: a 650 × 510 area and a section 1 ft wide by 2 ft high give min(400, 200) =
            // 200 px per foot. A non-positive result, as on a tiny control, falls back to 1.
            double s = Math.Min((ActualWidth - 250) / ancho, (ActualHeight - 110) / alto);
            _scale = _scaleY = s > 0 ? s : 1;
            // The scaled mid-height (Abajo + alto / 2) is added to the vertical origin so that the
            // section, not the zero level, is centered, 8 px below the middle.
            _origen = new Point(ActualWidth / 2, ActualHeight / 2 + 8 + (sec.Abajo + alto / 2) * _scaleY);
        }

        Point arribaIzq = APantalla(-ancho / 2, sec.Arriba);
        Point abajoDer = APantalla(ancho / 2, sec.Abajo);
        dc.DrawRectangle(ConcreteGradient, new Pen(ConcreteEdge, 1.6), new Rect(arribaIzq, abajoDer));

        // Recubrimiento, a trazos.
        double rec = d.CoverFt;
        double est = d.EstriboDiametroFt;
        var trazos = new Pen(SutilBrush, 0.7) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
        dc.DrawRectangle(null, trazos, new Rect(
            APantalla(-ancho / 2 + rec, sec.Arriba - rec),
            APantalla(ancho / 2 - rec, sec.Abajo + rec)));

        // Estribo cerrado sobre el eje de su barra.
        double grosor = Math.Max(1.5, est * _scale);
        // The stirrup axis is inset by the cover plus half its diameter, so its outer face lies on
        // the cover line.
        var estribo = new Rect(
            APantalla(-ancho / 2 + rec + est / 2, sec.Arriba - rec - est / 2),
            APantalla(ancho / 2 - rec - est / 2, sec.Abajo + rec + est / 2));
        // The corner radius is twice the stirrup diameter, with a minimum of 2 px.
        double radio = Math.Max(2, 2 * est * _scale);
        Color tono = AceroRealista.Tono(StirrupBrush, 0.32);
        AceroRealista.Tubo(dc, new RectangleGeometry(estribo, radio, radio), grosor, tono);
        GanchosEstribo(dc, grosor, tono, estribo.TopLeft, radio, Math.Max(8, 6 * est * _scale));

        // Ties are drawn before the bars, so the bars paint over them.
        for (int i = 0; i < d.Grapas.Count; i++) DibujarGrapa(dc, d, i, v, x);

        // Rótulos: las corridas comunes a la derecha, las del vano a la izquierda.
        var comunes = new List<(double, FormattedText)>();
        var delVano = new List<(double, FormattedText)>();
        for (int i = 0; i < d.Tramos.Count; i++)
        {
            BeamBarRun t = d.Tramos[i];
            if (!VisibleEnCorte(t, v, x)) continue;
            List<BeamBarPos> barras = BarrasDe(d, t);
            Brush pincel = PincelDe(t);
            // A radius of at least 3 px keeps thin bars visible.
            double r = Math.Max(3, t.DiametroFt / 2 * _scale);
            double sumaY = 0;
            for (int k = 0; k < barras.Count; k++)
            {
                Point c = APantalla(barras[k].Lat, AlturaEn(t, x) + barras[k].Dz);
                sumaY += c.Y;
                // Removed runs are shown only as dashed outlines with no selection ring. Their
                // label is still added, in the muted brush.
                if (t.Quitada)
                {
                    dc.DrawEllipse(null, new Pen(StirrupOffBrush, 1.2) { DashStyle = DashStyles.Dash }, c, r, r);
                    continue;
                }
                // Selected bars get a filled halo. The hover ring appears only on joining canvases
                // and only for bars that are not selected.
                if (_selBarras.Contains((i, k)))
                    dc.DrawEllipse(HaloBrush, new Pen(SeleccionBrush, 1.8), c, r + 5, r + 5);
                else if (PermitirUniones && _sobre == (i, k))
                    dc.DrawEllipse(null, new Pen(SeleccionBrush, 1.2), c, r + 4, r + 4);
                Acero(dc, pincel, c, r);
            }
            // Runs with no bars get no label. Each label is aligned with the average screen Y of
            // its run's bars.
            if (barras.Count == 0) continue;
            FormattedText rotulo = Formato(string.Format("{0} Ø {1}", barras.Count, t.Tipo), 10.5,
                t.Quitada ? SutilBrush : TextBrush, false);
            (t.Vano < 0 ? comunes : delVano).Add((sumaY / barras.Count, rotulo));
        }
        // Labels of shared runs go to the right of the section and labels of span runs go to the
        // left, each offset by UmbralUnionPx.
        PonerEtiquetas(dc, comunes, abajoDer.X + UmbralUnionPx, true);
        PonerEtiquetas(dc, delVano, arribaIzq.X - UmbralUnionPx, false);
        Cota(dc, arribaIzq.X, abajoDer.X, abajoDer.Y + 22, Metros(ancho) + " × " + Metros(alto));
        LecturaMovimiento(dc, d, sec, x);
        if (_bandeando)
            dc.DrawRectangle(BandaFondo, new Pen(SeleccionBrush, 1) { DashStyle = DashStyles.Dash },
                new Rect(_inicioSec, _puntoSec));
        // The ghost appears only with the bar tool, outside a move, while the pointer is over the
        // canvas and not over an existing bar.
        if (PermitirUniones && Herramienta == BeamSectionTool.Barra && !_moviendo && IsMouseOver && !_sobre.HasValue)
            FantasmaBarra(dc, d, sec, _puntoSec);
        Encabezado(dc, v);
    }

    /// <summary>Las dos patas del estribo, en diagonal desde su esquina.</summary>
    static void GanchosEstribo(DrawingContext dc, double grosor, Color tono, Point esquina, double radio, double largo)
    {
        // The unit diagonal points right and down in screen space.
        var diagonal = new Vector(1, 1);
        diagonal.Normalize();
        // Each leg starts just past the corner rounding: one along the top edge and one along the
        // left edge.
        Point a = esquina + new Vector(radio * 1.1, 0);
        Point b = esquina + new Vector(0, radio * 1.1);
        AceroRealista.Barra(dc, a, a + diagonal * largo, grosor, tono, false);
        AceroRealista.Barra(dc, b, b + diagonal * largo, grosor, tono, false);
    }

    /// <summary>Dibuja una grapa en el corte: cerrada como un estribo alrededor
    /// de sus barras, o recta entre las dos primeras con sus ganchos.</summary>
    void DibujarGrapa(DrawingContext dc, BeamPreviewData d, int indice, int v, double x)
    {
        BeamTieDef g = d.Grapas[indice];
        List<(double Lat, double Alt, double R)>? pts = PuntosGrapa(d, g, v, x);
        if (pts == null) return;
        Color tono = AceroRealista.Tono(TieVisuals.BrushOf(g.Tipo), 0.32);
        double diametro = DiametroGrapa(d, g);
        double grosor = Math.Max(1.4, diametro * _scale);
        bool seleccionada = indice == _selGrapa;
        double largo = Math.Max(7, 6 * diametro * _scale);

        if (g.Tipo == TieType.ClosedStirrup)
        {
            Rect caja = RectGrapa(pts, diametro);
            double radio = Math.Max(2, 2 * diametro * _scale);
            // The halo is 6 px wider than the steel and drawn first, so it shows as an outline
            // around it.
            if (seleccionada) dc.DrawRoundedRectangle(null, Lapiz(HaloBrush, grosor + 6), caja, radio, radio);
            AceroRealista.Tubo(dc, new RectangleGeometry(caja, radio, radio), grosor, tono);
            GanchosEstribo(dc, grosor, tono, caja.TopLeft, radio, largo);
            return;
        }

        // Straight ties use only the first two points; any further points are ignored.
        Point a = APantalla(pts[0].Lat, pts[0].Alt);
        Point b = APantalla(pts[1].Lat, pts[1].Alt);
        if (seleccionada) dc.DrawLine(Lapiz(HaloBrush, grosor + 6), a, b);
        AceroRealista.Barra(dc, a, b, grosor, tono, false);
        Vector eje = b - a;
        // Below 1 px the direction is not meaningful, so the hooks are skipped.
        if (eje.Length < 1) return;
        eje.Normalize();
        var normal = new Vector(-eje.Y, eje.X);
        // 135° en el extremo que lo lleva, 90° en el otro.
        Vector ganchoA = g.Tipo != TieType.Tie90_90 ? eje + normal : normal;
        // Example: Tie135_90 gives end A the direction eje + normal (135°) and end B −normal
        // (90°). Tie90_90 gives opposite plain normals at the two ends.
        Vector ganchoB = g.Tipo == TieType.Tie135_135 ? -eje - normal : -normal;
        ganchoA.Normalize();
        ganchoB.Normalize();
        AceroRealista.Barra(dc, a, a + ganchoA * largo, grosor, tono, false);
        AceroRealista.Barra(dc, b, b + ganchoB * largo, grosor, tono, false);
    }

    /// <summary>Rectángulo en pantalla de una grapa cerrada: abarca sus barras
    /// con el mayor radio de ellas más medio diámetro de la grapa.</summary>
    Rect RectGrapa(List<(double Lat, double Alt, double R)> pts, double diametroGrapa)
    {
        // Example: bar radii of 0.04 and 0.05 ft with a 0.03 ft tie give a margin of 0.065 ft
        // around the outermost bar centres.
        double margen = pts.Max(q => q.R) + diametroGrapa / 2;
        return new Rect(
            APantalla(pts.Min(q => q.Lat) - margen, pts.Max(q => q.Alt) + margen),
            APantalla(pts.Max(q => q.Lat) + margen, pts.Min(q => q.Alt) - margen));
    }

    static void Acero(DrawingContext dc, Brush pincel, Point centro, double radio) =>
        AceroRealista.Seccion(dc, centro, radio, AceroRealista.Tono(pincel, 0.32));

    /// <summary>Apila los rótulos de arriba abajo junto a su altura, sin que se
    /// solapen.</summary>
    static void PonerEtiquetas(DrawingContext dc, List<(double Y, FormattedText Texto)> lista, double x, bool aLaDerecha)
    {
        double ultimo = double.MinValue;
        foreach ((double y, FormattedText texto) in lista.OrderBy(e => e.Y))
        {
            // Each label is centered on its Y unless that would overlap the label above, in which
            // case it goes 2 px below it. Example: two 12 px labels at Y 100 and 105 get tops at
            // 94 and 108.
            double arriba = Math.Max(y - texto.Height / 2, ultimo + 2);
            // Left-side labels are right-aligned to x.
            dc.DrawText(texto, new Point(aLaDerecha ? x : x - texto.Width, arriba));
            ultimo = arriba + texto.Height;
        }
    }

    /// <summary>Mientras se mueve una barra, sus distancias en mm al borde
    /// izquierdo y al fondo de la sección.</summary>
    void LecturaMovimiento(DrawingContext dc, BeamPreviewData d, BeamSpanSection sec, double x)
    {
        // The readout appears only once the bar has actually moved during a move, and it measures
        // the first selected bar.
        if (!(_moviendo && _movidoSec) || _selBarras.Count == 0) return;
        (int tramo, int barra) = _selBarras[0];
        // These bounds checks skip the readout when the stored pair does not fit the current data.
        if (tramo >= d.Tramos.Count) return;
        BeamBarRun t = d.Tramos[tramo];
        List<BeamBarPos> barras = BarrasDe(d, t);
        if (barra >= barras.Count) return;
        double lat = barras[barra].Lat;
        double alt = AlturaEn(t, x) + barras[barra].Dz;
        Point p = APantalla(lat, alt);
        Point borde = APantalla(-sec.Ancho / 2, alt);
        Point fondo = APantalla(lat, sec.Abajo);
        var trazos = new Pen(SeleccionBrush, 0.9) { DashStyle = DashStyles.Dash };
        dc.DrawLine(trazos, borde, p);
        dc.DrawLine(trazos, p, fondo);
        // Feet are converted to mm with 304.8. Example: lat −0.5 ft in a section 2 ft wide gives
        // (−0.5 + 1) × 304.8 ≈ 152 mm from the left edge.
        Rotulito(dc, ((lat + sec.Ancho / 2) * 304.8).ToString("0", CultureInfo.InvariantCulture),
            new Point((borde.X + p.X) / 2, p.Y - HitPx));
        Rotulito(dc, ((alt - sec.Abajo) * 304.8).ToString("0", CultureInfo.InvariantCulture),
            new Point(p.X + UmbralUnionPx, (p.Y + fondo.Y) / 2));
    }

    /// <summary>Texto pequeño en una caja blanca redondeada, centrada en el punto.</summary>
    void Rotulito(DrawingContext dc, string texto, Point centro)
    {
        FormattedText ft = Formato(texto, 9.5, SeleccionBrush, true);
        var caja = new Rect(centro.X - ft.Width / 2 - 4, centro.Y - ft.Height / 2 - 1, ft.Width + 8, ft.Height + 2);
        dc.DrawRoundedRectangle(Brushes.White, new Pen(SeleccionBrush, 0.8), caja, 4, 4);
        dc.DrawText(ft, new Point(caja.X + 4, caja.Y + 1));
    }

    /// <summary>Fantasma de la barra nueva: círculo punteado con una cruz donde
    /// caería.</summary>
    void FantasmaBarra(DrawingContext dc, BeamPreviewData d, BeamSpanSection sec, Point p)
    {
        (double lat, double alt, BeamBarRun? destino) = DestinoBarraNueva(d, sec, p);
        // Without a target run, the size comes from DiametroNuevo.
        double diametro = destino?.DiametroFt ?? DiametroDe(d, DiametroNuevo);
        Point c = APantalla(lat, alt);
        double r = Math.Max(3, diametro / 2 * _scale);
        dc.DrawEllipse(FantasmaBrush, new Pen(SeleccionBrush, 1.2) { DashStyle = DashStyles.Dash }, c, r, r);
        dc.DrawLine(new Pen(SeleccionBrush, 1.2), c + new Vector(-r - 4, 0), c + new Vector(r + 4, 0));
        dc.DrawLine(new Pen(SeleccionBrush, 1.2), c + new Vector(0, -r - 4), c + new Vector(0, r + 4));
    }

    /// <summary>Diámetro en pies del tipo dado; si no está en la tabla, el de la
    /// primera corrida de la viga, o 0.04 pie si no hay ninguna.</summary>
    double DiametroDe(BeamPreviewData d, string tipo) =>
        DiametrosFt.TryGetValue(tipo, out double ft)
            ? ft
            : d.Tramos.FirstOrDefault()?.DiametroFt ?? 0.04;
}
