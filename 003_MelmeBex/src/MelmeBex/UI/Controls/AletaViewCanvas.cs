/*
 * Draws a wall and its fins in one of four projections, and lets the user pick a fin and set one
 * profile channel on it. Whenever the data, the view or the selection changes, Reconstruir
 * rebuilds frozen geometries in model coordinates. These are the wall outline, the openings, the
 * fin faces grouped by shade band, the anchor profile line and the selected fin's outline, plus
 * each fin's projected faces for hit testing. OnRender maps all of it to the screen through
 * Matriz, which fits _limites to the control and applies zoom and pan. Dragging, or typing in a
 * box opened by a double-click, turns a screen point into a model point, picks a fin with
 * Localizar, derives a value and writes it to CurvaActiva, raising Cambiada on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelmeBex.Models.PatronMuro;
using MelmeBex.Models.PerfilMuro;

namespace MelmeBex.UI.Controls
{
    /// <summary>
    /// Vista del aletonado de un muro en frente, lateral derecha, planta o isométrica. La curva activa
    /// se edita arrastrando o tecleando el valor sobre la aleta seleccionada.
    /// </summary>
    public sealed class AletaViewCanvas : Canvas
    {
        /// <summary>
        /// Draws the cached geometry under one transform. Pen widths are divided by the total scale
        /// so strokes keep a constant on-screen width: at 200 px per metre, a 1.0 wall border
        /// becomes 0.005 model units, which renders as 1 px.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Nothing is drawn before the first rebuild, or when the control is under 20 px in
            // either direction, where the 20 px margin in Matriz leaves no room.
            if (_gMuro is null || ActualWidth < 20 || ActualHeight < 20) return;
            // Matriz also refreshes _escala, so it must run before _escala is read on the next
            // line.
            var transform = Matriz();
            var escala = _escala * _zoom;
            if (escala <= 1e-9) return;
            dc.PushTransform(new MatrixTransform(transform));
            dc.DrawGeometry(_muro, new Pen(_bordeMuro, 1.0 / escala), _gMuro);
            if (_gHuecos is not null && !_gHuecos.IsEmpty()) dc.DrawGeometry(_hueco, null, _gHuecos);
            var bordeAleta = new Pen(_bordeAleta, 0.5 / escala);
            // Layers are drawn in the order they were added, which follows the painter order from
            // Reconstruir, so later layers cover earlier ones.
            foreach (var capa in _capas) dc.DrawGeometry(_relleno[capa.Banda], bordeAleta, capa.Geometria);
            if (_gPerfil is not null && !_gPerfil.IsEmpty()) dc.DrawGeometry(null, new Pen(_acento, 1.4 / escala), _gPerfil);
            if (_gSeleccion is not null && !_gSeleccion.IsEmpty()) dc.DrawGeometry(null, new Pen(_acento, 2.0 / escala), _gSeleccion);
            dc.Pop();
            // The label is drawn after Pop, in screen coordinates, so its text size does not
            // change with zoom.
            DibujarEtiqueta(dc, transform);
        }

        // Etiqueta con el valor de la aleta seleccionada junto a su ancla.
        private void DibujarEtiqueta(DrawingContext dc, Matrix matriz)
        {
            var aleta = Seleccionada();
            if (aleta is null) return;
            var texto = Formatear(Valor(aleta));
            // Uses the MacOSSurface resource brush when one is found, otherwise white.
            var fondo = TryFindResource("MacOSSurface") as Brush ?? Brushes.White;
            var formato = new FormattedText(texto, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 10, _acento, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var p = matriz.Transform(Ancla(aleta));
            // Centres the label horizontally over the anchor and places it above it, clamped
            // inside the control with a small margin; for a 40 px wide text near the left edge, x
            // becomes 2.
            var x = Math.Max(2, Math.Min(ActualWidth - formato.Width - 8, p.X - formato.Width / 2 - 3));
            var y = Math.Max(2, Math.Min(ActualHeight - formato.Height - 6, p.Y - formato.Height - 8));
            var rect = new Rect(x, y, formato.Width + 6, formato.Height + 2);
            dc.DrawRoundedRectangle(fondo, new Pen(_acento, 1), rect, 3, 3);
            dc.DrawText(formato, new Point(x + 3, y + 1));
        }

        // Centro de la aleta a través del espesor: entre su empotre en el muro y su fondo.
        private double CentroN(AletaPerfil a)
        {
            // Midpoint between salida, EmpotreM inside the wall face, and the face plus FondoM.
            // With the default 0.2 m thickness, medio is 0.1 and salida 0.08, so a fin with FondoM
            // 0.3 gets its centre at (0.08 + 0.1 + 0.3) / 2 = 0.24.
            var medio = EspesorM / 2;
            var salida = medio - EmpotreM;
            return (salida + medio + a.FondoM) / 2;
        }

        /// <summary>
        /// Model point where a fin's label sits and the point Localizar falls back to: the fin's
        /// end FinM along its axis, at PosM across its spacing, projected for the current view. The
        /// through-wall centre n is passed only in views that show depth; the front view uses 0.
        /// </summary>
        private Point Ancla(AletaPerfil a)
        {
            var n = CentroN(a);
            return a.Horizontal
                ? Modo switch { VistaAleta.Planta => P(a.FinM, n, 0), VistaAleta.Derecha => P(0, n, a.PosM), VistaAleta.Iso => P(a.FinM, n, a.PosM), _ => P(a.FinM, 0, a.PosM) }
                : Modo switch { VistaAleta.Planta => P(a.PosM, n, 0), VistaAleta.Derecha => P(0, n, a.FinM), VistaAleta.Iso => P(a.PosM, n, a.FinM), _ => P(a.PosM, 0, a.FinM) };
        }

        private AletaPerfil? Seleccionada()
        {
            // Returns null when nothing is selected or the index no longer fits the current fin
            // list.
            var datos = _datos;
            return datos is not null && _seleccion >= 0 && _seleccion < datos.Aletas.Count ? datos.Aletas[_seleccion] : null;
        }

        /// <summary>
        /// Spacing is read from the active curve at the fin's T, giving 0 when there is no curve;
        /// every channel not listed falls back to total length.
        /// </summary>
        private double Valor(AletaPerfil a) => Canal switch
        {
            CanalPerfil.Rotacion => a.RotacionGrados,
            CanalPerfil.Torsion => a.TorsionGrados,
            CanalPerfil.Escala => a.Escala,
            CanalPerfil.Separacion => CurvaActiva?.Evaluar(a.Thickness) ?? 0,
            _ => a.LargoTotalM
        };

        /// <summary>
        /// Each channel gets a letter prefix; the default length channel shows L for horizontal
        /// walls and H otherwise.
        /// </summary>
        private string Formatear(double v) => Canal switch
        {
            CanalPerfil.Rotacion => "R: " + v.ToString("F0", CultureInfo.CurrentCulture) + "°",
            CanalPerfil.Torsion => "T: " + v.ToString("F0", CultureInfo.CurrentCulture) + "°",
            CanalPerfil.Escala => "S: " + v.ToString("F2", CultureInfo.CurrentCulture),
            CanalPerfil.Separacion => "Δ: " + v.ToString("F0", CultureInfo.CurrentCulture) + " cm",
            _ => (_datos?.Horizontal == true ? "L: " : "H: ") + v.ToString("F2", CultureInfo.CurrentCulture) + " m"
        };

        // Sección de una aleta: la silueta del perfil, su rectángulo envolvente si se simplifica,
        // o una muestra de puntos si la silueta tiene demasiados.
        private List<PuntoSeccion> Contorno(bool simple)
        {
            var perfil = Seccion;
            // Falls back to a unit square section, X from -0.5 to 0.5 and Y from 0 to 1, when
            // there is no valid profile.
            var silueta = perfil is null || !perfil.Valida()
                ? new List<PuntoSeccion> { new PuntoSeccion(-0.5, 0, false), new PuntoSeccion(0.5, 0, false), new PuntoSeccion(0.5, 1, false), new PuntoSeccion(-0.5, 1, false) }
                : perfil.Silueta(4);
            // The simplified section is the bounding rectangle of the silhouette, so each fin
            // gives only four side faces per segment.
            if (simple)
            {
                var u0 = silueta.Min(p => p.X);
                var u1 = silueta.Max(p => p.X);
                var z0 = silueta.Min(p => p.Y);
                var z1 = silueta.Max(p => p.Y);
                return new List<PuntoSeccion> { new PuntoSeccion(u0, z0, false), new PuntoSeccion(u1, z0, false), new PuntoSeccion(u1, z1, false), new PuntoSeccion(u0, z1, false) };
            }
            const int ladosDibujo = 18;
            // Silhouettes of at most 18 points are used whole.
            if (silueta.Count <= ladosDibujo) return silueta;
            var muestreo = new List<PuntoSeccion>(ladosDibujo);
            // Samples evenly by index: with 36 points, k = 1 picks index round(36 / 18) = 2 and k
            // = 17 picks index 34.
            for (var k = 0; k < ladosDibujo; k++) muestreo.Add(silueta[((int)Math.Round((double)k * silueta.Count / ladosDibujo)) % silueta.Count]);
            return muestreo;
        }

        private void Reconstruir()
        {
            // Every cached geometry is cleared first, so the early return for missing or
            // degenerate data leaves a blank view.
            _gMuro = null;
            _gHuecos = null;
            _gPerfil = null;
            _gSeleccion = null;
            _huellas.Clear();
            _capas.Clear();
            var datos = _datos;
            if (datos is null || datos.AnchoM <= 0 || datos.AltoM <= 0)
            {
                InvalidateVisual();
                return;
            }
            var ancho = datos.AnchoM;
            var alto = datos.AltoM;
            var medio = EspesorM / 2;

            var muro = new StreamGeometry();
            using (var ctxMuro = muro.Open())
            {
                // Plan and side views draw the wall as a thin rectangle of its thickness. Front
                // and iso views draw the wall face, or the contour polygon when one is given.
                switch (Modo)
                {
                    case VistaAleta.Planta:
                        Poligono(ctxMuro, new[] { P(0, -medio, 0), P(ancho, -medio, 0), P(ancho, medio, 0), P(0, medio, 0) });
                        break;
                    case VistaAleta.Derecha:
                        Poligono(ctxMuro, new[] { P(0, -medio, 0), P(0, medio, 0), P(0, medio, alto), P(0, -medio, alto) });
                        break;
                    case VistaAleta.Iso:
                        if (datos.Contorno is not null)
                        {
                            Poligono(ctxMuro, datos.Contorno.Puntos.Select(q => P(q.U, medio, q.V)).ToArray());
                            break;
                        }
                        // Without a contour, iso draws the three faces of the wall box that face
                        // the (1, 1, 1) view direction: the face at +medio, the top and the far
                        // end.
                        Poligono(ctxMuro, new[] { P(0, medio, 0), P(ancho, medio, 0), P(ancho, medio, alto), P(0, medio, alto) });
                        Poligono(ctxMuro, new[] { P(0, medio, alto), P(ancho, medio, alto), P(ancho, -medio, alto), P(0, -medio, alto) });
                        Poligono(ctxMuro, new[] { P(ancho, medio, 0), P(ancho, -medio, 0), P(ancho, -medio, alto), P(ancho, medio, alto) });
                        break;
                    default:
                        if (datos.Contorno is not null) Poligono(ctxMuro, datos.Contorno.Puntos.Select(q => P(q.U, 0, q.V)).ToArray());
                        else Poligono(ctxMuro, new[] { P(0, 0, 0), P(ancho, 0, 0), P(ancho, 0, alto), P(0, 0, alto) });
                        break;
                }
            }
            muro.Freeze();
            _gMuro = muro;

            // Openings are drawn only in front view. Each one is clipped to the wall rectangle and
            // skipped when nothing is left; an opening from u -0.5 to -0.1 becomes 0 to -0.1 and
            // is dropped.
            if (Modo == VistaAleta.Frente && datos.Huecos.Count > 0)
            {
                var huecos = new StreamGeometry();
                using (var ctxHuecos = huecos.Open())
                {
                    foreach (var hueco in datos.Huecos)
                    {
                        var u0 = Math.Max(0, hueco.U0M);
                        var u1 = Math.Min(ancho, hueco.U1M);
                        var z0 = Math.Max(0, hueco.Z0M);
                        var z1 = Math.Min(alto, hueco.Z1M);
                        if (u1 <= u0 || z1 <= z0) continue;
                        Poligono(ctxHuecos, new[] { P(u0, 0, z0), P(u1, 0, z0), P(u1, 0, z1), P(u0, 0, z1) });
                    }
                }
                huecos.Freeze();
                _gHuecos = huecos;
            }

            // Caras agrupadas en una geometría por tramo consecutivo de la misma banda de brillo.
            StreamGeometry? capa = null;
            StreamGeometryContext? ctxCapa = null;
            var bandaCapa = -1;

            // Closes and stores the open layer with its band. It must also run after the fin loop,
            // or the last layer would be lost.
            void FlushLayer()
            {
                if (capa is null || ctxCapa is null) return;
                ctxCapa.Close();
                capa.Freeze();
                _capas.Add((bandaCapa, capa));
                capa = null;
                ctxCapa = null;
            }

            // A new layer starts whenever the band changes. Faces keep their painter order across
            // layers, while consecutive faces of the same shade share one geometry.
            void AddFace(int banda, Point[] cara)
            {
                if (banda != bandaCapa || ctxCapa is null)
                {
                    FlushLayer();
                    capa = new StreamGeometry { FillRule = FillRule.Nonzero };
                    ctxCapa = capa.Open();
                    bandaCapa = banda;
                }
                Poligono(ctxCapa, cara);
            }

            // The longest fin sets the length scale for shading; when every length is 0 the scale
            // is taken as 1 to avoid dividing by zero.
            var maximo = 0.0;
            foreach (var a in datos.Aletas) if (a.LargoTotalM > maximo) maximo = a.LargoTotalM;
            if (maximo <= 1e-6) maximo = 1;
            // The bounding-rectangle section is used above AletasDetalladas fins.
            var contorno = Contorno(datos.Aletas.Count > AletasDetalladas);
            // Fins are visited in ascending Profundidad, so later ones paint over earlier ones.
            // The index list keeps _huellas and the selection tied to the original fin indices.
            var orden = Enumerable.Range(0, datos.Aletas.Count).ToList();
            orden.Sort((x, y) => Profundidad(datos.Aletas[x]).CompareTo(Profundidad(datos.Aletas[y])));
            var perfil = new List<Point>(datos.Aletas.Count);
            // The selected fin's faces are also gathered into one geometry, stroked in the accent
            // colour.
            var seleccion = new StreamGeometry { FillRule = FillRule.Nonzero };
            var ctxSeleccion = seleccion.Open();
            // Placeholders let _huellas be filled by fin index while the fins are visited in
            // sorted order.
            for (var i = 0; i < datos.Aletas.Count; i++) _huellas.Add(new List<Point[]>());
            foreach (var indice in orden)
            {
                var aleta = datos.Aletas[indice];
                var bandaLargo = Banda(aleta.LargoTotalM / maximo);
                var caras = Caras(aleta, contorno, out var bandas);
                for (var k = 0; k < caras.Count; k++)
                {
                    // Iso faces carry their own lighting band. Other views return no bands, so the
                    // fin is shaded by its length against the longest: 2.4 m of 3 m gives band
                    // round(0.8 × 5) = 4.
                    AddFace(bandas.Count > k ? bandas[k] : bandaLargo, caras[k]);
                    if (indice == _seleccion) Poligono(ctxSeleccion, caras[k]);
                }
                _huellas[indice] = caras;
                // Only vertical fins in front view feed the profile line: one point per fin, at
                // InicioTotalM when anchored at the end and at FinTotalM otherwise.
                if (Modo == VistaAleta.Frente && !aleta.Horizontal)
                {
                    var punto = P(aleta.PosM, 0, Anclaje == AnclajePerfil.Fin ? aleta.InicioTotalM : aleta.FinTotalM);
                    // A point whose X repeats the previous one is skipped; because points follow
                    // the sort order, only consecutive duplicates are dropped.
                    if (perfil.Count == 0 || Math.Abs(perfil[perfil.Count - 1].X - punto.X) > 1e-9) perfil.Add(punto);
                }
            }
            ctxSeleccion.Close();
            seleccion.Freeze();
            // The selection geometry is kept only when a fin is selected.
            if (_seleccion >= 0) _gSeleccion = seleccion;
            FlushLayer();

            // A line needs at least two points.
            if (perfil.Count > 1)
            {
                var linea = new StreamGeometry();
                using (var ctxPerfil = linea.Open())
                {
                    ctxPerfil.BeginFigure(perfil[0], false, false);
                    ctxPerfil.PolyLineTo(perfil.GetRange(1, perfil.Count - 1), true, true);
                }
                linea.Freeze();
                _gPerfil = linea;
            }

            // Fit bounds cover the wall and all fin layers. Near-zero sizes are raised to 0.1 so
            // the fit scale in Matriz stays finite.
            _limites = Rect.Union(muro.Bounds, Envolvente());
            if (_limites.Width <= 1e-9) _limites.Width = 0.1;
            if (_limites.Height <= 1e-9) _limites.Height = 0.1;
            InvalidateVisual();
        }

        // Empotre de las aletas en el muro, tamaño de letra de la etiqueta y bandas de brillo.
        private const double EmpotreM = 0.02;
        private const double Holgura = 10;
        /// <summary>
        /// Number of shade bands; _relleno holds one brush per band.
        /// </summary>
        private const int Bandas = 6;
        // Por encima de esta cifra de aletas la sección se dibuja como su rectángulo envolvente.
        private const int AletasDetalladas = 400;

        private readonly Brush _muro, _bordeMuro, _bordeAleta, _acento, _hueco;

        private readonly Brush[] _relleno = new Brush[Bandas];
        private Geometry? _gMuro, _gHuecos, _gPerfil, _gSeleccion;
        /// <summary>
        /// Face layers in painter order, back to front, each with its band index into _relleno.
        /// </summary>
        private readonly List<(int Banda, Geometry Geometria)> _capas = new();
        // Caras proyectadas de cada aleta, por índice, para seleccionar con el ratón.
        private readonly List<List<Point[]>> _huellas = new();

        private static readonly Color MuroAlto = Color.FromRgb(0xDD, 0xE0, 0xE5), MuroBajo = Color.FromRgb(0xBA, 0xBF, 0xC7);
        private static readonly Color MuroBorde = Color.FromRgb(0x8E, 0x95, 0x9E);
        private static readonly Color AletaClara = Color.FromRgb(0xEC, 0xEF, 0xF4), AletaOscura = Color.FromRgb(0x53, 0x5B, 0x67);
        private static readonly Color Acento = Color.FromRgb(0xE2, 0x3A, 0x4E);
        private static readonly Color HuecoColor = Color.FromArgb(0x96, 0x2A, 0x2F, 0x36);
        /// <summary>
        /// Direction toward the iso viewer: a face is visible when its normal has a positive dot
        /// product with it.
        /// </summary>
        private static readonly Punto3 Vista3D = new Punto3(1, 1, 1);

        /// <summary>
        /// Model-space rectangle that Matriz fits into the control; only Reconstruir changes it.
        /// </summary>
        private Rect _limites = new Rect(0, 0, 1, 1);
        /// <summary>
        /// _escala is the fit scale recomputed on every Matriz call; _zoom multiplies it and the
        /// wheel keeps it between 0.4 and 20.
        /// </summary>
        private double _escala = 1, _zoom = 1;
        private Vector _pan;
        /// <summary>
        /// -1 means no fin is selected.
        /// </summary>
        private int _seleccion = -1;
        /// <summary>
        /// Flags for an active right-button pan or left-button edit drag; Soltar clears both.
        /// </summary>
        private bool _girandoVista, _editando;
        /// <summary>
        /// Last pointer position in screen pixels, used for pan deltas.
        /// </summary>
        private Point _ultimo;
        private TextBox? _editor;

        public AletaViewCanvas()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            Cursor = Cursors.Cross;
            SnapsToDevicePixels = true;
            _muro = Congelar(new LinearGradientBrush(MuroAlto, MuroBajo, 90));
            _bordeMuro = Congelar(new SolidColorBrush(MuroBorde));
            _bordeAleta = Congelar(new SolidColorBrush(Color.FromArgb(90, 0x33, 0x38, 0x40)));
            _acento = Congelar(new SolidColorBrush(Acento));
            _hueco = Congelar(new SolidColorBrush(HuecoColor));
            // Band brushes run from light to dark: band 0 blends 18% toward the dark colour and
            // band 5 blends 88%.
            for (var i = 0; i < Bandas; i++) _relleno[i] = Congelar(new SolidColorBrush(Mezclar(AletaClara, AletaOscura, 0.18 + 0.7 * i / (Bandas - 1))));
            // Eventos de preview; los que vienen del editor de valor se dejan pasar.
            PreviewMouseLeftButtonDown += EnBotonIzquierdo;
            PreviewMouseMove += EnMover;
            // Releasing either button ends both drag modes.
            PreviewMouseLeftButtonUp += (s, e) => Soltar();
            PreviewMouseRightButtonDown += EnBotonDerecho;
            PreviewMouseRightButtonUp += (s, e) => Soltar();
            MouseWheel += EnRueda;
            // A resize only needs a redraw, because Matriz refits on every render.
            SizeChanged += (s, e) => InvalidateVisual();
        }

        public VistaAleta Modo { get; private set; } = VistaAleta.Frente;
        /// <summary>
        /// These auto-properties trigger no rebuild or redraw by themselves; the geometry follows
        /// them only after Datos is assigned or CambiarModo runs.
        /// </summary>
        public double EspesorM { get; set; } = 0.2;
        public AnclajePerfil Anclaje { get; set; } = AnclajePerfil.Inicio;
        public CanalPerfil Canal { get; set; } = CanalPerfil.Altura;
        public SeccionPerfil? Seccion { get; set; }
        public CurvaPerfil? CurvaActiva { get; set; }

        /// <summary>
        /// Raised after a value has been written to the active curve, either by dragging or from
        /// the value editor.
        /// </summary>
        public event EventHandler? Cambiada;

        /// <summary>Datos de previsualización del muro; al asignarlos se reconstruye la geometría.</summary>
        public PerfilMuroPreview? Datos
        {
            get => _datos;
            // A selection that no longer fits the new fin count is cleared before the rebuild.
            set { _datos = value; if (_datos is not null && _seleccion >= _datos.Aletas.Count) _seleccion = -1; Reconstruir(); }
        }
        private PerfilMuroPreview? _datos;

        /// <summary>
        /// An open editor is discarded without applying its value, then the geometry is rebuilt for
        /// the new projection and zoom and pan are reset.
        /// </summary>
        public void CambiarModo(VistaAleta modo)
        {
            Modo = modo;
            CerrarEditor(false);
            Reconstruir();
            Ajustar();
        }

        public void Ajustar()
        {
            _zoom = 1; _pan = new Vector(0, 0);
            InvalidateVisual();
        }

        /// <summary>
        /// Sort key dominated by PosM, which is scaled by 1000 to outweigh the fin's mid-length;
        /// PosM 0.5 with InicioM 0.2 and LargoM 1.0 gives 500.7.
        /// </summary>
        private static double Profundidad(AletaPerfil a) => a.PosM * 1000 + a.InicioM + a.LargoM / 2;

        /// <summary>
        /// Maps a 0..1 value to a band index clamped to 0..Bandas-1; 0.75 gives round(3.75) = 4.
        /// </summary>
        private static int Banda(double t)
        {
            var b = (int)Math.Round(t * (Bandas - 1));
            return b < 0 ? 0 : (b >= Bandas ? Bandas - 1 : b);
        }

        // Anillos de la sección a lo largo del eje de la aleta, girados con el ángulo de cada corte.
        private List<Punto3[]> Anillos(AletaPerfil aleta, List<PuntoSeccion> contorno)
        {
            var n = CentroN(aleta);
            var canto = aleta.FondoM + EmpotreM;
            // A twist above half a degree uses four segments so the skin can follow the changing
            // angle; otherwise two rings give a straight prism.
            var cortes = Math.Abs(aleta.TorsionGrados) > 0.5 ? 4 : 1; // mínimo un corte: canto recto
            var anillos = new List<Punto3[]>(cortes + 1);
            for (var k = 0; k <= cortes; k++)
            {
                // Stations are spread evenly from InicioM to InicioM + LargoM, and the angle at
                // each station is converted from degrees to radians.
                var eje = aleta.InicioM + aleta.LargoM * k / cortes;
                var angulo = ViewTemplateDefaults.WallFinLayout.FinAngleAt(aleta, eje) * Math.PI / 180;
                var c = Math.Cos(angulo); var s = Math.Sin(angulo);
                var anillo = new Punto3[contorno.Count];
                for (var i = 0; i < contorno.Count; i++)
                {
                    // Section X is scaled by AnchoM, and section Y, recentred on 0.5, by canto;
                    // the point (0.5, 1) with AnchoM 0.1 and canto 0.32 becomes a = 0.05, w =
                    // 0.16.
                    var a = contorno[i].X * aleta.AnchoM;
                    var w = (contorno[i].Y - 0.5) * canto;
                    // Rotates (a, w) by the station angle in the plane across the fin, then
                    // offsets by PosM and the centre n.
                    var da = a * c - w * s; var dw = a * s + w * c;
                    var vu = aleta.PosM + da; var vn = n + dw;
                    // Horizontal fins run along U, so the station becomes U and the spacing offset
                    // becomes Z; vertical fins swap these roles.
                    anillo[i] = aleta.Horizontal ? new Punto3(eje, vn, vu) : new Punto3(vu, vn, eje);
                }
                anillos.Add(anillo);
            }
            return anillos;
        }

        // Caras proyectadas de una aleta; en la isométrica, con su banda de brillo y en orden de pintor.
        private List<Point[]> Caras(AletaPerfil aleta, List<PuntoSeccion> contorno, out List<int> bandas)
        {
            var anillos = Anillos(aleta, contorno);
            var caras = new List<Point[]>();
            bandas = new List<int>();
            // La vista mira a lo largo del eje de la aleta: basta el anillo final.
            var hendido = (Modo == VistaAleta.Planta && !aleta.Horizontal) || (Modo == VistaAleta.Derecha && aleta.Horizontal);
            if (hendido)
            {
                var final = anillos[anillos.Count - 1];
                caras.Add(final.Select(Proyectar).ToArray());
            }
            else if (Modo != VistaAleta.Iso)
            {
                // Vistas ortogonales: la huella une los extremos de cada anillo por un lado y por el otro.
                var anverso = new List<Point>(anillos.Count);
                var reverso = new List<Point>(anillos.Count);
                foreach (var anillo in anillos)
                {
                    var puntos = anillo.Select(Proyectar).ToList();
                    // Horizontal fins take their extremes by screen Y and vertical fins by screen
                    // X, which is across the fin's length in these views.
                    if (aleta.Horizontal)
                    {
                        var a = puntos.OrderBy(p => p.Y).First();
                        var b = puntos.OrderBy(p => p.Y).Last();
                        anverso.Add(a); reverso.Add(b);
                    }
                    else
                    {
                        var a = puntos.OrderBy(p => p.X).First();
                        var b = puntos.OrderBy(p => p.X).Last();
                        anverso.Add(a); reverso.Add(b);
                    }
                }
                // Reversing the far side before appending it closes the outline as one loop
                // instead of a crossed shape.
                reverso.Reverse();
                anverso.AddRange(reverso);
                caras.Add(anverso.ToArray());
            }
            else
            {
                // Iso: caras laterales que miran a la cámara y, si mira hacia ella, la tapa final.
                var visibles = new List<(double P, Point[] Cara, int Banda)>();
                var n = anillos[0].Length;
                // Orientación del contorno (Newell) para que las normales apunten hacia fuera.
                var saliente = aleta.Horizontal ? new Punto3(1, 0, 0) : new Punto3(0, 0, 1);
                // The Newell vector of the first ring is compared with the fin axis; multiplying
                // by orientacion makes the side-face normals point outward whatever the winding of
                // the section.
                var orientacion = Punto(Newell(anillos[0]), saliente) >= 0 ? 1.0 : -1.0;
                for (var i = 0; i < anillos.Count - 1; i++)
                {
                    var a = anillos[i]; var b = anillos[i + 1];
                    for (var k = 0; k < n; k++)
                    {
                        // Next vertex around the ring, wrapping from the last back to the first.
                        var k0 = (k + 1) % n;
                        var tu = new Punto3(a[k0].U - a[k].U, a[k0].N - a[k].N, a[k0].Z - a[k].Z);
                        var tv = new Punto3(b[k].U - a[k].U, b[k].N - a[k].N, b[k].Z - a[k].Z);
                        var normal = Escalar(Cruz(tu, tv), orientacion);
                        // Faces whose normal does not point toward Vista3D are dropped as back
                        // faces.
                        if (Punto(normal, Vista3D) <= 1e-12) continue;
                        var poligono = new[] { a[k], a[k0], b[k0], b[k] };
                        // Depth is the mean of U + N + Z. Lighting from -1 to 1 maps to bands 5 to
                        // 0, so a face lit head-on gets band 0, the lightest.
                        visibles.Add((Profundo(poligono), poligono.Select(Proyectar).ToArray(), Banda(1 - (Luz(normal) + 1) / 2)));
                    }
                }
                // The end cap is added when the fin axis faces the viewer; with Vista3D at (1, 1,
                // 1) and the axis along U or Z, this always holds.
                if (Punto(saliente, Vista3D) > 0)
                {
                    var final = anillos[anillos.Count - 1];
                    // Depth MaxValue sorts the cap last, so it is painted over the fin's sides.
                    visibles.Add((double.MaxValue, final.Select(Proyectar).ToArray(), Banda(1 - (Luz(saliente) + 1) / 2)));
                }
                // Pintor: más atrás primero.
                foreach (var visible in visibles.OrderBy(c => c.P)) { caras.Add(visible.Cara); bandas.Add(visible.Banda); }
            }
            return caras;
        }

        // Profundidad media del polígono en la dirección de la vista isométrica.
        private static double Profundo(IReadOnlyList<Punto3> puntos)
        {
            // Larger sums lie nearer the viewer along (1, 1, 1), so sorting in ascending order
            // paints far faces first.
            var s = 0.0;
            foreach (var p in puntos) s += p.U + p.N + p.Z;
            return s / puntos.Count;
        }

        /// <summary>
        /// Dot product; Escalar multiplies each component by k.
        /// </summary>
        private static double Punto(Punto3 a, Punto3 b) => a.U * b.U + a.N * b.N + a.Z * b.Z;
        private static Punto3 Escalar(Punto3 a, double k) => new Punto3(a.U * k, a.N * k, a.Z * k);

        private static Punto3 Cruz(Punto3 a, Punto3 b) => new Punto3(
            a.N * b.Z - a.Z * b.N,
            a.Z * b.U - a.U * b.Z,
            a.U * b.N - a.N * b.U);

        // Newell: proporcional a la normal del polígono, según el sentido en que esté recorrido.
        private static Punto3 Newell(Punto3[] anillo)
        {
            double x = 0, y = 0, z = 0;
            for (var i = 0; i < anillo.Length; i++)
            {
                var a = anillo[i]; var b = anillo[(i + 1) % anillo.Length];
                x += (a.N - b.N) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.U + b.U);
                z += (a.U - b.U) * (a.N + b.N);
            }
            return new Punto3(x, y, z);
        }

        // Brillo lineal respecto a una luz fija.
        private static double Luz(Punto3 normal)
        {
            // Dot product with a fixed direction, divided by the normal's length; a zero-length
            // normal gives 0, which Caras maps to band 2.
            var l = Math.Sqrt(Punto(normal, normal));
            if (l < 1e-12) return 0;
            return (normal.U * 0.45 + normal.N * 0.75 + normal.Z * 0.48) / l;
        }

        private Point Proyectar(Punto3 p) => P(p.U, p.N, p.Z);

        private Rect Envolvente()
        {
            var limites = Rect.Empty;
            foreach (var capa in _capas)
            {
                if (capa.Geometria.IsEmpty()) continue;
                if (limites.IsEmpty) limites = capa.Geometria.Bounds;
                else limites = Rect.Union(limites, capa.Geometria.Bounds);
            }
            return limites.IsEmpty ? new Rect(0, 0, 0.1, 0.1) : limites;
        }

        /// <summary>
        /// Maps model coordinates (u along the wall, n through the thickness, z in height) to
        /// drawing coordinates, negating z because screen Y grows downward. Iso uses the √3/2 and
        /// 1/2 factors, so (1, 0, 0) goes to (0.866, 0.5).
        /// </summary>
        private Point P(double u, double n, double z) => Modo switch
        {
            VistaAleta.Planta => new Point(u, n),
            VistaAleta.Derecha => new Point(n, -z),
            VistaAleta.Iso => new Point((u - n) * 0.86602540378, -z + (u + n) * 0.5),
            _ => new Point(u, -z)
        };

        private static void Poligono(StreamGeometryContext c, IReadOnlyList<Point> puntos)
        {
            // Fewer than three points enclose no area and are skipped; each call starts a new
            // closed, filled figure.
            if (puntos.Count < 3) return;
            var lote = new Point[puntos.Count - 1];
            for (var i = 1; i < puntos.Count; i++) lote[i - 1] = puntos[i];
            c.BeginFigure(puntos[0], isFilled: true, isClosed: true);
            c.PolyLineTo(lote, isStroked: true, isSmoothJoin: false);
        }

        private Matrix Matriz()
        {
            // Fits _limites into the control minus a 20 px margin and keeps the aspect ratio by
            // taking the smaller axis scale; a 6 × 3 m area in a 620 × 320 px control gives
            // min(100, 100) = 100 px per metre.
            _escala = Math.Min((ActualWidth - 20) / Math.Max(1e-6, _limites.Width), (ActualHeight - 20) / Math.Max(1e-6, _limites.Height));
            if (_escala <= 0 || double.IsNaN(_escala) || double.IsInfinity(_escala)) _escala = 1;
            var k = _escala * _zoom;
            var m = new Matrix();
            // The order matters: centre the bounds on the origin, scale, then move to the
            // control's centre plus pan.
            m.Translate(-_limites.X - _limites.Width / 2, -_limites.Y - _limites.Height / 2);
            m.Scale(k, k);
            m.Translate(ActualWidth / 2 + _pan.X, ActualHeight / 2 + _pan.Y);
            return m;
        }

        /// <summary>
        /// Inverse of Matriz, so it also refreshes _escala as a side effect; it returns the origin
        /// when the matrix cannot be inverted.
        /// </summary>
        public Point AModelo(Point pantalla)
        {
            var m = Matriz();
            if (!m.HasInverse) return new Point(0, 0);
            m.Invert();
            return m.Transform(pantalla);
        }

        public int Localizar(Point modelo)
        {
            var datos = _datos;
            if (datos is null || datos.Aletas.Count == 0) return -1;
            var mejor = -1; var dist = double.MaxValue;
            // When fins overlap each other in the view, it picks the fin whose end FinM is closest
            // to the pointer along the fin length: X in plan, and height (-Y) in the right view.
            var ladoPlanta = Modo == VistaAleta.Derecha && !datos.Horizontal || (Modo == VistaAleta.Planta && datos.Horizontal);
            if (ladoPlanta)
            {
                var h = datos.Horizontal ? modelo.X : -modelo.Y;
                for (var i = 0; i < datos.Aletas.Count; i++)
                {
                    var d = Math.Abs(datos.Aletas[i].FinM - h);
                    if (d < dist) { dist = d; mejor = i; }
                }
                return mejor;
            }
            // Primero las siluetas dibujadas; si ninguna contiene el punto, el ancla más cercana.
            for (var i = _huellas.Count - 1; i >= 0; i--)
            {
                if (i >= datos.Aletas.Count) continue;
                foreach (var contorno in _huellas[i]) if (Dentro(contorno, modelo)) return i;
            }
            for (var i = 0; i < datos.Aletas.Count; i++)
            {
                var a = Ancla(datos.Aletas[i]);
                var dx = a.X - modelo.X; var dy = a.Y - modelo.Y;
                // Only the distance across the fins' spacing counts, except in iso, where the full
                // planar distance is used.
                var d = datos.Horizontal ? Math.Abs(dy) : Math.Abs(dx);
                if (Modo == VistaAleta.Iso) d = Math.Sqrt(dx * dx + dy * dy);
                if (d < dist) { dist = d; mejor = i; }
            }
            return mejor;
        }

        private static bool Dentro(Point[] poligono, Point p)
        {
            // Even-odd crossing test with a ray to the right. The strict Y comparison lets only
            // edges that straddle p.Y pass, so the division never has a zero denominator.
            if (poligono.Length < 3) return false;
            var dentro = false;
            for (int i = 0, j = poligono.Length - 1; i < poligono.Length; j = i++)
            {
                if (poligono[i].Y > p.Y != poligono[j].Y > p.Y && p.X < (poligono[j].X - poligono[i].X) * (p.Y - poligono[i].Y) / (poligono[j].Y - poligono[i].Y) + poligono[i].X) dentro = !dentro;
            }
            return dentro;
        }

        public bool EditarEn(Point pantalla, bool ajustado)
        {
            var datos = _datos; var curva = CurvaActiva;
            // Needs data, an active curve and at least one fin.
            if (datos is null || curva is null || datos.Aletas.Count == 0) return false;
            var modelo = AModelo(pantalla);
            // Without a valid selection, the fin under the point is picked and stays selected.
            if (_seleccion < 0 || _seleccion >= datos.Aletas.Count) _seleccion = Localizar(modelo);
            var aleta = Seleccionada();
            if (aleta is null) return false;
            var valor = ValorDesde(modelo, aleta, curva, datos);
            if (ajustado) valor = Ajustado(valor);
            // The result of Fijar decides success; on false the event is not raised, and the mouse
            // handlers rebuild instead.
            if (!curva.Fijar(aleta.Thickness, valor, 0.05, 12)) return false;
            Cambiada?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // Largo de la aleta según la posición en el muro y dónde se ancle.
        private double Largo(double posicion, PerfilMuroPreview datos)
        {
            // Converts a coordinate along the fin direction into a length for the anchor. On a 3 m
            // span, 1 m anchored at the end gives 2 m, and centred gives 2 × |1 − 1.5| = 1 m;
            // otherwise the coordinate is used as is.
            var ancho = datos.Horizontal ? datos.AnchoM : datos.AltoM;
            return Anclaje switch
            {
                AnclajePerfil.Fin => ancho - posicion,
                AnclajePerfil.Centro => 2 * Math.Abs(posicion - ancho / 2),
                _ => posicion
            };
        }

        private double ValorDesde(Point modelo, AletaPerfil aleta, CurvaPerfil curva, PerfilMuroPreview datos)
        {
            var medio = EspesorM / 2;
            var n = CentroN(aleta);
            switch (Canal)
            {
                case CanalPerfil.Rotacion:
                    // In plan a vertical fin is seen end-on, so the pointer's angle around the fin
                    // centre (PosM, n) gives the rotation. It is shifted so that straight out from
                    // the wall is 0, then folded into -90..90.
                    if (Modo == VistaAleta.Planta && !aleta.Horizontal) return Plegar(Math.Atan2(modelo.Y - n, modelo.X - aleta.PosM) * 180 / Math.PI - 90);
                    // In the right view a horizontal fin is seen end-on: screen X is n and -Y is
                    // height, so the same angle reading applies around (n, PosM).
                    if (Modo == VistaAleta.Derecha && aleta.Horizontal) return Plegar(-Math.Atan2(-modelo.Y - aleta.PosM, modelo.X - n) * 180 / Math.PI);
                    return Lineal(modelo, curva);
                case CanalPerfil.Escala:
                    // Depth per unit of scale, with Escala floored at 0.05. FondoM 0.3 at scale
                    // 1.5 gives 0.2, so a pointer 0.4 past the wall face reads as scale 2.
                    var factor = aleta.FondoM / Math.Max(0.05, aleta.Escala);
                    if (factor < 1e-6) return Lineal(modelo, curva);
                    if (Modo == VistaAleta.Derecha) return (modelo.X - medio) / factor;
                    if (Modo == VistaAleta.Planta) return (modelo.Y - medio) / factor;
                    return Lineal(modelo, curva);
                case CanalPerfil.Altura:
                    // Length is read from the axis along the fin: X for horizontal fins, and -Y
                    // (height) for vertical ones.
                    if (aleta.Horizontal && (Modo == VistaAleta.Frente || Modo == VistaAleta.Planta)) return Largo(modelo.X, datos);
                    if (!aleta.Horizontal && (Modo == VistaAleta.Frente || Modo == VistaAleta.Derecha)) return Largo(-modelo.Y, datos);
                    return Lineal(modelo, curva);
                default:
                    return Lineal(modelo, curva);
            }
        }

        /// <summary>
        /// Folds an angle into -90..90 by half turns; 120 becomes -60 and -135 becomes 45.
        /// </summary>
        private static double Plegar(double grados)
        {
            while (grados > 90) grados -= 180;
            while (grados < -90) grados += 180;
            return grados;
        }

        // Sin lectura geométrica: la altura en pantalla recorre el rango de la curva.
        private double Lineal(Point modelo, CurvaPerfil curva)
        {
            // Maps the pointer's height within the fit bounds to the curve range: the bottom gives
            // Minimo, the top Maximo, and a quarter of the way up gives Minimo + 0.25 × range. The
            // value is not clamped to the range.
            var arriba = _limites.Y; var abajo = _limites.Y + _limites.Height;
            if (abajo - arriba <= 1e-9) return curva.Minimo;
            var t = (abajo - modelo.Y) / (abajo - arriba);
            return curva.Minimo + t * (curva.Maximo - curva.Minimo);
        }

        /// <summary>
        /// Shift snapping: angles to 5°, spacing to whole units, and scale and length to 0.05;
        /// 12.4° becomes 10 and 0.47 becomes 0.45.
        /// </summary>
        private double Ajustado(double valor) => Canal switch
        {
            CanalPerfil.Rotacion => Math.Round(valor / 5) * 5,
            CanalPerfil.Torsion => Math.Round(valor / 5) * 5,
            CanalPerfil.Separacion => Math.Round(valor),
            _ => Math.Round(valor / 0.05) * 0.05
        };

        private void EnBotonIzquierdo(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside the value editor are left to the editor.
            if (EsDelEditor(e.OriginalSource)) return;
            e.Handled = true;
            var pantalla = e.GetPosition(this);
            _ultimo = pantalla;
            // A click while the editor is open only applies its value and closes it.
            if (_editor is not null) { CerrarEditor(true); return; }
            _seleccion = Localizar(AModelo(pantalla));
            // A double-click rebuilds so the new selection is outlined, then opens the editor
            // instead of starting a drag.
            if (e.ClickCount == 2) { Reconstruir(); AbrirEditor(pantalla); return; }
            _editando = true;
            // Capturing the mouse keeps move and up events coming while the drag leaves the
            // control.
            CaptureMouse();
            // A failed edit still rebuilds, so the outline of the newly picked fin appears.
            if (!EditarEn(pantalla, Teclado.Ajuste)) Reconstruir();
        }

        private void EnBotonDerecho(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // A right-button drag pans the view through EnMover.
            _girandoVista = true;
            _ultimo = e.GetPosition(this);
            CaptureMouse();
        }

        private void EnMover(object sender, MouseEventArgs e)
        {
            if (EsDelEditor(e.OriginalSource)) return;
            var pantalla = e.GetPosition(this);
            if (_girandoVista && e.RightButton == MouseButtonState.Pressed)
            {
                // The pan adds the pointer delta in screen pixels.
                _pan += pantalla - _ultimo;
                _ultimo = pantalla;
                InvalidateVisual();
                e.Handled = true;
                return;
            }
            if (_editando && e.LeftButton == MouseButtonState.Pressed)
            {
                if (!EditarEn(pantalla, Teclado.Ajuste)) Reconstruir();
                _ultimo = pantalla;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Zooms about the pointer: the model point under it is taken before the change, then pan
        /// is solved so that point maps back to the same screen position. Each notch multiplies or
        /// divides the zoom by 1.15.
        /// </summary>
        private void EnRueda(object sender, MouseWheelEventArgs e)
        {
            var sobre = e.GetPosition(this);
            var antes = AModelo(sobre);
            var z = _zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15);
            if (z < 0.4) z = 0.4;
            if (z > 20) z = 20;
            _zoom = z;
            // _escala was just refreshed by AModelo above, so k matches what the next Matriz call
            // will produce.
            var k = _escala * _zoom;
            var centro = new Point(_limites.X + _limites.Width / 2, _limites.Y + _limites.Height / 2);
            // From Matriz, screen = (model − centre) × k + size / 2 + pan; solving for pan with
            // screen = sobre and model = antes gives this.
            _pan = new Vector(sobre.X - (antes.X - centro.X) * k - ActualWidth / 2, sobre.Y - (antes.Y - centro.Y) * k - ActualHeight / 2);
            InvalidateVisual();
            e.Handled = true;
        }

        private void Soltar()
        {
            if (!_editando && !_girandoVista) return;
            _editando = false;
            _girandoVista = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        private void AbrirEditor(Point pantalla)
        {
            var aleta = Seleccionada();
            if (aleta is null) return;
            // Closing any previous editor first, without applying it, keeps at most one editor
            // open.
            CerrarEditor(false);
            // Angle and spacing channels show no decimals; scale and length show two.
            var decimales = Canal == CanalPerfil.Rotacion || Canal == CanalPerfil.Torsion || Canal == CanalPerfil.Separacion ? 0 : 2;
            _editor = new TextBox
            {
                Text = Valor(aleta).ToString("F" + decimales.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture),
                Width = 60, Height = 20, FontSize = 11, Padding = new Thickness(3, 0, 3, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The shown text is kept, so closing the box untouched leaves the value unrounded.
            _editor.Tag = _editor.Text;
            // Placed 30 px left of and 26 px above the click, clamped inside the control.
            SetLeft(_editor, Math.Max(2, Math.Min(ActualWidth - 62, pantalla.X - 30)));
            SetTop(_editor, Math.Max(2, Math.Min(ActualHeight - 22, pantalla.Y - 26)));
            _editor.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { CerrarEditor(true); e.Handled = true; }
                else if (e.Key == Key.Escape) { CerrarEditor(false); e.Handled = true; }
            };
            // Losing focus applies the value, as Return does.
            _editor.LostKeyboardFocus += (s, e) => CerrarEditor(true);
            Children.Add(_editor);
            _editor.Focus();
            _editor.SelectAll();
        }

        private void CerrarEditor(bool aplicar)
        {
            var editor = _editor;
            // Clearing _editor before removing the box means a nested call, such as from
            // LostKeyboardFocus, finds nothing to close.
            _editor = null;
            if (editor is null) return;
            Children.Remove(editor);
            var curva = CurvaActiva; var aleta = Seleccionada();
            if (!aplicar || Equals(editor.Tag, editor.Text) || curva is null || aleta is null) return;
            // Parses with the current culture first, then with the invariant culture; text that
            // neither accepts is ignored.
            if (!double.TryParse(editor.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var valor))
                if (!double.TryParse(editor.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)) return;
            if (curva.Fijar(aleta.Thickness, valor, 0.05, 12)) Cambiada?.Invoke(this, EventArgs.Empty);
        }

        private bool EsDelEditor(object origen)
        {
            var editor = _editor;
            if (editor is null) return false;
            DependencyObject? d = origen as DependencyObject;
            while (d is not null)
            {
                if (ReferenceEquals(d, editor)) return true;
                // Walks up the visual parents from the event source; a source that is neither a
                // Visual nor a Visual3D ends the walk with false.
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null;
            }
            return false;
        }

        private static Brush Congelar(Brush b) { b.Freeze(); return b; }


        private static Color Mezclar(Color a, Color b, double t)
        {
            if (t < 0) t = 0; if (t > 1) t = 1;
            // Per-channel linear blend with t clamped to 0..1; results are truncated to bytes.
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        }

        // Modificadores leídos en el instante de cada evento.
        private static class Teclado
        {
            public static bool Ajuste => (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        }

        // Punto 3D: U a lo largo del muro, N a través del espesor, Z en altura.
        private struct Punto3
        {
            public double U, N, Z;
            public Punto3(double u, double n, double z) { U = u; N = n; Z = z; }
        }
    }
}
