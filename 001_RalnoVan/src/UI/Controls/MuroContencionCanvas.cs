/*
 * Draws a retaining wall and its reinforcement as pure vector graphics in one of three views, and
 * turns mouse and keyboard input into selection, hover, handle-drag and camera changes that the
 * host hears about through events. The host calls Mostrar with geometry, plan and config. OnRender
 * then picks the view, and each view first fits its own scale and origin and then paints concrete,
 * bars, dimensions, labels and handles in layers. Painting also records the screen-space strokes
 * and label boxes that the later hit tests read, so picking always reflects the last frame drawn.
 * The section and elevation views share _escala and _origen. The 3D view has its own centre and
 * scale, which depend on the current rotation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalnoVan.Services.MuroEspecial;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Lienzo dibujado de un muro de contención (sección, alzado y 3D) con sus
    /// manijas, cotas y rótulos, todo vectorial. Es un elemento sin controles
    /// hijos con cámara propia (acercar/panear, girar en 3D) y manijas en
    /// coordenadas de modelo.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Design",
        "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "Los recursos gráficos son de vida estática y se liberan con la aplicación.")]
    public sealed class MuroContencionCanvas : FrameworkElement
    {
        /// <summary>
        /// Pick tolerance in screen pixels. A bar counts as under the cursor when its edge is no
        /// more than this far away, so thin bars stay easy to hit at any zoom.
        /// </summary>
        private const double HitPx = 7.0;      // radio de pick de barra, pantalla
        /// <summary>
        /// Half the diagonal of a handle's diamond in pixels. ManijaEn accepts clicks up to this
        /// plus 4 px from the handle centre.
        /// </summary>
        private const double ManijaPx = 5.5;   // semieje del rombo

        /// <summary>
        /// User pan offset in pixels, added after the fit. Encuadrar resets it, and the wheel
        /// changes it so the point under the cursor stays put.
        /// </summary>
        private Vector _pan;
        /// <summary>
        /// Screen position of model point u=0, v=0. The Ajustar methods rewrite it on every paint
        /// and hit test, and Pantalla and Modelo convert through it.
        /// </summary>
        private Point _origen;                 // pantalla de u=0,v=0
        /// <summary>
        /// Centre of the usable area from the last fit. OnMouseWheel measures the cursor offset
        /// from it, so wheel zoom uses the layout of the previous paint.
        /// </summary>
        private Point _centroVista;            // centro del área útil (zoom)
        /// <summary>
        /// Screen point where a left-drag or middle-drag pan began. It is null when no pan is
        /// active, and OnMouseMove uses it as the pan flag.
        /// </summary>
        private Point? _panInicio;
        private Vector _panBase;

        /// <summary>
        /// Handle value when the drag began and its current clamped value. OnMouseLeftButtonUp
        /// compares the two to decide whether to confirm.
        /// </summary>
        private double _valorInicio;
        private double _valorVivo;

        /// <summary>
        /// True during a left-drag on empty space in 3D. Each mouse move then changes _giro and
        /// _inclinacion by the distance moved since the last event.
        /// </summary>
        private bool _rotando;                 // arrastre del 3D
        private Point _rotarInicio;
        private double _giro = -38.0;
        private double _inclinacion = 24.0;

        // --- Vistas 3D del tramo: giro antihorario alrededor del eje vertical
        //     y muestra que se inclina por delante.
        private const double GiroInicial = -38.0;   // ° de giro antihorario
        /// <summary>
        /// Encuadrar restores the rotation to these two angles.
        /// </summary>
        private const double InclinacionInicial = 24.0; // ° de muestra en 3D
        /// <summary>
        /// Longest stretch of wall drawn in 3D, in mm. A 6000 mm wall shows only its first 2400 mm.
        /// </summary>
        private const double TramoMaximo = 2400.0;
        /// <summary>
        /// Screen point of the 3D projection origin and the 3D pixels-per-mm. AjustarTres
        /// recomputes both on every 3D paint because the projected extent changes with the
        /// rotation.
        /// </summary>
        private Point _centro3;
        private double _escala3 = 1.0;
        /// <summary>
        /// Screen polylines of the 3D bars in paint order, far to near, with their group.
        /// GrupoEnTres reads them back.
        /// </summary>
        private readonly List<(List<Point> Puntos, GrupoMuro Grupo)> _trazos3 = new();

        /// <summary>
        /// Handle being dragged, or null. Mostrar re-binds it to the matching handle of a new plan
        /// so the drag survives a recalculation.
        /// </summary>
        private ManijaPlan? _manija;
        /// <summary>
        /// Handle under the cursor. It is compared by reference so the control repaints only when
        /// the hovered handle object changes.
        /// </summary>
        private ManijaPlan? _manijaSobre;
        private Point _arrastreInicio;
        /// <summary>
        /// Elevation bar segments in screen coordinates, filled during RenderAlzado and read by
        /// GrupoEnAlzado. Off-screen pieces are never added.
        /// </summary>
        private readonly List<(Point Inicio, Point Fin, GrupoMuro Grupo)> _trazos = new();
        private VistaMuro _vista = VistaMuro.Seccion;
        private bool _cotas = true;
        private bool _rotulos = true;
        /// <summary>
        /// Pixels kept beside the drawing for a label column when labels are on. Otherwise 60 px in
        /// section and 24 px in elevation.
        /// </summary>
        private const double ColumnaRotulos = 200.0;
        /// <summary>
        /// Extra ground shown, in mm, left and right of the wall's extent in section.
        /// </summary>
        private const double MargenTierraIzq = 500.0;
        private const double MargenTierraDer = 700.0;
        private bool _caraTierra = true;
        /// <summary>
        /// User zoom factor that multiplies the fitted scale. _escala is the resulting pixels per
        /// mm for section and elevation.
        /// </summary>
        private double _zoom = 1.0;
        private double _escala = 1.0;

        /// <summary>Nombre del grupo, ya localizado por el llamador.</summary>
        public Func<GrupoMuro, string> NombreGrupo { get; set; } = g => g.ToString();

        /// <summary>"{diámetro} c/{sep} {posición}" ya localizado.</summary>
        public Func<GrupoMuro, string> Etiqueta { get; set; } = _ => "";

        /// <summary>Nombre de la manija, ya localizado.</summary>
        public Func<ParametroMuro, string> NombreParametro { get; set; } = p => p.ToString();

        /// <summary>Resuelve una clave de traducción (cotas, rótulos).</summary>
        public Func<string, string> Texto { get; set; } = k => k;

        /// <summary>Cajas de los rótulos pintados, para el pick.</summary>
        private readonly List<(Rect Caja, GrupoMuro Grupo)> _cajasRotulo = new();

        /// <summary>
        /// Focusable lets OnKeyDown receive keys once a left click calls Focus. ClipToBounds keeps
        /// zoomed or panned drawing inside the control.
        /// </summary>
        public MuroContencionCanvas()
        {
            Focusable = true;
            ClipToBounds = true;
            FocusVisualStyle = null;
        }

        /// <summary>
        /// Set only through Mostrar. Painting and picking do nothing until all three are non-null.
        /// </summary>
        public GeometriaMuro? Geometria { get; private set; }
        public PlanMuro? Plan { get; private set; }
        public ArmadoMuroConfig? Config { get; private set; }

        /// <summary>
        /// Seleccionado is the group chosen by click, right click or Seleccionar. Resaltado is the
        /// group under the cursor. Both are compared with each bar's Grupo to choose halos and
        /// dimming.
        /// </summary>
        public GrupoMuro? Seleccionado { get; private set; }
        public GrupoMuro? Resaltado { get; private set; }

        /// <summary>Fires cuando cambia el grupo seleccionado (lo selecciona
        /// también clic derecho, no solo clic izquierdo).</summary>
        public event EventHandler? SeleccionCambiada;

        /// <summary>Fires cuando cambia el grupo bajo el cursor.</summary>
        public event EventHandler? ResaltadoCambiado;

        /// <summary>Fires mientras se arrastra una manija; el llamador
        /// redibuja sin regenerar (vista previa en vivo).</summary>
        public event EventHandler<ParametroMuroEventArgs>? ParametroCambiando;

        /// <summary>Fires al soltar la manija o al restituirla con doble clic.</summary>
        public event EventHandler<ParametroMuroEventArgs>? ParametroConfirmado;

        /// <summary>Clic derecho sobre una barra, con su posición.</summary>
        public event EventHandler<Point>? MenuPedido;

        /// <summary>Suprimir con un grupo seleccionado.</summary>
        public event EventHandler? AlternarPedido;

        /// <summary>Vista dibujada; al cambiarla se reencuadra.</summary>
        public VistaMuro Vista
        {
            get => _vista;
            set
            {
                // Setting the same view again does not reset the camera. A new view resets zoom,
                // pan and rotation through Encuadrar.
                if (_vista == value) return;
                _vista = value;
                Encuadrar();
            }
        }

        /// <summary>Cotas (espesores, alturas, pie, talón, largo).</summary>
        public bool MostrarCotas
        {
            get => _cotas;
            set { _cotas = value; InvalidateVisual(); }
        }

        /// <summary>Rótulos de cada grupo en columna junto al dibujo, con
        /// una línea hasta su barra.</summary>
        public bool MostrarRotulos
        {
            get => _rotulos;
            set { _rotulos = value; InvalidateVisual(); }
        }

        /// <summary>Cara que se ve en alzado: la de tierra o la libre.</summary>
        public bool CaraTierraEnAlzado
        {
            get => _caraTierra;
            set { _caraTierra = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Entry point for new data. It swaps in the model and repaints, either keeping the current
        /// camera or resetting it when encuadrar is true.
        /// </summary>
        public void Mostrar(
            GeometriaMuro geometria,
            PlanMuro plan,
            ArmadoMuroConfig config,
            bool encuadrar)
        {
            Geometria = geometria;
            Plan = plan;
            Config = config;

            // El recálculo crea manijas nuevas: la arrastrada se busca en el plan nuevo.
            if (_manija != null)
                _manija = plan.Manijas.FirstOrDefault(m =>
                    m.Parametro == _manija.Parametro && m.Grupo == _manija.Grupo) ?? _manija;

            // Either path only invalidates. The actual fit happens in the next OnRender.
            if (encuadrar) Encuadrar();
            else InvalidateVisual();
        }

        /// <summary>
        /// Raises SeleccionCambiada only when the group really changes. Seleccionar(null) clears
        /// the selection, which hides the handles and undims every bar.
        /// </summary>
        public void Seleccionar(GrupoMuro? grupo)
        {
            if (Seleccionado == grupo) return;
            Seleccionado = grupo;
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>Vuelve a la vista entera: el ajuste se rehace en el
        /// siguiente pintado.</summary>
        public void Encuadrar()
        {
            // Resets zoom, pan and the 3D angles. The scale and origin are rebuilt by the view's
            // Ajustar method on the next paint, so the fit always matches the current size.
            _zoom = 1.0;
            _pan = default;
            _giro = GiroInicial;
            _inclinacion = InclinacionInicial;
            InvalidateVisual();
        }

        /// <summary>Acerca paso a paso desde un botón.</summary>
        public void Acercar(double factor)
        {
            // Unlike the wheel, this zooms about the centre of the usable area because the pan is
            // left unchanged. The bounds 0.3 and 25 are the same ones the wheel passes.
            _zoom = SessionService.Clamp(_zoom * factor, 0.3, 25.0);
            InvalidateVisual();
        }

        /// <summary>
        /// The paper background is always painted. The model is drawn only when all three inputs
        /// exist and the control is at least 40×40 px.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var area = new Rect(0, 0, ActualWidth, ActualHeight);
            dc.DrawRectangle(
                Papel,
                null,
                area);

            if (Geometria == null || Plan == null || Config == null
                || ActualWidth < 40 || ActualHeight < 40) return;

            // Any view value other than Alzado or TresD falls back to the section.
            switch (_vista)
            {
                case VistaMuro.Alzado: RenderAlzado(dc); break;
                case VistaMuro.TresD: RenderTres(dc); break;
                default: RenderSeccion(dc); break;
            }
        }

        #region Modelo y pantalla

        /// <summary>
        /// Model to screen: u grows right and v grows up, so v is subtracted. With _origen (300,
        /// 500) and _escala 0.1, the point (1000, 2000) maps to (400, 300).
        /// </summary>
        private Point Pantalla(double u, double v) => new(
            _origen.X + u * _escala, _origen.Y - v * _escala);

        /// <summary>
        /// Exact inverse of Pantalla, used to turn drag positions back into millimetres.
        /// </summary>
        private PuntoMuro Modelo(Point p) => new(
            (p.X - _origen.X) / _escala, (_origen.Y - p.Y) / _escala);

        /// <summary>Mismo controlador de armado que el grupo seleccionado.</summary>
        private bool Relacionado(GrupoMuro grupo) =>
            Seleccionado.HasValue
            && ArmadoMuroConfig.Controlador(grupo) == ArmadoMuroConfig.Controlador(Seleccionado.Value);

        /// <summary>Manijas visibles: solo en sección y con un grupo
        /// seleccionado, las de los grupos relacionados.</summary>
        private IEnumerable<ManijaPlan> ManijasVisibles()
        {
            // Handles are offered only in section and only while a group is selected. Then every
            // handle whose group shares the selection's controller is shown.
            if (Plan == null || !Seleccionado.HasValue || _vista != VistaMuro.Seccion)
                return Enumerable.Empty<ManijaPlan>();
            return Plan.Manijas.Where(m => Relacionado(m.Grupo));
        }

        /// <summary>
        /// Returns the first visible handle within reach. With overlapping handles, the one earlier
        /// in Plan.Manijas wins.
        /// </summary>
        private ManijaPlan? ManijaEn(Point p)
        {
            foreach (var m in ManijasVisibles())
                if ((Pantalla(m.Punto.U, m.Punto.V) - p).Length <= ManijaPx + 4.0) return m;
            return null;
        }

        /// <summary>
        /// Wheel zoom about the cursor: each notch multiplies or divides the zoom by 1.15, and the
        /// pan changes so the model point under the cursor keeps its screen position.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (Geometria == null) return;

            Point raton = e.GetPosition(this);
            double zoom = SessionService.Clamp(
                _zoom * (e.Delta > 0 ? 1.15 : 1.0 / 1.15), 0.3, 25.0);
            double r = zoom / _zoom;
            // Cursor offset from the fitted centre without the pan, which equals the model offset
            // times the old scale. Scaling by r moves it to desde·r, so the pan must change by
            // desde·(1−r). With desde (100, 0) and r 1.15, the pan shifts 15 px left.
            Vector desde = raton - _centroVista - _pan;
            _pan += desde * (1.0 - r);

            _zoom = zoom;
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Left button, in priority order: a double click resets a handle or the view, then a
        /// handle starts a drag, then a bar is selected, and empty space starts a rotation in 3D or
        /// a pan elsewhere.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            if (Geometria == null) return;
            Point raton = e.GetPosition(this);

            // A double click on a handle raises ParametroConfirmado with 0.0 to restore its
            // automatic value. A double click on empty space reframes. On a bar it does nothing
            // more, because the first click already selected it.
            if (e.ClickCount == 2)
            {
                // Doble clic en una manija: restituye su valor automático. Si
                // no, vuelve a la vista entera.
                ManijaPlan? manijaDoble = ManijaEn(raton);
                if (manijaDoble != null)
                {
                    ParametroConfirmado?.Invoke(
                        this, new ParametroMuroEventArgs(manijaDoble.Parametro, 0.0));
                    e.Handled = true;
                }
                else if (GrupoEn(raton) == null) Encuadrar();
                e.Handled = true;
                return;
            }

            // Starting a drag stores the press point and the handle value. OnMouseMove measures
            // from this fixed start rather than from the previous event, so errors do not build
            // up.
            ManijaPlan? manija = ManijaEn(raton);
            if (manija != null)
            {
                _manija = manija;
                _arrastreInicio = raton;
                _valorInicio = manija.Valor;
                _valorVivo = manija.Valor;
                CaptureMouse();
                e.Handled = true;
                return;
            }

            // Clicking a bar selects its group without capturing the mouse.
            GrupoMuro? grupo = GrupoEn(raton);
            if (grupo != null)
            {
                Seleccionar(grupo);
                e.Handled = true;
                return;
            }

            // Empty space: in 3D the drag rotates and elsewhere it pans. Both capture the mouse so
            // the drag goes on outside the control.
            if (_vista == VistaMuro.TresD)
            {
                _rotando = true;
                _rotarInicio = raton;
            }
            else
            {
                _panInicio = raton;
                _panBase = _pan;
            }
            CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// On right-button release, a bar is selected first and then MenuPedido gives its position.
        /// A right click on empty space does nothing and leaves the event unhandled.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (Geometria == null) return;
            Point raton = e.GetPosition(this);
            GrupoMuro? grupo = GrupoEn(raton);
            if (grupo == null) return;
            Seleccionar(grupo);
            MenuPedido?.Invoke(this, raton);
            e.Handled = true;
        }

        /// <summary>
        /// The middle button pans in every view, 3D included, using the same pan state as a
        /// left-drag.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton != MouseButton.Middle) return;
            _panInicio = e.GetPosition(this);
            _panBase = _pan;
            CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Ends only a middle-button pan. A left-drag pan ends in OnMouseLeftButtonUp.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.ChangedButton == MouseButton.Middle && _panInicio != null)
            {
                _panInicio = null;
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// A drag in progress takes precedence: handle drag first, then rotation, then pan. Only
        /// when none is active does the move update hover, cursor and highlight.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Geometria == null) return;
            Point raton = e.GetPosition(this);

            if (_manija != null)
            {
                PuntoMuro a = Modelo(_arrastreInicio);
                PuntoMuro b = Modelo(raton);
                // Projects the drag, converted to millimetres, onto the handle's axis. With Eje
                // (1, 0) and _escala 0.1, a 50 px move right gives 500 mm.
                double mm = (b.U - a.U) * _manija.Eje.U + (b.V - a.V) * _manija.Eje.V;
                // The upper bound is never below Minimo, so a handle whose Maximo is less than
                // Minimo is held at Minimo. The control itself does not repaint here; the host is
                // expected to redraw through Mostrar.
                _valorVivo = SessionService.Clamp(_valorInicio + mm, _manija.Minimo, Math.Max(_manija.Minimo, _manija.Maximo));
                ParametroCambiando?.Invoke(this, new ParametroMuroEventArgs(_manija.Parametro, _valorVivo));
                return;
            }

            if (_rotando)
            {
                Vector d = raton - _rotarInicio;
                _rotarInicio = raton;
                // Horizontal motion turns the view by 0.45° per pixel without limit. Vertical
                // motion tilts it by 0.35° per pixel, with the bounds -15 and 85 passed to Clamp.
                _giro += d.X * 0.45;
                _inclinacion = SessionService.Clamp(_inclinacion + d.Y * 0.35, -15, 85);
                InvalidateVisual();
                return;
            }

            // The pan follows the total distance from the start point, added to the pan at that
            // moment.
            if (_panInicio != null)
            {
                _pan = _panBase + (raton - _panInicio.Value);
                InvalidateVisual();
                return;
            }

            // Hovering a handle shows a resize cursor along the handle's stronger axis component.
            // Otherwise the cursor becomes a hand over a bar and a move cursor over empty 3D
            // space.
            ManijaPlan? sobre = ManijaEn(raton);
            if (!ReferenceEquals(sobre, _manijaSobre))
            {
                _manijaSobre = sobre;
                InvalidateVisual();
            }

            if (sobre != null)
                Cursor = Math.Abs(sobre.Eje.U) > Math.Abs(sobre.Eje.V)
                    ? Cursors.SizeWE : Cursors.SizeNS;
            else
            {
                // Resaltado changes, and its event fires, only when the cursor is not over a
                // handle. While a handle is hovered the previous highlight stays.
                GrupoMuro? grupo = GrupoEn(raton);
                Cursor = grupo != null
                    ? Cursors.Hand
                    : (_vista == VistaMuro.TresD ? Cursors.SizeAll : Cursors.Arrow);
                if (Resaltado != grupo)
                {
                    Resaltado = grupo;
                    ResaltadoCambiado?.Invoke(this, EventArgs.Empty);
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Releasing a handle always clears the drag and repaints.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_manija != null)
            {
                ManijaPlan manija = _manija;
                double valor = _valorVivo;
                _manija = null;
                ReleaseMouseCapture();
                // A change of 0.5 mm or less is treated as a click and no confirm event is raised,
                // even though ParametroCambiando may already have fired with nearly the start
                // value.
                if (Math.Abs(valor - _valorInicio) > 0.5)
                    ParametroConfirmado?.Invoke(this, new ParametroMuroEventArgs(manija.Parametro, valor));
                InvalidateVisual();
            }
            else if (_rotando || _panInicio != null)
            {
                _rotando = false;
                _panInicio = null;
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Clears both hover states and raises ResaltadoCambiado once, but only if something was
        /// hovered, so leaving an idle control causes no event.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (Resaltado == null && _manijaSobre == null) return;
            Resaltado = null;
            _manijaSobre = null;
            ResaltadoCambiado?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// Losing the capture ends any handle drag, rotation or pan in progress; a handle drag is
        /// confirmed at its last value, as a release would.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (_manija == null && !_rotando && _panInicio == null) return;
            ManijaPlan? manija = _manija;
            _manija = null;
            _rotando = false;
            _panInicio = null;
            if (manija != null && Math.Abs(_valorVivo - _valorInicio) > 0.5)
                ParametroConfirmado?.Invoke(this, new ParametroMuroEventArgs(manija.Parametro, _valorVivo));
            InvalidateVisual();
        }

        /// <summary>
        /// Delete asks the host to toggle the selected group and is left unhandled when nothing is
        /// selected. Escape clears the selection, Home reframes, and plus or minus zoom by 1.2
        /// about the centre.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                case Key.Delete:
                    if (Seleccionado != null)
                    {
                        AlternarPedido?.Invoke(this, EventArgs.Empty);
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    Seleccionar(null);
                    e.Handled = true;
                    break;
                case Key.Home:
                    Encuadrar();
                    e.Handled = true;
                    break;
                case Key.Add:
                case Key.OemPlus:
                    Acercar(1.2);
                    e.Handled = true;
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    Acercar(1.0 / 1.2);
                    e.Handled = true;
                    break;
            }
        }

        #endregion

        #region Pintado

        /// <summary>El grupo de la vista actual que cae bajo el cursor.</summary>
        private GrupoMuro? GrupoEn(Point p) => _vista switch
        {
            VistaMuro.Alzado => GrupoEnAlzado(p),
            VistaMuro.TresD => GrupoEnTres(p),
            _ => GrupoEnSeccion(p)
        };

        /// <summary>Grupo → color de presentación: cara de tierra rosa, cara
        /// libre violeta, horizontales naranja, corona verde azulado, zapata
        /// azul, longitudinales cian, dentellón verde.</summary>
        private static Color ColorDe(GrupoMuro grupo) => grupo switch
        {
            GrupoMuro.VerticalTierra or GrupoMuro.Baston or GrupoMuro.ArranqueTierra => Color.FromRgb(214, 51, 108),
            GrupoMuro.VerticalLibre or GrupoMuro.ArranqueLibre => Color.FromRgb(156, 54, 181),
            GrupoMuro.HorizontalTierra or GrupoMuro.HorizontalLibre => Color.FromRgb(232, 89, 12),
            GrupoMuro.Corona => Color.FromRgb(12, 166, 120),
            GrupoMuro.ZapataInferior or GrupoMuro.ZapataSuperior => Color.FromRgb(25, 113, 194),
            GrupoMuro.LongInferior or GrupoMuro.LongSuperior => Color.FromRgb(16, 152, 173),
            GrupoMuro.Dentellon => Color.FromRgb(43, 138, 62),
            _ => Color.FromRgb(92, 148, 13)
        };

        /// <summary>
        /// Builds a new frozen brush from the group colour on each call.
        /// </summary>
        private static Brush PincelDe(GrupoMuro grupo)
        {
            Color c = ColorDe(grupo);
            return Solido(c.R, c.G, c.B);
        }

        /// <summary>
        /// A null text becomes empty. Formatting uses the invariant culture and Segoe UI, SemiBold
        /// when negrita is set.
        /// </summary>
        private FormattedText Formato(string texto, double tamano, Brush pincel,
            bool negrita = false) => new(
            texto ?? "",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"),
                FontStyles.Normal, negrita ? FontWeights.SemiBold : FontWeights.Normal,
                FontStretches.Normal),
            tamano,
            pincel);

        /// <summary>Metros con dos decimales (todas las cotas del diseño).</summary>
        private static string Metros(double mm) =>
            (mm / 1000.0).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Round caps and joins keep thick bar strokes and dimension ticks free of corners. The pen
        /// is frozen before it is returned.
        /// </summary>
        private static Pen Lapiz(Brush pincel, double grosor, bool punteado = false)
        {
            var pen = new Pen(pincel, grosor)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            // In WPF, dash lengths are multiples of the pen thickness, so this gives 4 on and 3
            // off at any width.
            if (punteado) pen.DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0.0);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Frozen so the static brushes can be shared between paints.
        /// </summary>
        private static SolidColorBrush Solido(byte r, byte g, byte b, byte a = 255)
        {
            var brocha = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brocha.Freeze();
            return brocha;
        }

        /// <summary>
        /// Screen distance from p to segment ab. The projection parameter t is kept between 0 and 1
        /// so the end points are the nearest points beyond the ends, and a segment shorter than
        /// about 1e-9 counts as the point a.
        /// </summary>
        private static double DistanciaSegmento(Point p, Point a, Point b)
        {
            Vector v = b - a;
            double l = v.LengthSquared;
            double t = l < 1e-9 ? 0.0 : SessionService.Clamp((p - a) * v / l, 0.0, 1.0);
            return (p - (a + v * t)).Length;
        }

        /// <summary>
        /// One figure through the points. Closed polygons are filled, while open ones (bar paths)
        /// are stroked only. An empty list gives an empty geometry.
        /// </summary>
        private static StreamGeometry Poligono(IList<Point> puntos, bool cerrado)
        {
            var g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                if (puntos.Count > 0)
                {
                    ctx.BeginFigure(puntos[0], cerrado, cerrado);
                    ctx.PolyLineTo(puntos.Skip(1).ToList(), true, true);
                }
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Fills the region, then clips to it and draws 45° lines every paso px. Each line rises
        /// from (x, bottom) to (x + height, top). Starting at left − height lets the lines that
        /// begin outside the box still cross its lower-left corner.
        /// </summary>
        private void Tramar(DrawingContext dc, Geometry region, Brush fondo, Brush trama,
            double paso = 9.0)
        {
            dc.DrawGeometry(fondo, null, region);
            Rect b = region.Bounds;
            if (b.IsEmpty) return;

            dc.PushClip(region);
            Pen lapiz = Lapiz(trama, 0.8);
            for (double x = b.Left - b.Height; x < b.Right; x += paso)
                dc.DrawLine(lapiz, new Point(x, b.Bottom), new Point(x + b.Height, b.Top));
            dc.Pop();
        }

        /// <summary>
        /// Dark tooltip placed 12 px up and to the right of the point. It flips to the left if it
        /// would pass the right edge and drops below the point if it would pass the top.
        /// </summary>
        private void Globo(DrawingContext dc, Point cerca, string texto)
        {
            FormattedText ft = Formato(texto, 11.0, Brushes.White, true);
            var caja = new Rect(cerca.X + 12, cerca.Y - ft.Height - 12,
                ft.Width + 14, ft.Height + 8);
            if (caja.Right > ActualWidth - 4) caja.X = cerca.X - caja.Width - 12;
            if (caja.Top < 4) caja.Y = cerca.Y + 12;
            dc.DrawRoundedRectangle(TipoFondo, null, caja, 5, 5);
            dc.DrawText(ft, new Point(caja.X + 7, caja.Y + 4));
        }

        /// <summary>
        /// Vertical gradient from light to slightly darker grey for concrete faces, frozen once for
        /// the static field.
        /// </summary>
        private static Brush CrearGradiente()
        {
            var brocha = new LinearGradientBrush(
                Color.FromRgb(243, 244, 246), Color.FromRgb(221, 225, 230), 90.0);
            brocha.Freeze();
            return brocha;
        }

        #endregion

        #region Sección

        /// <summary>
        /// Static frozen brushes shared by all views. The last argument of Solido is alpha, so
        /// halos and overlap zones are translucent.
        /// </summary>
        private static readonly Brush ZonaTraslape = Solido(247, 103, 7, 34);
        private static readonly Brush Papel = Solido(252, 252, 253);
        private static readonly Brush ConcretoArriba = Solido(241, 243, 245);
        private static readonly Brush ConcretoBorde = Solido(73, 80, 87);
        private static readonly Brush Cota = Solido(108, 117, 125);
        private static readonly Brush Sutil = Solido(173, 181, 189);
        private static readonly Brush Seleccion = Solido(28, 126, 214);
        private static readonly Brush Halo = Solido(51, 154, 240, 85);
        private static readonly Brush HaloSuave = Solido(51, 154, 240, 42);
        private static readonly Brush Terreno = Solido(244, 235, 221);
        private static readonly Brush TramaTerreno = Solido(201, 162, 126, 176);
        private static readonly Brush Relleno = Solido(248, 238, 224);
        private static readonly Brush TramaRelleno = Solido(209, 91, 75, 144);
        private static readonly Brush Agua = Solido(231, 245, 255);
        private static readonly Brush TipoFondo = Solido(33, 37, 41, 230);
        private static readonly Brush ConcretoGradiente = CrearGradiente();

        /// <summary>Caja de modelo de la sección: el muro con márgenes de
        /// tierra a cada lado, desde la barra más baja hasta la corona.</summary>
        private (double Izq, double Der, double Abajo, double Arriba) LimitesSeccion()
        {
            // Used both for fitting and for drawing the ground, so the drawn ground always fills
            // the fitted box.
            GeometriaMuro g = Geometria!;
            (double izq, double der) = g.Extension();
            // The lowest concrete is the key bottom, else the footing bottom, else the wall base
            // at 0. Bars reaching lower push it down further.
            double abajo = g.TieneDentellon ? g.FondoDentellon : g.TieneZapata ? g.FondoZapata : 0.0;
            if (Plan != null && Plan.Barras.Count > 0)
                abajo = Math.Min(abajo, Plan.Barras.SelectMany(b => b.Puntos).Min(p => p.V));
            // Adds the ground margins left and right and 250 mm below. The top is the wall height,
            // so the crown touches the top of the fitted box.
            return (izq - MargenTierraIzq, der + MargenTierraDer, abajo - 250.0, g.Altura);
        }

        /// <summary>
        /// Fits the section box into the control minus the space reserved for labels and
        /// dimensions, then applies zoom and pan.
        /// </summary>
        private void AjustarSeccion()
        {
            (double izq, double der, double abajo, double arriba) = LimitesSeccion();

            double reservaIzq = _rotulos ? ColumnaRotulos : 60.0;
            double reservaDer = _rotulos ? ColumnaRotulos : 60.0;
            double reservaArriba = _cotas ? 48 : 24;
            double reservaAbajo = _cotas ? 70 : 24;
            double anchoUtil = Math.Max(40, ActualWidth - reservaIzq - reservaDer);
            double altoUtil = Math.Max(40, ActualHeight - reservaArriba - reservaAbajo);

            // The tighter axis sets the scale so the whole box fits. With 600×400 px usable and a
            // 3000×4000 mm box, s = min(0.2, 0.1) = 0.1 px/mm.
            double s = Math.Min(anchoUtil / Math.Max(1, der - izq),
                altoUtil / Math.Max(1, arriba - abajo));
            _escala = s * _zoom;

            double centroX = reservaIzq + anchoUtil / 2;
            double centroY = reservaArriba + altoUtil / 2;
            _centroVista = new Point(centroX, centroY);

            double centroModeloU = (izq + der) / 2;
            double centroModeloV = (abajo + arriba) / 2;
            // Places the model box centre at the usable centre, plus the pan. Y uses + because
            // screen y grows downward.
            _origen = new Point(
                centroX - centroModeloU * _escala + _pan.X,
                centroY + centroModeloV * _escala + _pan.Y);
        }

        private Point Pantalla(PuntoMuro p) => Pantalla(p.U, p.V);

        /// <summary>
        /// Layers go from back to front: ground, fill or water, fill over the toe, concrete, joint
        /// line, part names, bars, dimensions, labels and handles last.
        /// </summary>
        private void RenderSeccion(DrawingContext dc)
        {
            GeometriaMuro g = Geometria!;
            PlanMuro plan = Plan!;
            ArmadoMuroConfig c = Config!;
            // Clearing the label boxes here means picking between paints sees only the boxes of
            // the frame just drawn.
            AjustarSeccion();
            _cajasRotulo.Clear();

            // Terreno de apoyo.
            (double izq, double der, double abajo, double vTierra) = LimitesSeccion();

            var terreno = Poligono(new[]
            {
                Pantalla(izq, 0), Pantalla(der, 0), Pantalla(der, abajo),
                Pantalla(izq, abajo)
            }, true);
            Tramar(dc, terreno, Terreno, TramaTerreno, 10.0);

            double altura = g.Altura;
            // A cistern shows water on the earth side up to 85% of the height. Other types show
            // hatched fill up to the crown with a ground line on top.
            if (c.Tipo == TipoMuro.Cisterna)
            {
                var agua = Poligono(new[]
                {
                    Pantalla(g.TierraBase, 0), Pantalla(der, 0),
                    Pantalla(der, altura * 0.85), Pantalla(g.TierraEn(altura * 0.85), altura * 0.85)
                }, true);
                dc.DrawGeometry(Agua, Lapiz(Solido(0x74, 0xC0, 0xFC), 1.0), agua);
            }
            else
            {
                var tierra = Poligono(new[]
                {
                    Pantalla(g.TierraBase, 0), Pantalla(der, 0), Pantalla(der, altura),
                    Pantalla(g.TierraCorona, altura)
                }, true);
                Tramar(dc, tierra, Relleno, TramaRelleno);
                dc.DrawLine(Lapiz(Solido(0x8D, 0x5B, 0x3A), 1.4),
                    Pantalla(g.TierraCorona, altura), Pantalla(der, altura));
            }

            // Only cantilever walls with a footing show fill over the toe. Its height is 18% of
            // the wall height, at most 600 mm.
            if (c.Tipo == TipoMuro.Contencion && g.TieneZapata)
            {
                // Relleno encima de la puntera.
                double alturaCeja = Math.Min(600.0, altura * 0.18);
                var sobreZapata = Poligono(new[]
                {
                    Pantalla(izq, 0), Pantalla(0, 0),
                    Pantalla(g.LibreEn(alturaCeja), alturaCeja), Pantalla(izq, alturaCeja)
                }, true);
                Tramar(dc, sobreZapata, Relleno, TramaRelleno);
                dc.DrawLine(Lapiz(Solido(0x8D, 0x5B, 0x3A), 1.2),
                    Pantalla(izq, alturaCeja), Pantalla(g.LibreEn(alturaCeja), alturaCeja));
            }

            // Hormigón.
            var concreto = Poligono(g.Contorno().Select(Pantalla).ToList(), true);
            // The concrete outline comes from the geometry's contour, turned into screen points
            // and closed.
            dc.DrawGeometry(ConcretoGradiente, Lapiz(ConcretoBorde, 1.5), concreto);

            if (g.TieneZapata)
                dc.DrawLine(Lapiz(Cota, 1.0, true), Pantalla(0, 0), Pantalla(g.TierraBase, 0));

            // Part names go under the bars so the steel stays readable.
            Partes(dc, g, c);
            BarrasSeccion(dc, plan);
            if (_cotas) CotasSeccion(dc, g);
            if (_rotulos) RotulosSeccion(dc, plan);
            ManijasSeccion(dc);
        }

        /// <summary>El trazo de la barra desplazado en u según su grupo
        /// (arranques ±1,2 D, bastón −2,4 D) para que no se encime con la
        /// vertical.</summary>
        private List<PuntoMuro> Trazo(BarraPlan b)
        {
            // Starter bars shift 1.2 D and the extra bar 2.4 D away from the vertical they sit
            // beside. With D = 16 the extra bar moves 38.4 mm toward negative u.
            double desplaza = b.Grupo switch
            {
                GrupoMuro.ArranqueTierra => -b.Diametro * 1.2,
                GrupoMuro.Baston => -b.Diametro * 2.4,
                GrupoMuro.ArranqueLibre => b.Diametro * 1.2,
                _ => 0.0
            };
            // An unshifted bar returns its own point list. Otherwise a new list is built and the
            // plan is left unchanged.
            return Math.Abs(desplaza) < 1e-9
                ? b.Puntos
                : b.Puntos.Select(p => new PuntoMuro(p.U + desplaza, p.V)).ToList();
        }

        /// <summary>Las barras en sección primero y las longitudinales
        /// encima, para que sus puntos se lean sobre el trazo.</summary>
        private void BarrasSeccion(DrawingContext dc, PlanMuro plan)
        {
            // A stable sort that puts longitudinal bars last so their dots are painted over the
            // section paths.
            var ordenadas = plan.Barras
                .OrderBy(b => b.Forma == FormaBarra.Longitudinal ? 1 : 0)
                .ToList();

            foreach (BarraPlan b in ordenadas)
            {
                // Seleccionada means the bar's group is selected, relacionada that it shares the
                // selected group's controller, and resaltada that it is hovered. Vinculada means a
                // selection exists but the bar is neither of the first two, and such bars are
                // dimmed.
                bool seleccionada = Seleccionado == b.Grupo;
                bool relacionada = !seleccionada && Relacionado(b.Grupo);
                bool resaltada = Resaltado == b.Grupo;
                bool vinculada = Seleccionado.HasValue && !seleccionada && !relacionada;
                Brush pincel = PincelDe(b.Grupo);

                // Each PushOpacity is matched by the Pop at the end of the loop body.
                if (vinculada) dc.PushOpacity(0.32);

                if (b.Forma == FormaBarra.Seccion)
                {
                    var puntos = Trazo(b).Select(Pantalla).ToList();
                    // The stroke width is the true diameter at the current scale, but never
                    // thinner than 1.7 px. The halo is 8 px wider when selected and 5 px wider
                    // when hovered or related.
                    double grosor = Math.Max(1.7, b.Diametro * _escala);
                    StreamGeometry geo = Poligono(puntos, false);

                    if (seleccionada || resaltada || relacionada)
                        dc.DrawGeometry(null,
                            Lapiz(seleccionada ? Halo : HaloSuave,
                                grosor + (seleccionada ? 8.0 : 5.0)), geo);

                    AceroRealista.Tubo(
                        dc, puntos, false, grosor,
                        AceroRealista.Tono(pincel, 0.32),
                        2.0 * b.Diametro * _escala);
                }
                else
                {
                    // Longitudinal bars are dots with a radius of at least 2.6 px, haloed with the
                    // same rules as section bars.
                    double radio = Math.Max(2.6, b.Diametro / 2 * _escala);
                    Color tono = AceroRealista.Tono(pincel, 0.32);
                    foreach (PuntoMuro p in b.Puntos)
                    {
                        Point pt = Pantalla(p);
                        if (seleccionada || resaltada || relacionada)
                            dc.DrawEllipse(seleccionada ? Halo : HaloSuave, null, pt,
                                radio + (seleccionada ? 5.0 : 3.5),
                                radio + (seleccionada ? 5.0 : 3.5));
                        AceroRealista.Seccion(dc, pt, radio, tono);
                    }
                }

                if (vinculada) dc.Pop();
            }
        }

        /// <summary>
        /// Picks the group under a point in section, checking label boxes first and then the
        /// nearest bar.
        /// </summary>
        private GrupoMuro? GrupoEnSeccion(Point p)
        {
            if (Plan == null) return null;
            // Recomputes scale and origin because elevation shares them, so screen positions here
            // match the section as painted.
            AjustarSeccion();

            // A click on a label selects its group even when no bar is near.
            foreach ((Rect r, GrupoMuro g) in _cajasRotulo)
                if (r.Contains(p)) return g;

            GrupoMuro? mejor = null;
            double mejorDist = double.MaxValue;
            foreach (BarraPlan b in Plan.Barras)
            {
                double dist;
                if (b.Forma == FormaBarra.Seccion)
                {
                    var puntos = Trazo(b).Select(Pantalla).ToList();
                    dist = double.MaxValue;
                    for (int i = 0; i + 1 < puntos.Count; i++)
                        dist = Math.Min(dist, DistanciaSegmento(p, puntos[i], puntos[i + 1]));
                    // Distance to the bar's edge, not its centre line. A point inside a thick
                    // stroke gives a negative value and beats thinner neighbours.
                    dist -= Math.Max(1.7, b.Diametro * _escala) / 2;
                }
                else
                {
                    double radio = Math.Max(2.6, b.Diametro / 2 * _escala);
                    dist = b.Puntos.Count == 0 ? double.MaxValue
                        : b.Puntos.Min(q => (Pantalla(q) - p).Length) - radio;
                }

                if (dist < mejorDist)
                {
                    mejorDist = dist;
                    mejor = b.Grupo;
                }
            }
            // The nearest bar wins only if it lies within HitPx. For equal distances, the earlier
            // bar in Plan.Barras is kept.
            return mejorDist <= HitPx ? mejor : null;
        }

        /// <summary>Nombres de las partes (pantalla, puntera, talón,
        /// dentellón, corona, relleno o agua, junta) junto a cada una.</summary>
        [SuppressMessage("Microsoft.Performance",
            "CA1806:DoNotIgnoreMethodResults",
            Justification = "Solo se miden los rótulos para centrarlos.")]
        private void Partes(
            DrawingContext dc,
            GeometriaMuro g,
            ArmadoMuroConfig c)
        {
            // Part names are drawn in a translucent grey so they stay behind the reinforcement
            // visually.
            var tinta = Solido(0x86, 0x8E, 0x96, 176);
            double altura = g.Altura;

            // Nombre de la pantalla, girado a lo largo de su eje.
            Point medio = Pantalla((g.LibreEn(altura / 2) + g.TierraEn(altura / 2)) / 2, altura / 2);
            // The stem name is drawn only when the stem is wider than 16 px at mid-height, in a
            // font no larger than 12 and no larger than 55% of that width, turned to read along
            // the stem.
            double ancho = g.EspesorEn(altura / 2) * _escala;
            if (ancho > 16)
            {
                FormattedText ft = Formato(Texto("Mur_PartStem"), Math.Min(12, ancho * 0.55), tinta, true);
                dc.PushTransform(new RotateTransform(-90, medio.X, medio.Y));
                dc.DrawText(ft, new Point(medio.X - ft.Width / 2, medio.Y - ft.Height / 2));
                dc.Pop();
            }

            if (g.TieneZapata)
            {
                double alto = g.AltoZapata * _escala;
                double tam = Math.Min(11, Math.Max(8, alto * 0.30));
                // Toe and heel names are tried only when that part is longer than 50 mm.
                // RotuloZapata then drops them if they do not fit on screen.
                if (g.Puntera > 50) RotuloZapata("Mur_PartToe", g.ZapataIzquierda, 0,
                    ref dc, ref g, tinta, tam, alto);
                if (g.Talon > 50) RotuloZapata("Mur_PartHeel", g.TierraBase, g.ZapataDerecha, ref dc, ref g, tinta, tam, alto);

                if (g.TieneDentellon)
                {
                    FormattedText sep = Formato(Texto("Mur_PartKey"), 9.5, tinta, true);
                    Point d = Pantalla(g.DentellonDesde,
                        (g.FondoZapata + g.FondoDentellon) / 2);
                    dc.DrawText(sep, new Point(d.X - sep.Width - 8, d.Y - sep.Height / 2));
                }
            }

            FormattedText arr = Formato(Texto("Mur_PartCrown"), 9.5, tinta, true);
            Point a = Pantalla(g.TierraCorona, altura);
            dc.DrawText(arr, new Point(a.X + 8, a.Y - arr.Height - 4));

            string tierra = c.Tipo == TipoMuro.Cisterna
                ? Texto("Mur_PartWater")
                : Texto("Mur_PartFill");
            FormattedText rell = Formato(tierra, 10.0,
                Solido(0x8D, 0x5B, 0x3A, 192), true);
            Point r = Pantalla(g.TierraCorona + 175.0 + Math.Max(0, g.Talon) * 0.5,
                altura * 0.72);
            dc.DrawText(rell, new Point(r.X - rell.Width / 2, r.Y));

            if (g.TieneZapata)
            {
                FormattedText juntaCk = Formato(Texto("Mur_PartJoint"), 8.5, Cota);
                Point j = Pantalla(0, 0);
                dc.DrawText(juntaCk, new Point(j.X - juntaCk.Width - 6, j.Y - juntaCk.Height - 1));
            }
        }

        /// <summary>Una cota horizontal entre dos X de pantalla.</summary>
        private void CotaH(DrawingContext dc, double x1, double x2, double y,
            string texto, double referencia)
        {
            // Dimension spans shorter than 6 px are skipped. Extension lines run from the
            // reference to 4 px past the dimension line, on the side away from the reference, and
            // each end gets a 45° tick.
            if (Math.Abs(x2 - x1) < 6.0) return;
            var lapiz = Lapiz(Cota, 0.9);
            dc.DrawLine(lapiz, new Point(x1, y), new Point(x2, y));
            foreach (double x in new[] { x1, x2 })
            {
                dc.DrawLine(Lapiz(Sutil, 0.7),
                    new Point(x, referencia), new Point(x, y + Math.Sign(y - referencia) * 4));
                dc.DrawLine(Lapiz(Cota, 1.2),
                    new Point(x - 3, y + 3), new Point(x + 3, y - 3));
            }
            FormattedText ft = Formato(texto, 10.0, Cota);
            // The value is dropped only when it is wider than the span and the span is under 30
            // px. Span 25 with text 28 is dropped, while span 35 with text 40 is still drawn.
            if (ft.Width + 4 > Math.Abs(x2 - x1) && Math.Abs(x2 - x1) < 30.0) return;
            dc.DrawText(ft, new Point((x1 + x2) / 2 - ft.Width / 2, y - ft.Height - 1));
        }

        /// <summary>Una cota vertical entre dos Y de pantalla.</summary>
        private void CotaV(DrawingContext dc, double y1, double y2, double x,
            string texto, double referencia)
        {
            // Same layout as CotaH with the axes swapped. The text is turned −90° about the
            // midpoint and dropped whenever it is longer than the span.
            if (Math.Abs(y2 - y1) < 6.0) return;
            var lapiz = Lapiz(Cota, 0.9);
            dc.DrawLine(lapiz, new Point(x, y1), new Point(x, y2));
            foreach (double y in new[] { y1, y2 })
            {
                dc.DrawLine(Lapiz(Sutil, 0.7),
                    new Point(referencia, y), new Point(x + Math.Sign(x - referencia) * 4, y));
                dc.DrawLine(Lapiz(Cota, 1.2),
                    new Point(x - 3, y + 3), new Point(x + 3, y - 3));
            }
            FormattedText ft = Formato(texto, 10.0, Cota);
            // CotaV has no 30 px allowance, so any text longer than the span is omitted.
            if (ft.Width + 4 > Math.Abs(y2 - y1)) return;
            double medio = (y1 + y2) / 2;
            dc.PushTransform(new RotateTransform(-90, x, medio));
            dc.DrawText(ft, new Point(x - ft.Width / 2, medio - ft.Height - 1));
            dc.Pop();
        }

        /// <summary>Espesor de corona arriba, altura a la izquierda; base,
        /// puntera, talón y ancho de zapata abajo; alto de zapata y de
        /// dentellón.</summary>
        private void CotasSeccion(DrawingContext dc, GeometriaMuro g)
        {
            double altura = g.Altura;
            Point ic = Pantalla(g.LibreCorona, altura);
            Point dc2 = Pantalla(g.TierraCorona, altura);
            // Crown thickness 18 px above the crown, with extension lines starting 2 px above the
            // concrete.
            CotaH(dc, ic.X, dc2.X, ic.Y - 18, Metros(g.EspesorCorona), ic.Y - 2);

            // The height dimension sits 34 px left of whichever is further left, the toe edge or
            // the stem base.
            double a0 = g.TieneZapata ? Math.Min(g.ZapataIzquierda, 0) : 0;
            Point al0 = Pantalla(a0, 0);
            Point al1 = Pantalla(a0, altura);
            double xCota = al0.X - 34;
            CotaV(dc, al0.Y, al1.Y, xCota, Metros(altura), Pantalla(g.LibreEn(altura), altura).X - 2);

            if (!g.TieneZapata)
            {
                Point bi = Pantalla(0, 0);
                Point bd = Pantalla(g.TierraBase, 0);
                CotaH(dc, bi.X, bd.X, bi.Y + 18, Metros(g.EspesorBase), bi.Y + 2);
                return;
            }

            // Bajo la zapata, en dos niveles: puntera, base y talón; debajo,
            // el ancho total.
            double abCota = g.TieneDentellon ? g.FondoDentellon : g.FondoZapata;
            // First row 20 px under the lowest concrete, key included, and second row 20 px below
            // it. Extension lines start just under the footing bottom.
            double y1 = Pantalla(0, abCota).Y + 20;
            double y2 = y1 + 20;
            double y3 = Pantalla(0, g.FondoZapata).Y + 2;

            double xL = Pantalla(g.ZapataIzquierda, 0).X;
            double xI = Pantalla(0, 0).X;
            double xD = Pantalla(g.TierraBase, 0).X;
            double xR = Pantalla(g.ZapataDerecha, 0).X;
            // Toe and heel are dimensioned only when longer than 1 mm. The base thickness is
            // always shown, with its extension lines starting at v = 0.
            if (g.Puntera > 1)
                CotaH(dc, xL, xI, y1, Metros(g.Puntera), y3);
            CotaH(dc, xI, xD, y1, Metros(g.EspesorBase), Pantalla(0, 0).Y + 2);
            if (g.Talon > 1)
                CotaH(dc, xD, xR, y1, Metros(g.Talon), y3);
            CotaH(dc, xL, xR, y2, Metros(g.AnchoZapata), y3);

            Point zi0 = Pantalla(g.ZapataIzquierda, 0);
            Point zi1 = Pantalla(g.ZapataIzquierda, g.FondoZapata);
            CotaV(dc, zi0.Y, zi1.Y, zi0.X - 16, Metros(g.AltoZapata), zi0.X - 2);

            if (g.TieneDentellon)
            {
                // Alto del dentellón, junto a su paño derecho.
                double xDent = g.DentellonDesde + g.DentellonAncho;
                Point de0 = Pantalla(xDent, g.FondoZapata);
                Point de1 = Pantalla(xDent, g.FondoDentellon);
                CotaV(dc, de0.Y, de1.Y, de0.X + 56, Metros(g.DentellonAlto), de0.X + 2);
            }
        }

        /// <summary>El punto de la barra, en modelo, del que sale la línea
        /// de su rótulo.</summary>
        private PuntoMuro AnclaDe(BarraPlan b)
        {
            // Fraction of the bar where its label line starts, taken from Anclas and defaulting to
            // 0.5.
            double t = Anclas.TryGetValue(b.Grupo, out double v) ? v : 0.5;
            List<PuntoMuro> puntos = Trazo(b);
            // Longitudinal groups pick the dot nearest the fraction by index. With 5 dots and t
            // 0.85, round(3.4) gives index 3.
            if (b.Forma == FormaBarra.Longitudinal)
                return puntos[(int)Math.Round(t * (puntos.Count - 1))];

            double total = 0;
            for (int i = 0; i + 1 < puntos.Count; i++)
                total += puntos[i].Distancia(puntos[i + 1]);
            // Section bars walk the shifted path by length. Segments of 1000 and 500 mm with t 0.5
            // target 750 mm, which is 75% along the first segment. Zero-length segments are
            // skipped.
            double buscado = total * t;
            double acumulado = 0;
            for (int i = 0; i + 1 < puntos.Count; i++)
            {
                double tramo = puntos[i].Distancia(puntos[i + 1]);
                if (acumulado + tramo >= buscado && tramo > 1e-9)
                    return puntos[i] + (puntos[i + 1] - puntos[i]) * ((buscado - acumulado) / tramo);
                acumulado += tramo;
            }
            return puntos[puntos.Count - 1];
        }

        /// <summary>Rótulos en dos columnas, a izquierda y derecha del
        /// dibujo, según el lado del muro donde cae el ancla de cada grupo.</summary>
        private void RotulosSeccion(DrawingContext dc, PlanMuro plan)
        {
            GeometriaMuro g = Geometria!;
            (double izq, double der, double abajo, double vTierra) = LimitesSeccion();

            // Label columns sit 10 px outside the ground margins, so they fill the space reserved
            // by AjustarSeccion.
            double columnaIzq = Pantalla(izq, 0).X - 10;
            double columnaDer = Pantalla(der, 0).X + 10;
            // A group goes to the left column when its anchor lies left of mid-base, and to the
            // right column otherwise.
            double medio = g.TierraBase / 2;

            var izquierda = new List<(Point Punto, GrupoMuro Grupo)>();
            var derecha = new List<(Point Punto, GrupoMuro Grupo)>();
            // Only the first bar of each group is used, so each group gets exactly one label.
            foreach (var grupo in plan.Barras.GroupBy(b => b.Grupo))
            {
                PuntoMuro ancla = AnclaDe(grupo.First());
                (ancla.U < medio ? izquierda : derecha).Add((Pantalla(ancla), grupo.Key));
            }

            Columna(dc, izquierda, columnaIzq, alaIzquierda: true);
            Columna(dc, derecha, columnaDer, alaIzquierda: false);
        }

        private void Columna(DrawingContext dc,
            [SuppressMessage("Microsoft.Design",
                "CA1002:DoNotExposeGenericLists",
                Justification = "Lista temporal local entre pintado y hit-test.")]
            List<(Point Punto, GrupoMuro Grupo)> items, double x, bool alaIzquierda)
        {
            // Labels are sorted by their anchor's screen y, then pushed down so each is at least
            // 30 px below the previous one.
            var ordenado = items.OrderBy(i => i.Punto.Y).ToList();
            var ys = new List<double>();
            double utimo = double.MinValue;
            foreach ((Point p, _) in ordenado)
            {
                double y = Math.Max(p.Y, utimo + 30);
                ys.Add(y);
                utimo = y;
            }
            // Si el último rebasa el borde inferior, la columna sube lo que
            // permita el hueco sobre el primero.
            double exceso = (ys.Count == 0 ? 0 : ys[ys.Count - 1] + 15) - (ActualHeight - 6);
            // Example with height 500: ys [50, 480, 510] give excess 525 − 494 = 31 and slack 50 −
            // 30 = 20, so all move up 20 to [30, 460, 490]. The first label never rises above y =
            // 30.
            if (exceso > 0)
            {
                double holgura = ys.Count == 0 ? 0 : Math.Max(0, ys[0] - 30);
                double atraso = Math.Min(exceso, holgura);
                for (int i = 0; i < ys.Count; i++) ys[i] -= atraso;
            }

            for (int i = 0; i < ordenado.Count; i++)
            {
                (Point punto, GrupoMuro grupo) = ordenado[i];
                double y = ys[i];
                bool seleccionada = Seleccionado == grupo;
                Brush pincel = PincelDe(grupo);

                // Nombre del grupo y, en negrita, su etiqueta.
                FormattedText nombre = Formato(NombreGrupo(grupo), 9.5,
                    seleccionada ? Seleccion : Cota);
                FormattedText lineas = Formato(Etiqueta(grupo), 11.0,
                    seleccionada ? Seleccion : pincel, true);
                double ancho = Math.Max(nombre.Width, lineas.Width);
                double x0 = alaIzquierda ? x - ancho : x;

                // Línea desde la barra hasta el rótulo.
                var fin = new Point(alaIzquierda ? x + 4 : x - 4, y);
                dc.DrawLine(Lapiz(seleccionada ? Seleccion : Sutil, seleccionada ? 1.2 : 0.8), punto, fin);
                dc.DrawEllipse(seleccionada ? Seleccion : pincel, null, punto, 2.2, 2.2);

                dc.DrawText(nombre, new Point(alaIzquierda ? x - nombre.Width : x,
                    y - nombre.Height - lineas.Height / 2 + 3));
                dc.DrawText(lineas, new Point(alaIzquierda ? x - lineas.Width : x,
                    y - lineas.Height / 2 + 3));

                // The pick box covers both text lines plus 2 px, in the same coordinates used for
                // drawing. The hit tests read it until the next paint clears it.
                _cajasRotulo.Add((new Rect(x0 - 2, y - nombre.Height - lineas.Height / 2, ancho + 4, nombre.Height + lineas.Height), grupo));
            }
        }

        private void ManijasSeccion(DrawingContext dc)
        {
            foreach (ManijaPlan m in ManijasVisibles())
            {
                Point p = Pantalla(m.Punto);
                // The axis is mirrored in v because screen y points down. A 16 px guide on each
                // side shows the drag direction.
                var eje = new Vector(m.Eje.U, -m.Eje.V);

                // Guía de la dirección de arrastre.
                dc.DrawLine(Lapiz(HaloSuave, 2.0), p - eje * 16, p + eje * 16);

                var rombo = new Rect(p.X - ManijaPx, p.Y - ManijaPx, ManijaPx * 2, ManijaPx * 2);
                // The dragged handle matches by reference or by parameter and group, because after
                // Mostrar the plan may hold a new object for it. The hovered handle matches by
                // reference.
                bool activa = ReferenceEquals(m, _manija) || (_manija != null
                    && m.Parametro == _manija.Parametro && m.Grupo == _manija.Grupo) || ReferenceEquals(m, _manijaSobre);
                dc.PushTransform(new RotateTransform(45, p.X, p.Y));
                // A square turned 45° forms the diamond. It is white while the value is automatic
                // and blue once set by hand.
                dc.DrawRectangle(m.Automatico ? Brushes.White : Seleccion,
                    Lapiz(Seleccion, activa ? 2.2 : 1.5), rombo);
                dc.Pop();
            }

            // Globo con el valor de la manija arrastrada o bajo el cursor.
            ManijaPlan? mostrar = _manija ?? _manijaSobre;
            if (mostrar == null) return;
            // The handle from the current visible set is preferred, for its up-to-date position,
            // with the stored handle as fallback.
            ManijaPlan m2 = ManijasVisibles()
                .FirstOrDefault(m => m.Parametro == mostrar.Parametro
                    && m.Grupo == mostrar.Grupo) ?? mostrar;
            // While dragging, the live clamped value is shown. When only hovering, the stored
            // value is shown and marked automatic when it is.
            string texto = $"{NombreParametro(m2.Parametro)}: "
                + $"{Metros(_manija != null ? _valorVivo : m2.Valor)} m";
            if (m2.Automatico && _manija == null)
                texto += " · " + Texto("Mur_Auto");
            Globo(dc, Pantalla(m2.Punto), texto);
        }

        #endregion

        #region Alzado

        /// <summary>En alzado solo se ven las barras de la cara mirada y las
        /// que no son de cara.</summary>
        private bool EnCara(GrupoMuro grupo) => grupo switch
        {
            GrupoMuro.VerticalTierra or GrupoMuro.Baston or GrupoMuro.HorizontalTierra or GrupoMuro.ArranqueTierra => _caraTierra,
            GrupoMuro.VerticalLibre or GrupoMuro.HorizontalLibre or GrupoMuro.ArranqueLibre => !_caraTierra,
            _ => true
        };

        /// <summary>Grupos de las caras del muro; sin selección, los demás se
        /// atenúan en alzado.</summary>
        private static bool EsDeCara(GrupoMuro grupo) => grupo is
            GrupoMuro.VerticalTierra or GrupoMuro.VerticalLibre or GrupoMuro.Baston
            or GrupoMuro.HorizontalTierra or GrupoMuro.HorizontalLibre or GrupoMuro.Corona
            or GrupoMuro.ArranqueTierra or GrupoMuro.ArranqueLibre;

        /// <summary>
        /// Fits the full wall length and the height down to the lowest concrete or bar into the
        /// control. The label column is kept only on the right, and the same zoom and pan are
        /// applied as in section.
        /// </summary>
        private void AjustarAlzado()
        {
            GeometriaMuro g = Geometria!;
            double abajo = g.TieneDentellon ? g.FondoDentellon : g.TieneZapata ? g.FondoZapata : 0.0;
            if (Plan != null && Plan.Barras.Count > 0)
                abajo = Math.Min(abajo, Plan.Barras.SelectMany(b => b.Puntos).Min(p => p.V));
            double altura = g.Altura;

            double reservaIzq = _cotas ? 64 : 24;
            double reservaDer = _rotulos ? ColumnaRotulos : 24.0;
            double reservaArriba = 26.0;
            double reservaAbajo = _cotas ? 56 : 24;
            double anchoUtil = Math.Max(40, ActualWidth - reservaIzq - reservaDer);
            double altoUtil = Math.Max(40, ActualHeight - reservaArriba - reservaAbajo);

            // With u running along the length, model u = 0 is the wall start and u = Largo its
            // end.
            double s = Math.Min(anchoUtil / Math.Max(1, g.Largo),
                altoUtil / Math.Max(1, altura - abajo));
            _escala = s * _zoom;

            double centroX = reservaIzq + anchoUtil / 2;
            double centroY = reservaArriba + altoUtil / 2;
            _centroVista = new Point(centroX, centroY);
            // Centres the span [0, Largo] × [abajo, Altura] in the usable area, plus the pan.
            _origen = new Point(
                centroX - g.Largo / 2 * _escala + _pan.X,
                centroY + (abajo + altura) / 2 * _escala + _pan.Y);
        }

        private void RenderAlzado(DrawingContext dc)
        {
            GeometriaMuro g = Geometria!;
            PlanMuro plan = Plan!;
            ArmadoMuroConfig c = Config!;
            AjustarAlzado();
            // Both pick lists are rebuilt during this paint, so hit tests match what is on screen.
            _trazos.Clear();
            _cajasRotulo.Clear();

            // Hormigón: dentellón, zapata y pantalla.
            double largo = g.Largo;
            Pen borde = Lapiz(ConcretoBorde, 1.4);
            // Key, footing and stem are drawn as full-length rectangles, deepest first.
            if (g.TieneDentellon)
                dc.DrawGeometry(ConcretoGradiente, borde, Poligono(new[]
                {
                    Pantalla(0, g.FondoZapata), Pantalla(largo, g.FondoZapata),
                    Pantalla(largo, g.FondoDentellon), Pantalla(0, g.FondoDentellon)
                }, true));
            if (g.TieneZapata)
                dc.DrawGeometry(ConcretoGradiente, borde, Poligono(new[]
                {
                    Pantalla(0, 0), Pantalla(largo, 0),
                    Pantalla(largo, g.FondoZapata), Pantalla(0, g.FondoZapata)
                }, true));
            dc.DrawGeometry(ConcretoGradiente, borde, Poligono(new[]
            {
                Pantalla(0, 0), Pantalla(largo, 0),
                Pantalla(largo, g.Altura), Pantalla(0, g.Altura)
            }, true));

            var rotulos = new List<(Point Punto, GrupoMuro Grupo)>();
            // Only bars of the viewed face and bars that belong to no face are drawn.
            foreach (BarraPlan b in plan.Barras.Where(barra => EnCara(barra.Grupo)))
            {
                bool seleccionada = Seleccionado == b.Grupo;
                // With a selection, everything not selected or related drops to 30% opacity.
                // Without one, bars that are not face bars drop to 50%.
                bool atenuada = Seleccionado.HasValue
                    ? !seleccionada && !Relacionado(b.Grupo)
                    : !EsDeCara(b.Grupo);
                if (atenuada) dc.PushOpacity(Seleccionado.HasValue ? 0.3 : 0.5);

                Brush pincel = PincelDe(b.Grupo);
                double grosor = Math.Max(2.4, b.Diametro * _escala);
                bool punteada = b.Grupo is GrupoMuro.ArranqueTierra or GrupoMuro.ArranqueLibre;
                // Starter bars are drawn as dashed lines no thicker than 3 px. Every other bar
                // uses the shaded steel drawing.
                Pen? lapiz = punteada ? Lapiz(pincel, Math.Min(3.0, grosor), true) : null;
                Pen? halo = seleccionada ? Lapiz(Halo, grosor + 5.0) : null;
                Color tono = AceroRealista.Tono(pincel, 0.32);

                // Local drawer shared by both bar forms, so the halo and style are chosen once per
                // bar.
                void Trazar(Point p0, Point p1)
                {
                    if (halo != null) dc.DrawLine(halo, p0, p1);
                    if (lapiz != null) dc.DrawLine(lapiz, p0, p1);
                    else AceroRealista.Barra(dc, p0, p1, grosor, tono, true);
                }

                Point? ancla = b.Forma == FormaBarra.Seccion
                    ? AlzadoSeccion(dc, b, c, Trazar)
                    : AlzadoLongitudinal(dc, b, c, g, Trazar);
                if (atenuada) dc.Pop();

                // Only the first bar of each group supplies a label anchor.
                if (ancla.HasValue && !rotulos.Any(r => r.Grupo == b.Grupo))
                    rotulos.Add((ancla.Value, b.Grupo));
            }

            if (_cotas)
            {
                Point inicio = Pantalla(0, g.TieneDentellon ? g.FondoDentellon : g.TieneZapata ? g.FondoZapata : 0.0);
                Point fin = Pantalla(largo, 0);
                CotaH(dc, inicio.X, fin.X, inicio.Y + 24, Metros(largo), inicio.Y + 2);
                Point pie = Pantalla(0, 0);
                Point cima = Pantalla(0, g.Altura);
                CotaV(dc, pie.Y, cima.Y, pie.X - 22, Metros(g.Altura), pie.X - 2);
            }
            // Elevation labels form a single column 26 px right of the wall end.
            if (_rotulos) Columna(dc, rotulos, Pantalla(largo, 0).X + 26, false);

            FormattedText titulo = Formato(
                Texto(_caraTierra ? "Mur_FaceEarthView" : "Mur_FaceFreeView"), 10.0, Cota, true);
            Point esquina = Pantalla(0, g.Altura);
            dc.DrawText(titulo, new Point(esquina.X, esquina.Y - titulo.Height - 6));
        }

        /// <summary>Una barra en sección vista de frente: una raya vertical
        /// por cada pieza, saltando piezas si quedan demasiado juntas.
        /// Devuelve el ancla de su rótulo.</summary>
        private Point? AlzadoSeccion(DrawingContext dc, BarraPlan b, ArmadoMuroConfig c,
            Action<Point, Point> trazar)
        {
            GeometriaMuro g = Geometria!;
            // Piece count comes from PlanArmadoMuro.Cantidad for the wall length and end cover.
            // Pieces start at cover plus half a diameter plus the bar's own offset and repeat
            // every Separacion.
            int cantidad = PlanArmadoMuro.Cantidad(g.Largo, c.RecExtremos, b);
            double vMin = b.Puntos.Min(p => p.V);
            double vMax = b.Puntos.Max(p => p.V);
            // A bar with no vertical extent, such as a horizontal leg, is padded 15 mm up and down
            // so it shows as a short mark.
            if (vMax - vMin < 1.0)
            {
                vMin -= 15;
                vMax += 15;
            }

            double x0 = c.RecExtremos + b.Diametro / 2 + b.Desfase;
            double paso = b.Separacion * _escala;
            // When pieces would be under 2.2 px apart, only every salto-th is drawn. At 150 mm
            // spacing and 0.01 px/mm the gap is 1.5 px, so salto = ceil(1.47) = 2.
            int salto = paso < 2.2 ? (int)Math.Ceiling(2.2 / Math.Max(1e-6, paso)) : 1;

            Point? ancla = null;
            for (int i = 0; i < cantidad; i += salto)
            {
                double x = x0 + i * b.Separacion;
                Point abajo = Pantalla(x, vMin);
                Point arriba = Pantalla(x, vMax);
                // Pieces more than 20 px off screen are neither drawn nor recorded for picking.
                if (arriba.X < -20 || abajo.X > ActualWidth + 20) continue;

                trazar(abajo, arriba);
                _trazos.Add((abajo, arriba, b.Grupo));
                // The label anchors on the first drawn piece at or beyond 75% of the count. If
                // none qualifies, the first piece position is used when the count is positive.
                if (i >= cantidad * 0.75 && !ancla.HasValue)
                    ancla = new Point(arriba.X, (abajo.Y + arriba.Y) / 2);
            }
            return ancla ?? (cantidad <= 0 ? (Point?)null : Pantalla(x0, (vMin + vMax) / 2));
        }

        /// <summary>Una barra longitudinal partida en piezas comerciales, con
        /// las zonas de traslape marcadas. Devuelve el ancla de su rótulo.</summary>
        private Point? AlzadoLongitudinal(DrawingContext dc, BarraPlan b, ArmadoMuroConfig c,
            GeometriaMuro g, Action<Point, Point> trazar)
        {
            // The bar runs between the end covers. Nothing is drawn and no anchor is returned when
            // the covers meet or overlap.
            double desde = c.RecExtremos;
            double hasta = g.Largo - c.RecExtremos;
            if (hasta <= desde) return null;

            double traslape = PlanArmadoMuro.Traslape(b.Diametro, c);
            // Lapped splices are needed only when the run is longer than the commercial length.
            // Each row is cut with PlanArmadoMuro.Piezas, and odd rows start half a piece later.
            bool empalmada = hasta - desde > c.LongitudComercial;
            Point? ancla = null;
            for (int k = 0; k < b.Puntos.Count; k++)
            {
                double v = b.Puntos[k].V;
                // Las líneas alternas desfasan sus empalmes media pieza.
                double desfase = empalmada && k % 2 == 1 ? c.LongitudComercial / 2 : 0.0;
                var piezas = PlanArmadoMuro.Piezas(desde, hasta, c.LongitudComercial, traslape, desfase);
                for (int p = 0; p < piezas.Count; p++)
                {
                    // Odd pieces are lifted 1.6 px so overlapping ends show as two separate lines.
                    double corrimiento = p % 2 == 1 ? 1.6 : 0.0;
                    Point p0 = Pantalla(piezas[p].Item1, v);
                    Point p1 = Pantalla(piezas[p].Item2, v);
                    p0.Y -= corrimiento;
                    p1.Y -= corrimiento;
                    trazar(p0, p1);
                    _trazos.Add((p0, p1, b.Grupo));

                    // The overlap zone spans from the start of this piece to the end of the
                    // previous one, 8 px tall, using the unshifted row height.
                    if (p > 0)
                    {
                        Point ini = Pantalla(piezas[p].Item1, v);
                        Point fin = Pantalla(piezas[p - 1].Item2, v);
                        dc.DrawRectangle(ZonaTraslape, null,
                            new Rect(new Point(ini.X, ini.Y - 4), new Point(fin.X, fin.Y + 4)));
                    }
                }
                // The anchor is the right end of the first row at or past the middle row, which
                // lies near the label column.
                if (!ancla.HasValue && k >= b.Puntos.Count / 2)
                    ancla = Pantalla(hasta, v);
            }
            return ancla;
        }

        private GrupoMuro? GrupoEnAlzado(Point p)
        {
            // Uses only what the last elevation paint recorded, so no fit is needed here. A label
            // box wins over bars.
            foreach ((Rect r, GrupoMuro g) in _cajasRotulo)
                if (r.Contains(p)) return g;

            GrupoMuro? mejor = null;
            // Starting at HitPx means a segment must be strictly closer than 7 px to count.
            double mejorDist = HitPx;
            foreach ((Point a, Point b, GrupoMuro g) in _trazos)
            {
                double d = DistanciaSegmento(p, a, b);
                if (d < mejorDist)
                {
                    mejorDist = d;
                    mejor = g;
                }
            }
            return mejor;
        }

        #endregion

        #region 3D

        /// <summary>Gira el punto (x a lo largo, u transversal, v vertical)
        /// alrededor del eje vertical y lo inclina hacia el observador:
        /// devuelve X e Y de pantalla (sin escala) y la profundidad.</summary>
        private (double X, double Y, double Fondo) Proyectar(double x, double u, double v)
        {
            // Turns first about the vertical axis in the x–u plane, then tilts, mixing height with
            // the turned transverse coordinate. At 0° and 0°, the result is X = x, Y = v and depth
            // = u.
            double cg = Math.Cos(_giro * Math.PI / 180.0);
            double sg = Math.Sin(_giro * Math.PI / 180.0);
            double cb = Math.Cos(_inclinacion * Math.PI / 180.0);
            double sb = Math.Sin(_inclinacion * Math.PI / 180.0);

            double giroX = x * cg - u * sg;
            double giroU = x * sg + u * cg;

            // Larger depth is treated as further away. Faces and bars are sorted by it in
            // descending order so nearer ones paint last.
            double frenteX = v * cb - giroU * sb;
            double frenteY = giroU * cb + v * sb;
            return (giroX, frenteX, frenteY);
        }

        /// <summary>
        /// Screen y is flipped as in Pantalla, around the 3D centre.
        /// </summary>
        private Point Pantalla3(double x, double u, double v)
        {
            var (px, py, _) = Proyectar(x, u, v);
            return new Point(_centro3.X + px * _escala3, _centro3.Y - py * _escala3);
        }

        private double Fondo3(double x, double u, double v) => Proyectar(x, u, v).Fondo;

        /// <summary>
        /// Projects both end sections of the drawn stretch, takes their screen box and fits it into
        /// the control minus 30 px each side, then applies zoom and pan about the control centre.
        /// </summary>
        private void AjustarTres(double tramo)
        {
            GeometriaMuro g = Geometria!;
            var envolvente = g.Contorno();

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (PuntoMuro p in envolvente)
                foreach (double x in new[] { 0.0, tramo })
                {
                    (double px, double py, _) = Proyectar(x, p.U, p.V);
                    minX = Math.Min(minX, px);
                    maxX = Math.Max(maxX, px);
                    minY = Math.Min(minY, py);
                    maxY = Math.Max(maxY, py);
                }

            double anchoUtil = Math.Max(40.0, ActualWidth - 60.0);
            double altoUtil = Math.Max(40.0, ActualHeight - 60.0);
            double s = Math.Min(anchoUtil / Math.Max(1.0, maxX - minX),
                altoUtil / Math.Max(1.0, maxY - minY));
            _escala3 = s * _zoom;

            _centroVista = new Point(ActualWidth / 2, ActualHeight / 2);
            // Puts the projected box centre at the control centre plus the pan. _centroVista is
            // set so wheel zoom also works in 3D.
            _centro3 = new Point(
                _centroVista.X - (minX + maxX) / 2 * _escala3 + _pan.X,
                _centroVista.Y + (minY + maxY) / 2 * _escala3 + _pan.Y);
        }

        private void RenderTres(DrawingContext dc)
        {
            GeometriaMuro g = Geometria!;
            PlanMuro plan = Plan!;
            ArmadoMuroConfig c = Config!;
            // The stretch is the wall length capped at TramoMaximo. All 3D geometry and the
            // caption use this length.
            double tramo = Math.Min(g.Largo, TramoMaximo);
            AjustarTres(tramo);
            _trazos3.Clear();

            var envolvente = g.Contorno();

            var caras = new List<(List<Point> Puntos, double Fondo, bool Frontal)>();
            Pen lapiz = Lapiz(AristaConcreto, 1.0);

            // Each contour edge becomes a side face from x = 0 to the end of the stretch. Its
            // depth is the mean of two opposite corners.
            for (int i = 0; i < envolvente.Count; i++)
            {
                PuntoMuro a = envolvente[i];
                PuntoMuro b = envolvente[(i + 1) % envolvente.Count];
                var corners = new List<Point>
                {
                    Pantalla3(0, a.U, a.V), Pantalla3(tramo, a.U, a.V),
                    Pantalla3(tramo, b.U, b.V), Pantalla3(0, b.U, b.V)
                };
                double fond = (Fondo3(0, a.U, a.V) + Fondo3(tramo, b.U, b.V)) / 2;
                caras.Add((corners, fond, false));
            }

            // The two end caps take their depth from the mean of their vertices. The cap at x = 0
            // is flagged front and gets the stronger fill.
            foreach (double x in new[] { 0.0, tramo })
            {
                var corners = envolvente.Select(p => Pantalla3(x, p.U, p.V)).ToList();
                double fond = envolvente.Average(p => Fondo3(x, p.U, p.V));
                caras.Add((corners, fond, x < 1.0));
            }

            // Painter's order: faces furthest away first. The translucent fills then let nearer
            // faces tint those behind.
            foreach ((List<Point> puntos, _, bool frontal) in caras.OrderByDescending(k => k.Fondo))
                dc.DrawGeometry(frontal ? CaraFrontal : CaraConcreto, lapiz,
                    Poligono(puntos, true));

            // Las barras, de la más lejana a la más cercana.
            var trazos = new List<(List<Point> Puntos, double Fondo, BarraPlan Barra)>();
            foreach (BarraPlan b in plan.Barras)
            {
                if (b.Forma == FormaBarra.Seccion)
                {
                    // Section bars repeat along the stretch. The step is at least 10 mm so a zero
                    // spacing cannot stall the loop, and the bound keeps the end cover at the
                    // stretch end.
                    for (double x = c.RecExtremos + b.Diametro / 2 + b.Desfase;
                         x <= tramo - c.RecExtremos + 1e-6;
                         x += Math.Max(10.0, b.Separacion))
                    {
                        var pts = b.Puntos.Select(p => Pantalla3(x, p.U, p.V)).ToList();
                        double f = b.Puntos.Average(p => Fondo3(x, p.U, p.V));
                        trazos.Add((pts, f, b));
                    }
                }
                else
                {
                    // If the wall is longer than the stretch, longitudinal bars run to the cut.
                    // Otherwise they stop at the end cover.
                    double a = g.Largo > tramo ? tramo : tramo - c.RecExtremos;
                    foreach (PuntoMuro p in b.Puntos)
                    {
                        var pts = new List<Point>
                        {
                            Pantalla3(c.RecExtremos, p.U, p.V), Pantalla3(a, p.U, p.V)
                        };
                        double f = (Fondo3(c.RecExtremos, p.U, p.V) + Fondo3(a, p.U, p.V)) / 2;
                        trazos.Add((pts, f, b));
                    }
                }
            }

            // All bars are painted far to near, using the mean depth of their points, so nearer
            // steel covers farther steel.
            foreach ((List<Point> puntos, _, BarraPlan b) in trazos.OrderByDescending(t => t.Fondo))
            {
                bool seleccionada = Seleccionado == b.Grupo;
                bool vinculada = Seleccionado.HasValue && !seleccionada && !Relacionado(b.Grupo);
                double grosor = Math.Max(1.3, b.Diametro * _escala3);
                StreamGeometry geo = Poligono(puntos, false);

                if (vinculada) dc.PushOpacity(0.25);
                if (seleccionada)
                    dc.DrawGeometry(null,
                        Lapiz(Halo, grosor + 5.0), geo);
                else if (Resaltado == b.Grupo)
                    dc.DrawGeometry(null,
                        Lapiz(HaloSuave,
                            grosor + 4.0), geo);

                // Two-point paths are straight bars. Longer paths are drawn as bent tubes, in the
                // same way as in section.
                if (puntos.Count == 2)
                    AceroRealista.Barra(dc, puntos[0], puntos[1], grosor,
                        AceroRealista.Tono(PincelDe(b.Grupo), 0.32), true);
                else
                    AceroRealista.Tubo(dc, puntos, false, grosor,
                        AceroRealista.Tono(PincelDe(b.Grupo), 0.32),
                        2.0 * b.Diametro * _escala3);

                if (vinculada) dc.Pop();

                // Recorded in paint order, so the last entries are the nearest bars.
                _trazos3.Add((puntos, b.Grupo));
            }

            FormattedText ft = Formato(
                string.Format(Texto("Mur_3DSegment"), Metros(tramo)),
                10.0, Cota, true);
            dc.DrawText(ft, new Point(14, ActualHeight - ft.Height - 10));
        }

        /// <summary>
        /// Scans from the nearest bar back to the farthest with a strict comparison, so when
        /// distances tie the bar painted on top wins. The 7 px limit matches HitPx.
        /// </summary>
        private GrupoMuro? GrupoEnTres(Point p)
        {
            GrupoMuro? mejor = null;
            double mejorDist = 7.0;
            for (int i = _trazos3.Count - 1; i >= 0; i--)
            {
                (List<Point> puntos, GrupoMuro grupo) = _trazos3[i];
                for (int k = 0; k + 1 < puntos.Count; k++)
                {
                    double d = DistanciaSegmento(p, puntos[k], puntos[k + 1]);
                    if (d < mejorDist)
                    {
                        mejorDist = d;
                        mejor = grupo;
                    }
                }
            }
            return mejor;
        }

        #endregion

        #region Zapata y enlaces

        /// <summary>
        /// Translucent concrete fills let bars behind the faces show through in 3D.
        /// </summary>
        private static readonly Brush CaraConcreto = Solido(173, 181, 189, 48);
        private static readonly Brush CaraFrontal = Solido(206, 212, 218, 112);
        private static readonly Brush AristaConcreto = Solido(73, 80, 87, 140);

        /// <summary>Fracción del trazo de cada grupo donde se ancla su
        /// rótulo; los grupos que no figuran, a la mitad.</summary>
        private static readonly Dictionary<GrupoMuro, double> Anclas = new()
        {
            [GrupoMuro.VerticalTierra] = 0.55,
            [GrupoMuro.VerticalLibre] = 0.5,
            [GrupoMuro.ArranqueTierra] = 0.82,
            [GrupoMuro.ArranqueLibre] = 0.82,
            [GrupoMuro.Baston] = 0.9,
            [GrupoMuro.HorizontalTierra] = 0.4,
            [GrupoMuro.HorizontalLibre] = 0.3,
            [GrupoMuro.Corona] = 0.5,
            [GrupoMuro.ZapataInferior] = 0.28,
            [GrupoMuro.ZapataSuperior] = 0.8,
            [GrupoMuro.LongInferior] = 0.15,
            [GrupoMuro.LongSuperior] = 0.85,
            [GrupoMuro.Dentellon] = 0.5,
            [GrupoMuro.DentellonLong] = 0.0
        };

        /// <summary>Nombre de una parte de la zapata centrado entre u0 y u1,
        /// solo si cabe a lo ancho y a lo alto.</summary>
        private void RotuloZapata(string clave, double u0, double u1, ref DrawingContext dc,
            ref GeometriaMuro g, SolidColorBrush tinta, double tam, double alto)
        {
            // The name is skipped when it is not 10 px narrower than the part on screen, or when
            // the footing is not 6 px taller than the text. Otherwise it is centred at half the
            // footing depth.
            FormattedText ft = Formato(Texto(clave), tam, tinta, true);
            if ((u1 - u0) * _escala < ft.Width + 10 || alto < ft.Height + 6)
                return;

            Point c = Pantalla((u0 + u1) / 2, g.FondoZapata / 2);
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - ft.Height / 2));
        }

        #endregion
    }
}
