/*
 * Handles input and layout for the beam elevation control, and holds the geometry helpers that its
 * drawing and editing share. Mouse moves and releases branch first on orbit or pan state, then on
 * the view mode (Section, Iso, Elevation). In the elevation view they then branch on which drag
 * the press started: map, hook, lap or bar end. Model coordinates in feet map to pixels through
 * _origen, _scale and _scaleY with Y flipped, while the Iso view keeps its own _pan3D and _zoom3D.
 * The only visual child is the hook-length editor box built by CrearEditor, and finished hook or
 * bar-end edits raise TramosCambiados.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Alzado dibujado de la viga: barras por tramo, ganchos y empalmes, editables con ratón y teclado.
    /// </summary>
    public sealed partial class BeamElevationCanvas : FrameworkElement
    {
        /// <summary>
        /// Orbit and pan take priority and return early; otherwise the move is routed by view mode
        /// and then by whatever drag state the mouse press left behind.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var d = Data;
            if (d is null) return;
            var p = e.GetPosition(this);

            if (_orbitando)
            {
                // Each pixel of motion turns or tilts the view by 0.01 rad, and the tilt is
                // clamped to ±1.45 rad so it stays short of looking straight up or down.
                _giro += (p.X - _ultimoRaton.X) * 0.010;
                _inclinacion = Math.Max(-1.45, Math.Min(1.45, _inclinacion + (p.Y - _ultimoRaton.Y) * 0.010));
                _ultimoRaton = p;
                InvalidateVisual();
                return;
            }
            if (_paneando)
            {
                var d2 = p - _ultimoRaton;
                // Iso and the 2D views keep separate offsets, so panning one never shifts the
                // framing of the other.
                if (Modo == BeamViewMode.Iso) _pan3D += d2;
                else _origen += d2;
                _ultimoRaton = p;
                InvalidateVisual();
                return;
            }

            switch (Modo)
            {
                case BeamViewMode.Section: SeccionMover(d, p); return;
                case BeamViewMode.Iso: Cursor = Cursors.ScrollAll; return;
            }
            // Only one drag is active at a time and they are checked in this order; when none is
            // active the move only updates the hover cursor.
            if (_arrastrandoMapa) CentrarEnMapa(d, p);
            else if (_ganchoArrastrado is not null) ArrastrarGancho(d, p);
            else if (_trasArr is not null) ArrastrarTraslape(d, p);
            else if (_tramoActivo >= 0 && _tramoActivo < d.Tramos.Count) MoverArrastre(d, p);
            else Cursor = CursorAlzado(d, p);
        }

        /// <summary>
        /// Releases capture and ends pan and orbit, then finishes whichever gesture the press
        /// began, so every drag flag is cleared before the next press.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // When the pointer is over the editor box and this control holds no capture, the
            // release belongs to the editor and no state is touched.
            if (_editorCaja.IsMouseOver && !IsMouseCaptured) return;
            ReleaseMouseCapture();
            var d = Data;
            var p = e.GetPosition(this);
            // The pan flag is read before it is reset, so that in Section view the end of a pan is
            // not also taken as a click.
            bool pan = _paneando;
            _paneando = false;
            _orbitando = false;
            if (d is null) return;

            if (Modo == BeamViewMode.Section)
            {
                if (!pan) SeccionArriba(d, p, e.ChangedButton);
                return;
            }
            if (Modo != BeamViewMode.Elevation) return;

            if (_arrastrandoMapa) { _arrastrandoMapa = false; return; }
            if (_ganchoArrastrado is not null) { SoltarGancho(); return; }
            if (_trasArr is not null) { SoltarTraslape(); return; }
            // The flags are copied before they are cleared, and uniendoDesde keeps the end where
            // the join started for SoltarUnion.
            bool estiro = _tramoActivo >= 0 && _movido;
            bool union = _uniendo && _tramoActivo >= 0;
            // A cycle of the selection happens only when the press neither moved nor started a
            // join.
            bool ciclar = _ciclar && !_movido && !_uniendo;
            var uniendoDesde = (_tramoActivo, _extremoFinal);
            _tramoActivo = -1; _movido = false; _uniendo = false; _ciclar = false;
            if (union) { SoltarUnion(d, uniendoDesde, p); return; }
            if (ciclar) CiclarSeleccion(d, p);
            // TramosCambiados is raised only when a bar end was actually dragged, not on a plain click.
            if (estiro) TramosCambiados?.Invoke(this, EventArgs.Empty);
            // The context menu opens only on a right-button release and only when joins or laps
            // are allowed.
            if (e.ChangedButton == MouseButton.Right && (PermitirUniones || PermitirTraslapes)) MenuContextual(d, p);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch zooms in or out by a factor of 1.12, so one notch in followed by one
            // out returns to the same scale.
            double f = e.Delta > 0 ? 1.12 : 1 / 1.12;
            var p = e.GetPosition(this);
            if (Modo == BeamViewMode.Iso)
            {
                // Zoom 3D: el punto bajo el cursor queda quieto.
                var c = new Point(ActualWidth / 2, ActualHeight / 2);
                // rel is the cursor offset from centre and pan in unzoomed units. For example,
                // with centre (400,300), cursor (500,300), pan 0 and zoom 1, rel is (100,0); at
                // zoom 1.12 the pan becomes (−12,0), and 400−12+112 puts the point back at 500.
                var rel = (p - c - _pan3D) / _zoom3D;
                // The Iso zoom is kept between 0.05 and 400.
                _zoom3D = Math.Max(0.05, Math.Min(400, _zoom3D * f));
                _pan3D = (p - c) - rel * _zoom3D;
                InvalidateVisual();
                return;
            }
            // mx and my are the model coordinates under the cursor. After both scales grow by the
            // same factor, the origin is moved so that APantalla(mx,my) lands on p again.
            double mx = (p.X - _origen.X) / _scale, my = (_origen.Y - p.Y) / _scaleY;
            _scale *= f; _scaleY *= f;
            _origen = new Point(p.X - mx * _scale, p.Y + my * _scaleY);
            InvalidateVisual();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys are ignored while the hook editor has focus, so typing a length never moves
            // bars. The Section and lap handlers go first and end processing when they return
            // true.
            if (_editorCaja.IsKeyboardFocusWithin) return;
            var d = Data;
            if (Modo == BeamViewMode.Section && d is not null && PermitirUniones && TeclaSeccion(d, e)) return;
            if (Modo == BeamViewMode.Elevation && d is not null && PermitirTraslapes && TeclaTraslape(d, e)) return;
            // Escape clears both the end selection and the bar selection. It is marked handled
            // only if something was selected, so otherwise it passes on.
            if (e.Key == Key.Escape)
            {
                if (_seleccion is null && _barraSel < 0) return;
                _seleccion = null; _barraSel = -1; InvalidateVisual();
                e.Handled = true;
                return;
            }
            if (d is not null && PermitirUniones && Modo == BeamViewMode.Elevation) TeclaAlzado(d, e);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            _ajustado = false;
            InvalidateVisual();
        }

        /// <summary>
        /// The editor box was added with AddVisualChild, and it must be reported here as the single
        /// child for WPF to render it and route input to it.
        /// </summary>
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return _editorCaja;
        }
        protected override Size MeasureOverride(Size availableSize)
        {
            // The box is measured with unlimited space so that its desired size is its natural
            // size, which ArrangeOverride then uses.
            _editorCaja.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return base.MeasureOverride(availableSize);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // On every arrange the box is placed at the point PosicionEditor gives for the final
            // size.
            _editorCaja.Arrange(new Rect(PosicionEditor(finalSize), _editorCaja.DesiredSize));
            return finalSize;
        }

        /// <summary>Sección transversal que gobierna un vano dado (la de toda la viga si no hay secciones).</summary>
        internal static BeamSpanSection SeccionDe(BeamPreviewData d, int vano)
            => d.Secciones.Count == 0
                ? new BeamSpanSection { Desde = 0, Hasta = d.Largo, Ancho = d.Ancho, Abajo = 0, Arriba = d.Canto }
                : d.Secciones[Math.Max(0, Math.Min(vano, d.Secciones.Count - 1))];

        /// <summary>
        /// Returns the first section whose span holds x, within 1e-6, so at a shared boundary the
        /// earlier section wins. An x before the first section gets the first one, and any other x
        /// outside every span, gaps included, gets the last one.
        /// </summary>
        private static BeamSpanSection SeccionEnX(BeamPreviewData d, double x)
        {
            if (d.Secciones.Count == 0) return SeccionDe(d, 0);
            foreach (var s in d.Secciones)
                if (x >= s.Desde - 1e-6 && x <= s.Hasta + 1e-6) return s;
            return x < d.Secciones[0].Desde ? d.Secciones[0] : d.Secciones[^1];
        }

        /// <summary>
        /// A run with zero or one part is treated as a single segment with the run's own span and
        /// height; otherwise each part gives its own span and height.
        /// </summary>
        private static List<(double desde, double hasta, double cota)> PartesDe(BeamBarRun t)
            => t.Partes.Count <= 1
                ? new List<(double, double, double)> { (t.Desde, t.Hasta, t.Altura) }
                : t.Partes.Select(p => (p.Desde, p.Hasta, p.Altura)).ToList();

        /// <summary>Cota de la barra en la abscisa X (varía entre sus partes).</summary>
        private static double AlturaEn(BeamBarRun t, double x)
        {
            // The parts are searched with the same tolerance and fallback rule that SeccionEnX
            // uses for sections.
            if (t.Partes.Count <= 1) return t.Altura;
            foreach (var p in t.Partes)
                if (x >= p.Desde - 1e-6 && x <= p.Hasta + 1e-6) return p.Altura;
            return x < t.Partes[0].Desde ? t.Partes[0].Altura : t.Partes[^1].Altura;
        }

        /// <summary>Cota de uno de los extremos de la barra.</summary>
        private static double AlturaExtremo(BeamBarRun t, bool fin)
            => t.Partes.Count <= 1 ? t.Altura : fin ? t.Partes[^1].Altura : t.Partes[0].Altura;

        /// <summary>
        /// Gives +1 for top kinds, −1 for bottom kinds and 0 for any other kind, such as Side.
        /// </summary>
        private static int Lado(BeamBarRun t) => t.Clase switch
        {
            BeamRunKind.TopMain or BeamRunKind.TopAddLeft or BeamRunKind.TopAddRight => 1,
            BeamRunKind.BotMain or BeamRunKind.BotAdd => -1,
            _ => 0,
        };

        /// <summary>
        /// Side bars use SideBrush, main top and bottom bars use MainBrush, and every other kind
        /// uses AddBrush.
        /// </summary>
        private Brush PincelDe(BeamBarRun t) => t.Clase == BeamRunKind.Side ? SideBrush
            : t.Clase is BeamRunKind.TopMain or BeamRunKind.BotMain ? MainBrush : AddBrush;

        /// <summary>Posiciones transversales de las barras del tramo: las guardadas o, si no hay, repartidas entre los paramentos.</summary>
        internal List<BeamBarPos> BarrasDe(BeamPreviewData d, BeamBarRun t)
        {
            // A run that is marked Editada returns its stored list even when it is empty, so bars
            // deleted by the user are never regenerated. Generated positions are returned without
            // being stored.
            if (t.Barras.Count > 0 || t.Editada) return t.Barras;
            var s = SeccionDe(d, Math.Max(0, t.Vano));
            // Bar centres sit inside the cover, the stirrup and half a bar. For example, width 1.0
            // ft, cover 0.1, stirrup 0.03 and bar 0.06 give 0.5−0.1−0.03−0.03 = 0.34 ft.
            double semiBase = s.Ancho / 2 - d.CoverFt - d.EstriboDiametroFt - t.DiametroFt / 2;
            return Posiciones(t.Cuantas, semiBase).Select(x => new BeamBarPos { Lat = x }).ToList();
        }

        /// <summary>
        /// Copies the generated positions into t.Barras so that later edits change a stored list;
        /// it does nothing when positions are already stored or the run is Editada.
        /// </summary>
        private void Materializar(BeamPreviewData d, BeamBarRun t)
        {
            if (t.Barras.Count > 0 || t.Editada) return;
            t.Barras.AddRange(BarrasDe(d, t));
        }

        /// <summary>n posiciones repartidas por igual entre −semiancho y +semiancho; una sola va al centro.</summary>
        private static IEnumerable<double> Posiciones(int n, double semiancho)
        {
            if (n <= 0) yield break;
            if (n == 1) { yield return 0; yield break; }
            // A negative half-width is clamped to 0, which stacks every bar at the centre. For
            // example, n=3 with s=0.34 yields −0.34, 0 and 0.34.
            double s = Math.Max(0, semiancho);
            for (int k = 0; k < n; k++)
                yield return -s + 2 * s * k / (n - 1);
        }

        /// <summary>
        /// Returns the index of the first run with that kind and span, or −1 when there is none.
        /// </summary>
        private static int IndiceDe(BeamPreviewData d, BeamRunKind clase, int vano)
            => d.Tramos.FindIndex(t => t.Clase == clase && t.Vano == vano);

        /// <summary>Enlaces cuyos dos tramos existen, son distintos y no están quitados.</summary>
        private static IEnumerable<(BeamBarLink l, int ia, int ib)> EnlacesVisibles(BeamPreviewData d)
        {
            foreach (var l in d.Enlaces)
            {
                // A link is skipped when either run is missing, when both ends resolve to the same
                // run, or when either run is Quitada.
                int ia = IndiceDe(d, l.ClaseA, l.VanoA), ib = IndiceDe(d, l.ClaseB, l.VanoB);
                if (ia < 0 || ib < 0 || ia == ib || d.Tramos[ia].Quitada || d.Tramos[ib].Quitada) continue;
                yield return (l, ia, ib);
            }
        }

        /// <summary>Enlace que toca ese extremo de ese tramo (null si está libre).</summary>
        private static BeamBarLink EnlaceDe(BeamPreviewData d, (int run, bool finalExtremo) e)
        {
            // An index out of range gives null; otherwise the result is the first visible link
            // whose Toca matches this run's kind, span and end.
            if (e.run < 0 || e.run >= d.Tramos.Count) return null;
            var t = d.Tramos[e.run];
            foreach (var v in EnlacesVisibles(d))
                if (v.l.Toca(t.Clase, t.Vano, e.finalExtremo)) return v.l;
            return null;
        }

        /// <summary>
        /// Screen Y grows downward while model height grows upward, hence the minus sign; AModeloX
        /// inverts only the X mapping.
        /// </summary>
        private Point APantalla(double x, double y) => new(_origen.X + x * _scale, _origen.Y - y * _scaleY);
        private double AModeloX(double px) => (px - _origen.X) / _scale;

        private FormattedText Formato(string texto, double tamano, Brush pincel, bool negrita = false)
            => new(texto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                   new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                                negrita ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                   tamano, pincel);

        /// <summary>
        /// Converts feet to metres at 304.8 mm per foot with two decimals, so 10 ft becomes "3.05
        /// m".
        /// </summary>
        private static string Metros(double ft)
            => (ft * 304.8 / 1000).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " m";

        private static Pen Lapiz(Brush pincel, double grosor)
            => new Pen(pincel, grosor) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };

        private static SolidColorBrush Solido(byte r, byte g, byte b, byte a = 255)
        {
            // Frozen brushes cannot be modified, which lets WPF share them without tracking
            // changes.
            var c = new SolidColorBrush(Color.FromArgb(a, r, g, b)); c.Freeze(); return c;
        }

        private static Brush Gradiente(Color arriba, Color abajo)
        {
            // An angle of 90° makes the gradient vertical, running from arriba at the top to abajo
            // at the bottom.
            var g = new LinearGradientBrush(arriba, abajo, 90); g.Freeze(); return g;
        }

        private static double DistanciaSegmento(Point p, Point a, Point b)
        {
            var ab = b - a;
            // p is projected onto ab and t is clamped to [0,1], so the nearest point stays on the
            // segment; a degenerate segment measures from a. For example, a=(0,0), b=(10,0) and
            // p=(15,3) give t=1 and a distance of √34 ≈ 5.83.
            double t = ab.LengthSquared < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (p - a) * ab / ab.LengthSquared));
            return (p - (a + ab * t)).Length;
        }

        /// <summary>Cambio de diámetro de un tramo, con su motivo.</summary>
        public event Action<BeamBarRun, string> DiametroCambiado;

        /// <summary>
        /// Builds the editor box once. It has to exist before layout or rendering, because
        /// GetVisualChild and ArrangeOverride use _editorCaja directly.
        /// </summary>
        private void CrearEditor()
        {
            _editor = new TextBox
            {
                Width = 54,
                FontSize = 12,
                Padding = new Thickness(2, 1, 2, 1),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            _editor.PreviewKeyDown += EditorTecla;
            _editor.TextChanged += (_, _) =>
            {
                // Every valid keystroke changes the hook live. Text set through PonerTexto is
                // skipped by the flag, and unparsable text leaves the hook unchanged.
                if (_textoPorCodigo || _ganchoEditado is null) return;
                if (LeerMm(_editor.Text) is not double mm) return;
                _ganchoEditado.LargoMm = mm;
                InvalidateVisual();
            };
            _editor.LostKeyboardFocus += (_, _) => ConfirmarEditor(false);

            var etq = new StackPanel { Orientation = Orientation.Horizontal };
            etq.Children.Add(Etiqueta(Lang.Get("Beam_HookLength"), new Thickness(7, 0, 2, 0)));
            etq.Children.Add(_editor);
            etq.Children.Add(Etiqueta("mm", new Thickness(1, 0, 7, 0)));

            // The box starts collapsed and stays hidden until a hook edit opens it.
            _editorCaja = new Border
            {
                Child = etq,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = SeleccionBrush,
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0, 2, 0, 2),
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 1.5, Opacity = 0.22 },
            };
            AddVisualChild(_editorCaja);
        }

        private static TextBlock Etiqueta(string texto, Thickness margen)
            => new() { Text = texto, Margin = margen, FontSize = 11, Foreground = SutilBrush, VerticalAlignment = VerticalAlignment.Center };

        /// <summary>Lee mm del editor; null si está vacío o no es un número válido.</summary>
        private static double? LeerMm(string texto)
        {
            // A comma is accepted as the decimal separator, and zero or negative values are
            // rejected. Other values are clamped to 10–5000 mm, so "7,5" becomes 10 and "6000"
            // becomes 5000.
            if (string.IsNullOrWhiteSpace(texto)) return null;
            return double.TryParse(texto.Trim().Replace(',', '.'),
                                   System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var mm) && mm > 0
                ? Math.Max(10, Math.Min(5000, mm)) : null;
        }

        private void PonerTexto(double mm)
        {
            // The flag brackets the assignment so the TextChanged handler ignores it. The "0"
            // format rounds the value to whole millimetres.
            _textoPorCodigo = true;
            _editor.Text = mm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            _textoPorCodigo = false;
        }

        /// <summary>
        /// Finds the hook's run by kind and span, returning null if that run no longer exists.
        /// </summary>
        private static BeamBarRun RunDe(BeamPreviewData d, BeamBarHook g)
            => d.Tramos.FirstOrDefault(t => t.Clase == g.Clase && t.Vano == g.Vano);

        /// <summary>El extremo se traslapa con otra barra (la cota la manda la unión, no el gancho).</summary>
        private static bool ExtremoUnido(BeamPreviewData d, BeamBarRun t, bool fin)
            => EnlaceDe(d, (d.Tramos.IndexOf(t), fin)) != null;

        /// <summary>Ganchos que se dibujan: de tramos a la vista, con largo, y solo en extremos libres.</summary>
        private static IEnumerable<(BeamBarHook g, BeamBarRun t)> GanchosVisibles(BeamPreviewData d)
        {
            // Hooks are skipped when their run is missing or Quitada, when their length is zero or
            // negative, or when their end is joined.
            foreach (var g in d.Ganchos)
            {
                var t = RunDe(d, g);
                if (t is null || t.Quitada || g.LargoMm <= 0 || ExtremoUnido(d, t, g.Fin)) continue;
                yield return (g, t);
            }
        }

        /// <summary>Puntos en pantalla del extremo de la barra y del vértice del gancho, hacia arriba o abajo.</summary>
        private (Point extremo, Point vertice) PuntosGancho(BeamBarRun t, BeamBarHook g)
        {
            // The hook stands at the run's start or end, at the height of that end's part. Its
            // length goes from mm to feet through 1/304.8, so 304.8 mm is one foot, and it is
            // placed above or below.
            double x = g.Fin ? t.Hasta : t.Desde;
            double cota = AlturaExtremo(t, g.Fin);
            double largo = g.LargoMm * 0.0032808398950131233;
            return (APantalla(x, cota), APantalla(x, cota + (g.Arriba ? largo : -largo)));
        }

        /// <summary>
        /// The default is twelve bar diameters in mm, rounded to 10 mm, with a minimum of 150. A 16
        /// mm bar gives 192, which rounds to 190; a 10 mm bar gives 120, which becomes 150.
        /// </summary>
        private static double LargoPorDefecto(BeamBarRun t) => Math.Max(150, Math.Round(12 * t.DiametroFt * 304.8 / 10) * 10);
        private void DibujarGanchos(System.Windows.Media.DrawingContext dc, BeamPreviewData d)
        {
            foreach (var (g, t) in GanchosVisibles(d))
            {
                var (extremo, vertice) = PuntosGancho(t, g);
                var pincel = PincelDe(t);
                // The hook leg is drawn like a bar, and its white vertex grip is highlighted while
                // the hook is being edited or dragged.
                Barra(dc, pincel, t.DiametroFt, extremo, vertice);
                bool editando = g == _ganchoEditado || g == _ganchoArrastrado;
                dc.DrawEllipse(System.Windows.Media.Brushes.White, new Pen(editando ? SeleccionBrush : GripBrush, editando ? 2.2 : 1.6), vertice, 4.2, 4.2);
                if (g == _ganchoEditado) continue;   // el editor lo rotula
                var txt = Formato(g.LargoMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture), 9.5, pincel, true);
                // Labels go on the outside of the bar: to the right for end hooks and to the left
                // for start hooks.
                double x = g.Fin ? vertice.X + 8 : vertice.X - 8 - txt.Width;
                dc.DrawText(txt, new Point(x, vertice.Y - txt.Height / 2));
            }
        }

        private BeamBarHook GanchoEn(BeamPreviewData d, Point p)
        {
            // Returns the first visible hook whose vertex lies within HitPx of p.
            foreach (var (g, t) in GanchosVisibles(d))
                if (Cerca(p, PuntosGancho(t, g).vertice)) return g;
            return null;
        }

        /// <summary>
        /// The test uses a square box of half-side HitPx rather than a circle.
        /// </summary>
        private static bool Cerca(Point a, Point b) => Math.Abs(a.X - b.X) <= HitPx && Math.Abs(a.Y - b.Y) <= HitPx;

        /// <summary>Teclado en el alzado: Supr/Retroceso quita el gancho del extremo elegido (o alterna la barra),
        /// Arriba/Abajo pone o reorienta el gancho y Izquierda/Derecha mueve el extremo (Mayús: 10 mm, si no 50 mm).</summary>
        private void TeclaAlzado(BeamPreviewData d, KeyEventArgs e)
        {
            if (e.Key is Key.Back or Key.Delete)
            {
                e.Handled = true;
                // The hooks on the selected end are removed first. Only if none were removed does
                // the key toggle the selected bar through AlternarQuitada, and in both cases the
                // key counts as handled.
                if (_seleccion is { } s && s.Item1 < d.Tramos.Count)
                {
                    var ts = d.Tramos[s.Item1];
                    if (d.Ganchos.RemoveAll(h => h.Clase == ts.Clase && h.Vano == ts.Vano && h.Fin == s.Item2) > 0)
                    {
                        TramosCambiados?.Invoke(this, EventArgs.Empty);
                        InvalidateVisual();
                        return;
                    }
                }
                if (_barraSel >= 0) AlternarQuitada(d, _barraSel);
                return;
            }

            // Every other key needs a valid end selection on a run that is not Quitada.
            if (_seleccion is not { } sel || sel.Item1 < 0 || sel.Item1 >= d.Tramos.Count) return;
            var t = d.Tramos[sel.Item1];
            if (t.Quitada) return;
            switch (e.Key)
            {
                case Key.Up:
                case Key.Down:
                    e.Handled = true;
                    // The key is already marked handled, so Up or Down on a joined end is consumed
                    // without any change.
                    if (ExtremoUnido(d, t, sel.Item2)) return;
                    var gancho = d.Ganchos.FirstOrDefault(h => h.Clase == t.Clase && h.Vano == t.Vano && h.Fin == sel.Item2);
                    // A snapshot is taken before the change, or null when the hook is new, and it
                    // is passed to AbrirEditor together with the hook.
                    var antes = gancho?.Copia();
                    if (gancho is null)
                    {
                        gancho = new BeamBarHook { Clase = t.Clase, Vano = t.Vano, Fin = sel.Item2, LargoMm = LargoPorDefecto(t) };
                        d.Ganchos.Add(gancho);
                    }
                    gancho.Arriba = e.Key == Key.Up;
                    AbrirEditor(gancho, antes);
                    return;
                case Key.Left:
                case Key.Right:
                    break;
                default:
                    return;
            }
            e.Handled = true;
            // The arrow key is consumed even when Arrastrable refuses the move.
            if (!Arrastrable(d, sel)) return;
            // The step is 10 mm with Shift held or 50 mm otherwise, converted to feet.
            double paso = ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 50) * 0.0032808398950131233;
            double x = (sel.Item2 ? t.Hasta : t.Desde) + (e.Key == Key.Right ? paso : -paso);
            MoverExtremo(d, t, sel.Item2, x);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        private bool IniciarArrastreGancho(BeamPreviewData d, Point p)
        {
            BeamBarHook g;
            BeamBarRun t;
            // Returns false when joins are disabled or when no hook vertex lies under p, which
            // leaves the press for other hit tests.
            if (!PermitirUniones || (g = GanchoEn(d, p)) is null || (t = RunDe(d, g)) is null) return false;
            _seleccion = (d.Tramos.IndexOf(t), g.Fin);
            _barraSel = d.Tramos.IndexOf(t);
            _ganchoArrastrado = g;
            _ganchoMovido = false;
            _inicioArrastre = p;
            // Capturing the mouse keeps moves and the release coming here even when the pointer
            // leaves the control.
            CaptureMouse();
            InvalidateVisual();
            return true;
        }

        /// <summary>Arrastre vertical del vértice del gancho: el sentido fija arriba/abajo y la distancia el largo (a 10 mm, mínimo 50 mm).</summary>
        private void ArrastrarGancho(BeamPreviewData d, Point p)
        {
            var g = _ganchoArrastrado;
            var t = RunDe(d, g);
            if (t is null) return;
            // A 3 px dead zone keeps a press without movement as a click, and SoltarGancho turns
            // that click into opening the editor.
            if (!_ganchoMovido && Math.Abs(p.Y - _inicioArrastre.Y) < 3) return;
            var cota = AlturaExtremo(t, g.Fin);
            // dyPie is the signed height of the pointer above the bar end, in feet. At 100 px/ft,
            // a pointer 50 px above gives 0.5 ft, which is 152.4 mm, stored as 150 with Arriba
            // true.
            double dyPie = (APantalla(0, cota).Y - p.Y) / _scaleY;
            g.Arriba = dyPie >= 0;
            g.LargoMm = Math.Max(50, Math.Round(Math.Abs(dyPie) * 304.8 / 10) * 10);
            _ganchoMovido = true;
            InvalidateVisual();
        }

        private void SoltarGancho()
        {
            var g = _ganchoArrastrado;
            _ganchoArrastrado = null;
            if (g is null) return;
            // A drag that moved the hook raises TramosCambiados; a plain click opens the editor on the hook
            // with a copy of its current state.
            if (_ganchoMovido) TramosCambiados?.Invoke(this, EventArgs.Empty); else AbrirEditor(g, g.Copia());
            InvalidateVisual();
        }
    }
}
