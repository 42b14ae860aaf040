/*
 * Draws the beam and edits it with the mouse. Mostrar swaps in new data and keeps the view and the
 * selection when they still fit. OnRender draws the elevation, section or 3D view chosen by Modo.
 * A mouse press goes first to orbit or pan, then to section selection, and in elevation it tests
 * hooks, laps, the minimap, bar ends, bars and stirrups in that order. Bar ends drag within their
 * span, and a mainly vertical drag or a Shift-click becomes a splice between two ends. Edits
 * change the shared BeamPreviewData in place and are announced through TramosCambiados,
 * EstribosCambiados and SeleccionCambiada.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalnoVan.Models;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Dibuja la viga a escala (alzado, sección o 3D) y permite editar tramos, empalmes y estribos con el ratón.
    /// </summary>
    public sealed partial class BeamElevationCanvas : FrameworkElement
    {
        /// <summary>Datos que se están dibujando.</summary>
        public BeamPreviewData Data { get; private set; }
        /// <summary>
        /// Master switch for splicing: when false, PuedeEnlazar always refuses, Shift-click does
        /// not link, a vertical drag stays a normal drag and hooks get no resize cursor.
        /// </summary>
        public bool PermitirUniones { get; set; }

        /// <summary>Se lanza cuando cambian los tramos, sus enlaces o sus ganchos.</summary>
        public event EventHandler TramosCambiados;

        /// <summary>Se lanza al quitar o volver a poner un estribo.</summary>
        public event EventHandler EstribosCambiados;

        /// <summary>Se lanza al cambiar la selección de la sección.</summary>
        public event EventHandler SeleccionCambiada;

        /// <summary>Vista que se dibuja: alzado, sección o 3D.</summary>
        public BeamViewMode Modo { get => _modo; set { _modo = value; _paneando = _orbitando = false; Ajustar(); } }

        /// <summary>Vano activo.</summary>
        public int VanoActivo { get; private set; }

        /// <summary>
        /// Section tool in use; changing it drops the bar and clip selection, so listeners of
        /// SeleccionCambiada are always told.
        /// </summary>
        public BeamSectionTool Herramienta
        {
            get => _herramienta;
            set
            {
                _herramienta = value;
                _selBarras.Clear();
                _selGrapa = -1;
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
            }
        }

        // ----------- Estado de edición de tramos -----------
        private int _barraSel = -1;
        private Rect _mapa = Rect.Empty;
        /// <summary>
        /// Indices into Data.EstribosX that the user has switched off; clicking a stirrup in
        /// elevation toggles its index in or out of this set.
        /// </summary>
        public HashSet<int> RemovedStirrups { get; } = new HashSet<int>();
        private BeamViewMode _modo = BeamViewMode.Elevation;
        public string DiametroNuevo { get; set; } = "";
        public bool GrapaEnTodos { get; set; } = true;
        public IDictionary<string, double> DiametrosFt { get; set; } = new Dictionary<string, double>();

        public Brush ConcreteFill { get; set; } = Solido(236, 236, 241, 255);
        public Brush ConcreteEdge { get; set; } = Solido(142, 142, 147, 255);
        public Brush StirrupBrush { get; set; } = Solido(0, 122, 255, 255);
        public Brush StirrupOffBrush { get; set; } = Solido(199, 199, 204, 255);
        public Brush MainBrush { get; set; } = Solido(27, 81, 208, 255);
        public Brush AddBrush { get; set; } = Solido(196, 30, 30, 255);
        public Brush SideBrush { get; set; } = Solido(14, 138, 126, 255);
        public Brush GripBrush { get; set; } = Solido(232, 138, 26, 255);
        public Brush TextBrush { get; set; } = Solido(60, 60, 67, 255);
        public Brush ColumnFill { get; set; } = Solido(217, 219, 227, 255);

        private double _scale = 1.0;
        private double _scaleY = 1.0;
        private int _tramoActivo = -1;
        public IList<string> TiposBarra { get; set; } = new List<string>();
        private Border _editorCaja = null;
        private TextBox _editor = null;
        private readonly List<(int Tramo, int Indice)> _selBarras = new List<(int Tramo, int Indice)>();
        private int _selGrapa = -1;
        private readonly Rect[] _pildoras = { Rect.Empty, Rect.Empty, Rect.Empty };
        private readonly List<(int, int, double, double)> _origenMov = new List<(int, int, double, double)>();
        private double _giro = -0.55;
        private double _inclinacion = 0.42;
        private double _zoom3D = 1.0;
        private double _s3 = 1.0;

        public BeamElevationCanvas()
        {
            ClipToBounds = true;
            Focusable = true;
            SnapsToDevicePixels = true;
            CrearEditor();
        }

        /// <summary>Muestra unos datos nuevos; con conservarVista se mantiene el encuadre si la viga mide lo mismo.</summary>
        public void Mostrar(BeamPreviewData data, bool conservarVista = false)
        {
            // The previous data is kept so the beam length, depth and run count can be compared
            // before deciding what to reset.
            var anterior = Data;
            CerrarEditor();
            Data = data;
            // A new beam with fewer spans would leave VanoActivo pointing past the end, so it
            // falls back to the first span.
            if (data != null && VanoActivo >= VanosDe(data).Count) VanoActivo = 0;
            // The framing is kept only if both length and depth match within 1e-6; for example, a
            // beam stretched from 12.0 to 12.5 is refit.
            bool mismaVista = conservarVista && anterior != null && data != null
                && Math.Abs(anterior.Largo - data.Largo) < 1e-6 && Math.Abs(anterior.Canto - data.Canto) < 1e-6;
            // Selections are stored as run indices, so they survive only when the run count is
            // also unchanged; otherwise every selection is cleared.
            bool mismosTramos = mismaVista && anterior.Tramos.Count == data.Tramos.Count;
            if (!mismosTramos)
            {
                _seleccion = null;
                _barraSel = -1;
                _selBarras.Clear();
                _selGrapa = -1;
                _trasSel = null;
            }
            if (data != null)
            {
                // Selections that survived are still checked one by one, because a run may now
                // have fewer laps or bars than the stored index expects.
                if (_trasSel.HasValue)
                {
                    var ts = _trasSel.Value;
                    if (ts.Item1 >= data.Tramos.Count || ts.Item2 >= data.Tramos[ts.Item1].Traslapes.Count) _trasSel = null;
                }
                _selBarras.RemoveAll(s => s.Item1 >= data.Tramos.Count || s.Item2 >= BarrasDe(data, data.Tramos[s.Item1]).Count);
                if (_selGrapa >= data.Grapas.Count) _selGrapa = -1;
                if (_barraSel >= data.Tramos.Count) _barraSel = -1;
            }
            // Clearing _ajustado makes the next render fit the whole beam again.
            if (!mismaVista) _ajustado = false;
            InvalidateVisual();
        }

        /// <summary>Vuelve a encuadrar la viga entera.</summary>
        public void Ajustar()
        {
            // Resets both the 2D fit flag and the 3D zoom and pan, so a refit always returns to
            // the full beam whatever the mode.
            _ajustado = false;
            _zoom3D = 1.0;
            _pan3D = default(Vector);
            InvalidateVisual();
        }

        /// <summary>Vanos de la viga; sin vanos, uno solo de punta a punta.</summary>
        internal static IReadOnlyList<(double, double)> VanosDe(BeamPreviewData d)
        {
            List<(double, double)> vanos;
            // With no spans defined, the whole beam counts as one span from 0 to Largo; otherwise
            // the data's own list is returned, not a copy.
            if (d.Vanos.Count <= 0)
            {
                vanos = new List<(double, double)>();
                vanos.Add((0.0, d.Largo));
            }
            else vanos = d.Vanos;
            return vanos;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent rectangle over the whole area makes every pixel hit-testable, so mouse
            // events arrive even where nothing else is drawn.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var d = Data;
            // Nothing is drawn without data or with a non-positive length or depth, which keeps
            // the scale calculations from dividing by zero.
            if (d == null || d.Largo <= 0 || d.Canto <= 0) return;
            switch (Modo)
            {
                case BeamViewMode.Section:
                    RenderSeccion(dc, d);
                    break;
                case BeamViewMode.Iso:
                    Render3D(dc, d);
                    break;
                default:
                    RenderAlzado(dc, d);
                    break;
            }
            if (_ganchoEditado != null) InvalidateArrange();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicks on the inline text editor belong to the editor and must not start a drag or
            // change the selection.
            if (_editorCaja.IsMouseOver) return;
            Focus();
            var d = Data;
            if (d == null) return;
            var p = e.GetPosition(this);
            // In 3D the left button orbits, and in every mode the middle button pans; both capture
            // the mouse so the motion keeps arriving outside the control.
            bool orbitar = Modo == BeamViewMode.Iso && e.ChangedButton == MouseButton.Left;
            if (orbitar || e.ChangedButton == MouseButton.Middle)
            {
                _orbitando = orbitar;
                _paneando = !orbitar;
                _ultimoRaton = p;
                CaptureMouse();
                e.Handled = true;
                return;
            }
            if (e.ChangedButton != MouseButton.Left) return;
            if (Modo == BeamViewMode.Section)
            {
                SeccionAbajo(d, p);
                return;
            }
            if (Modo != BeamViewMode.Elevation) return;
            // Dragging a hook or a lap takes priority over selecting ends; only when neither
            // starts is the lap selection cleared and the click handled as a plain elevation
            // click.
            if (IniciarArrastreGancho(d, p) || IniciarArrastreTraslape(d, p)) return;
            _trasSel = null;
            ClicAlzado(d, p);
        }

        private void IniciarPaneo(Point p)
        {
            _paneando = true;
            _ultimoRaton = p;
            CaptureMouse();
        }

        /// <summary>
        /// Hit tests run in a fixed priority: minimap, bar ends, bar bodies, stirrups, then empty
        /// space, which selects the span under the cursor and starts a pan.
        /// </summary>
        private void ClicAlzado(BeamPreviewData d, Point p)
        {
            if (EnMapa(p))
            {
                _arrastrandoMapa = true;
                CentrarEnMapa(d, p);
                CaptureMouse();
                return;
            }
            var candidatos = ExtremosEn(d, p);
            if (candidatos.Count > 0)
            {
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                // Shift-click with an end already selected tries each other end under the cursor
                // in order of distance and stops at the first one AlternarEnlace accepts, which
                // links or unlinks the pair.
                if (shift && PermitirUniones && _seleccion != null)
                {
                    var origen = _seleccion.Value;
                    foreach (var c in candidatos)
                    {
                        if (c == origen) continue;
                        if (AlternarEnlace(d, origen, c, soloUnir: false)) { _seleccion = null; InvalidateVisual(); return; }
                    }
                }
                // Clicking again on an end that is already selected keeps it, and when several
                // ends overlap it sets _ciclar so the selection can move on to the next coincident
                // end.
                bool repetir = _seleccion != null && candidatos.Contains(_seleccion.Value);
                var destino = repetir ? _seleccion.Value : candidatos[0];
                _ciclar = repetir && candidatos.Count > 1;
                var t = d.Tramos[destino.Item1];
                _seleccion = destino;
                _barraSel = destino.Item1;
                _tramoActivo = destino.Item1;
                _extremoFinal = destino.Item2;
                // The starting coordinate is saved so a drag that turns into a splice can restore
                // the end exactly.
                _valorOriginal = destino.Item2 ? t.Hasta : t.Desde;
                _inicioArrastre = p;
                _uniendo = false;
                _movido = false;
                if (t.Vano >= 0) VanoActivo = t.Vano;
                SincronizarCorte(t);
                CaptureMouse();
                InvalidateVisual();
                return;
            }
            int barra = BarraEn(d, p);
            if (barra >= 0)
            {
                var barraT = d.Tramos[barra];
                _barraSel = barra;
                _seleccion = null;
                if (barraT.Vano >= 0) VanoActivo = barraT.Vano;
                SincronizarCorte(barraT);
                IniciarPaneo(p);
                InvalidateVisual();
                return;
            }
            for (int i = 0; i < d.EstribosX.Count; i++)
            {
                var est = SeccionEnX(d, d.EstribosX[i]);
                var abajo = APantalla(d.EstribosX[i], est.Abajo + d.CoverFt);
                var arriba = APantalla(d.EstribosX[i], est.Arriba - d.CoverFt);
                // A stirrup is hit within 6 px horizontally and between its two cover lines,
                // extended by HitPx above and below.
                if (Math.Abs(p.X - abajo.X) > 6) continue;
                if (p.Y < Math.Min(abajo.Y, arriba.Y) - HitPx || p.Y > Math.Max(abajo.Y, arriba.Y) + HitPx) continue;
                // Remove returns false when the index was absent, so this single line toggles the
                // stirrup off or back on.
                if (!RemovedStirrups.Remove(i)) RemovedStirrups.Add(i);
                EstribosCambiados?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
                return;
            }
            _seleccion = null;
            _barraSel = -1;
            VanoActivo = VanoEn(d, AModeloX(p.X));
            IniciarPaneo(p);
            InvalidateVisual();
        }

        private void MoverArrastre(BeamPreviewData d, Point p)
        {
            var mover = p - _inicioArrastre;
            // A drag becomes a splice once the vertical movement is above UmbralUnionPx and more
            // than 1.2 times the horizontal one; for example, dy = 30 px with dx = 20 px switches,
            // because 30 > 24.
            if (!_uniendo && PermitirUniones && Math.Abs(mover.Y) > UmbralUnionPx && Math.Abs(mover.Y) > Math.Abs(mover.X) * 1.2)
            {
                _uniendo = true;
                var orig = d.Tramos[_tramoActivo];
                // Any horizontal movement made before the switch is undone by writing back the
                // saved coordinate.
                if (_extremoFinal) orig.Hasta = _valorOriginal; else orig.Desde = _valorOriginal;
                _movido = false;
            }
            if (_uniendo)
            {
                _puntoRaton = p;
                Cursor = Cursors.Cross;
                InvalidateVisual();
                return;
            }
            // An end starts moving only after more than 2 px of horizontal travel, so a plain
            // click does not nudge it; once it has moved, every later mouse move follows.
            if (Arrastrable(d, (_tramoActivo, _extremoFinal)) && (_movido || Math.Abs(mover.X) > 2)) ArrastrarExtremo(d, p);
        }

        // ================= Alzado =================

        /// <summary>Suelta la punta arrastrada sobre otra y, si se pueden unir, las enlaza.</summary>
        private void SoltarUnion(BeamPreviewData d, (int Tramo, bool Fin) origen, Point p)
        {
            // The drop target is looked for within 18 × 1.2 = 21.6 px, which is wider than the
            // click radius, and must pass PuedeEnlazar.
            var destino = DestinoUnion(d, origen, p);
            // soloUnir keeps a drop from removing a link that already exists; a drop can only
            // create one.
            bool hubo = destino != null && AlternarEnlace(d, origen, destino.Value, soloUnir: true);
            if (hubo) _seleccion = null;
            Cursor = Cursors.Arrow;
            InvalidateVisual();
        }

        /// <summary>Dice qué punta recibiría la unión al soltar en el punto.</summary>
        private (int Tramo, bool Fin)? DestinoUnion(BeamPreviewData d, (int Tramo, bool Fin) origen, Point p)
        {
            foreach (var e in ExtremosEn(d, p, 18 * 1.2))
                if (e != origen && PuedeEnlazar(d, origen, e)) return e;
            return null;
        }

        /// <summary>Pasa la selección a la siguiente punta que hay en el mismo sitio.</summary>
        private void CiclarSeleccion(BeamPreviewData d, Point p)
        {
            var lista = ExtremosEn(d, p);
            if (lista.Count < 2 || _seleccion == null) return;
            // If the current selection is not among the ends under the cursor, IndexOf gives -1
            // and the first end is chosen; otherwise the index wraps past the last end back to the
            // first.
            int donde = lista.IndexOf(_seleccion.Value);
            var siguiente = lista[(donde + 1) % lista.Count];
            _seleccion = siguiente;
            _barraSel = siguiente.Item1;
            if (d.Tramos[siguiente.Item1].Vano >= 0) VanoActivo = d.Tramos[siguiente.Item1].Vano;
            InvalidateVisual();
        }

        private Cursor CursorAlzado(BeamPreviewData d, Point p)
        {
            // The cursor tests follow the same priority as a click, so the cursor shows what a
            // press would do.
            if (EnMapa(p)) return Cursors.Hand;
            if (TraslapeEn(d, p) != null) return Cursors.SizeWE;
            if (PermitirUniones && GanchoEn(d, p) != null) return Cursors.SizeNS;
            var lista = ExtremosEn(d, p);
            if (lista.Count > 0) return Arrastrable(d, lista[0]) ? Cursors.SizeWE : Cursors.Hand;
            return BarraEn(d, p) >= 0 ? Cursors.Hand : Cursors.Arrow;
        }

        /// <summary>Todos los extremos que hay bajo el punto, el más cercano el primero.</summary>
        private List<(int Tramo, bool Fin)> ExtremosEn(BeamPreviewData d, Point p, double radio = HitPx)
        {
            var encontrados = new List<(int Tramo, bool Fin, double Distancia)>();
            for (int i = 0; i < d.Tramos.Count; i++)
            {
                var t = d.Tramos[i];
                // Removed runs and ends that are not marked as draggable are never offered, so
                // nothing can pick them up.
                if (t.Quitada) continue;
                if (t.ArrastraInicio)
                {
                    var a = PuntoExtremo(d, (i, false));
                    var dist = Distancia(p, a);
                    if (dist <= radio) encontrados.Add((i, false, dist));
                }
                if (t.ArrastraFin)
                {
                    var b = PuntoExtremo(d, (i, true));
                    var dist = Distancia(p, b);
                    if (dist <= radio) encontrados.Add((i, true, dist));
                }
            }
            // Sorting by distance puts the nearest end first; LINQ OrderBy is stable, so ends at
            // equal distance keep their run order.
            return encontrados.OrderBy(c => c.Distancia).Select(c => (c.Tramo, c.Fin)).ToList();
        }

        private int BarraEn(BeamPreviewData d, Point p)
        {
            int mejor = -1;
            // Only bar segments within 6 px count; since an equal distance also replaces the best,
            // a later run wins a tie.
            var mejorDist = 6.0;
            for (int i = 0; i < d.Tramos.Count; i++)
                foreach (var (desde, hasta, altura) in PartesDe(d.Tramos[i]))
                {
                    var dist = DistanciaSegmento(p, APantalla(desde, altura), APantalla(hasta, altura));
                    if (dist > mejorDist) continue;
                    mejorDist = dist;
                    mejor = i;
                }
            return mejor;
        }

        /// <summary>
        /// The bounds check lets callers pass _tramoActivo = -1 and simply get false.
        /// </summary>
        private static bool Arrastrable(BeamPreviewData d, (int Tramo, bool Fin) e)
            => e.Tramo >= 0 && e.Tramo < d.Tramos.Count && (e.Fin ? d.Tramos[e.Tramo].ArrastraFin : d.Tramos[e.Tramo].ArrastraInicio);

        /// <summary>Punto en pantalla del extremo, a la altura de su sección.</summary>
        private Point PuntoExtremo(BeamPreviewData d, (int Tramo, bool Fin) e)
        {
            var t = d.Tramos[e.Tramo];
            return APantalla(e.Fin ? t.Hasta : t.Desde, AlturaExtremo(t, e.Fin));
        }

        /// <summary>Qué vano está bajo X; fuera de la viga, el primero o el último.</summary>
        private static int VanoEn(BeamPreviewData d, double x)
        {
            var vanos = VanosDe(d);
            for (int i = 0; i < vanos.Count; i++) if (x >= vanos[i].Item1 && x <= vanos[i].Item2) return i;
            // An X outside every span gives the first span when it lies left of zero and the last
            // one otherwise.
            return x < 0 ? 0 : vanos.Count - 1;
        }

        private void ArrastrarExtremo(BeamPreviewData d, Point p)
        {
            MoverExtremo(d, d.Tramos[_tramoActivo], _extremoFinal, AModeloX(p.X));
            _movido = true;
            InvalidateVisual();
        }

        /// <summary>Lleva un extremo a X sin salir de su vano; la punta exterior de un refuerzo superior puede recorrer toda la viga.</summary>
        private static void MoverExtremo(BeamPreviewData d, BeamBarRun t, bool fin, double xModelo)
        {
            var vanos = VanosDe(d);
            double minX, maxX;
            // The outer end of a left or right top extra bar, and any run without a valid span,
            // may range over the whole beam from 0 to Largo; every other end stays inside its own
            // span.
            if (t.Clase == BeamRunKind.TopAddLeft && !fin || t.Clase == BeamRunKind.TopAddRight && fin || t.Vano < 0 || t.Vano >= vanos.Count)
            {
                (minX, maxX) = (0, d.Largo);
            }
            else (minX, maxX) = vanos[t.Vano];
            // Example: span (2, 6) and xModelo = 7 clamp to 6; the run is then also kept at least
            // 0.05 long, so Hasta cannot drop below Desde + 0.05.
            var nuevo = Math.Max(minX, Math.Min(maxX, xModelo));
            if (fin) t.Hasta = Math.Max(nuevo, t.Desde + 0.05);
            else t.Desde = Math.Min(nuevo, t.Hasta - 0.05);
        }

        // ------------------------------------------------------------------
        // Esperamientos
        // ------------------------------------------------------------------
        /// <summary>Dice si dos puntas de barras distintas se pueden unir con un empalme.</summary>
        private bool PuedeEnlazar(BeamPreviewData d, (int Tramo, bool Fin) a, (int Tramo, bool Fin) b)
        {
            // A pair is refused when the two ends are on the same run, out of range, removed,
            // split into several parts, already linked or joined through a chain of links.
            if (!PermitirUniones || a.Tramo == b.Tramo) return false;
            if (a.Tramo < 0 || b.Tramo < 0 || a.Tramo >= d.Tramos.Count || b.Tramo >= d.Tramos.Count) return false;
            var ra = d.Tramos[a.Tramo];
            var rb = d.Tramos[b.Tramo];
            if (ra.Quitada || rb.Quitada) return false;
            if (ra.Partes.Count > 1 || rb.Partes.Count > 1) return false;
            if (EnlaceDe(d, a) != null || EnlaceDe(d, b) != null) return false;
            // Dos barras que ya están unidas por una cadena de enlaces no se vuelven a unir.
            if (Conectadas(d, a.Tramo, b.Tramo)) return false;
            // Si van por caras distintas no hace falta más comprobación.
            if (Lado(ra) != Lado(rb)) return true;

            // sa and sb are equal only when one end is a finish and the other a start; both are
            // then +1 for finish-to-start and −1 for start-to-finish.
            double sa = a.Fin ? 1 : -1;
            double sb = b.Fin ? -1 : 1;
            // Una de las puntas ha de ser un final y la otra un inicio.
            if (sa != sb) return false;
            // Se miden los tramos completos que se están encajando el uno dentro del otro.
            double aInicio = a.Fin ? ra.Desde : ra.Hasta;
            double aFin = a.Fin ? ra.Hasta : ra.Desde;
            double bInicio = b.Fin ? rb.Hasta : rb.Desde;
            double bFin = b.Fin ? rb.Desde : rb.Hasta;
            // El otro tramo debe empezar y acabar más adelante que éste.
            if ((bFin - aFin) * sa <= 0.01) return false;
            if ((bInicio - aInicio) * sa <= 0.01) return false;
            return true;
        }

        /// <summary>¿Sigue una cadena desde una barra hasta la otra?</summary>
        private static bool Conectadas(BeamPreviewData d, int a, int b)
        {
            // Depth-first search over the visible links; the visited set stops cycles, and each
            // link connects the runs in its second and third tuple items.
            var visto = new HashSet<int> { a };
            var pila = new Stack<int>();
            pila.Push(a);
            var enlaces = EnlacesVisibles(d).ToList();
            while (pila.Count > 0)
            {
                int t = pila.Pop();
                if (t == b) return true;
                foreach (var (e, tA, tB) in enlaces)
                {
                    int otro = tA == t ? tB : tB == t ? tA : -1;
                    if (otro >= 0 && visto.Add(otro)) pila.Push(otro);
                }
            }
            return false;
        }

        /// <summary>Une dos puntas, o las suelta si ya están unidas.</summary>
        private bool AlternarEnlace(BeamPreviewData d, (int Tramo, bool Fin) a, (int Tramo, bool Fin) b, bool soloUnir = false)
        {
            if (a.Tramo < 0 || b.Tramo < 0 || a.Tramo >= d.Tramos.Count || b.Tramo >= d.Tramos.Count) return false;
            var ra = d.Tramos[a.Tramo];
            var rb = d.Tramos[b.Tramo];
            // Links are identified by run class, span and end rather than by run index, so Mismo
            // finds an equal link even after the run list is rebuilt.
            var nuevo = new BeamBarLink { ClaseA = ra.Clase, VanoA = ra.Vano, FinA = a.Fin, ClaseB = rb.Clase, VanoB = rb.Vano, FinB = b.Fin };
            var igual = d.Enlaces.FirstOrDefault(l => l.Mismo(nuevo));
            if (igual != null)
            {
                if (soloUnir) return false;
                d.Enlaces.Remove(igual);
            }
            else
            {
                if (!PuedeEnlazar(d, a, b)) return false;
                // Cada punta se queda con un solo enlace y sin gancho.
                d.Enlaces.RemoveAll(l => l.Toca(ra.Clase, ra.Vano, a.Fin) || l.Toca(rb.Clase, rb.Vano, b.Fin));
                d.Enlaces.Add(nuevo);
                d.Ganchos.RemoveAll(g => g.Es(ra.Clase, ra.Vano, a.Fin) || g.Es(rb.Clase, rb.Vano, b.Fin));
            }
            // The event is raised only when a link was really added or removed.
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>Enlace bajo un punto, medido sobre la línea que une sus dos puntas.</summary>
        private BeamBarLink EnlaceEnPunto(BeamPreviewData d, Point p)
        {
            foreach (var (l, tA, tB) in EnlacesVisibles(d))
            {
                var a = PuntoExtremo(d, (tA, l.FinA));
                var b = PuntoExtremo(d, (tB, l.FinB));
                // A link is hit within 6 × 1.2 = 7.2 px of the straight line between the two ends
                // it joins.
                if (DistanciaSegmento(p, a, b) <= 6 * 1.2) return l;
            }
            return null;
        }

        private void AlternarQuitada(BeamPreviewData d, int indice)
        {
            if (indice < 0 || indice >= d.Tramos.Count) return;
            var t = d.Tramos[indice];
            // Toggling rather than deleting keeps the run and its index, so other index-based
            // selections stay valid; the end selection is still cleared because removed runs offer
            // no ends.
            t.Quitada = !t.Quitada;
            _seleccion = null;
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }
    }
}
