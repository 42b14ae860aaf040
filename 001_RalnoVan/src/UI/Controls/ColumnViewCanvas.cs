/*
 * Draws a column's reinforcement and turns mouse and keyboard input into edits of it. Model points
 * in feet go through Project and then ToScreen or ScreenUV. The pixel scale comes from Fit, which
 * reframes the drawing on every render, while the user's zoom, pan and orbit persist across modes.
 * OnRender chooses plan, elevation or orbitable iso drawing; elevation also gets the story,
 * spacing-zone, lap and splice overlays, all read from public properties the host fills before
 * calling Refresh. Mouse input goes through a fixed priority of splice handles, level and lap
 * handles, bar-end caps, stirrup toggles and then panning. Each drag keeps its own state field
 * until the left button is released, and only then is the matching change event raised. Splice
 * edits change the shared ColumnSplicePlan objects in place and mark the plan as edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using Pt2 = RalnoVan.Helpers.ColumnPlacer.Pt2;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Vista de un armado de columna en planta, alzado o isométrico: cambia solo la proyección
    /// y se conservan el zoom y el desplazamiento.
    /// </summary>
    public sealed class ColumnViewCanvas : FrameworkElement
    {
        /// <summary>
        /// The setter only stores the value and does not repaint or reset the orbit, so callers
        /// follow a change with Refresh and, if wanted, ResetOrbita.
        /// </summary>
        public ColumnViewMode Mode { get; set; } = ColumnViewMode.Front;
        /// <summary>
        /// Section outline in plan, in feet. With fewer than three points Fit fails and OnRender
        /// draws nothing at all, not even the bars.
        /// </summary>
        public IReadOnlyList<Helpers.ColumnPlacer.Pt2> Profile { get; set; } = Array.Empty<Helpers.ColumnPlacer.Pt2>();

        /// <summary>Niveles (piso a techo) del armado. Sin ellos se toma un único tramo de
        /// <c>ZBottom</c> a <c>ZTop</c>.</summary>
        public List<ColumnStory> Stories { get; } = new List<ColumnStory>();
        /// <summary>
        /// Vertical extent in feet. It is the default bar span when BarBottomFt or BarTopFt is NaN,
        /// the single span when Stories is empty, and the range outside which stirrups, beams and
        /// the cursor readout are ignored.
        /// </summary>
        public double ZBottom { get; set; }
        public double ZTop { get; set; }
        /// <summary>
        /// Enables the elevation editing handles (splices, pattern limits, laps, bar-end caps,
        /// stirrup toggling) and the cap markers; wheel zoom, panning and orbiting work either way.
        /// </summary>
        public bool Interactive { get; set; }

        /// <summary>
        /// Hooks are drawn only when this exceeds 1e-9 ft and HookDirs has entries.
        /// </summary>
        public double HookLengthFt { get; set; }
        /// <summary>
        /// Drives the pixel width of bars, lap and splice offsets, and the coupler length, always
        /// with a minimum so thin bars stay visible.
        /// </summary>
        public double MainDiameterFt { get; set; }
        public double StirrupDiameterFt { get; set; }

        /// <summary>Contorno del estribo en planta.</summary>
        public IReadOnlyList<Helpers.ColumnPlacer.Pt2> StirrupPath { get; set; } = Array.Empty<Helpers.ColumnPlacer.Pt2>();

        /// <summary>Estribos cerrados adicionales.</summary>
        public List<List<Helpers.ColumnPlacer.Pt2>> ExtraLoops { get; } = new List<List<Helpers.ColumnPlacer.Pt2>>();

        /// <summary>Estribos abiertos (ramas).</summary>
        public List<List<Helpers.ColumnPlacer.Pt2>> OpenLoops { get; } = new List<List<Helpers.ColumnPlacer.Pt2>>();

        /// <summary>
        /// When false, bars, lap bars and splice zones are skipped, but the lap dimension lines on
        /// the left still draw.
        /// </summary>
        public bool DrawBars { get; set; } = true;
        /// <summary>
        /// Bar positions in plan. An index into this list is the same index used by SelectedBars,
        /// HookDirs and RangoBarras.
        /// </summary>
        public IReadOnlyList<Helpers.ColumnPlacer.Pt2> Bars { get; set; } = Array.Empty<Helpers.ColumnPlacer.Pt2>();

        /// <summary>Cotas de los estribos.</summary>
        public List<double> StirrupZs { get; } = new List<double>();

        /// <summary>
        /// These instance brushes start unfrozen and can be replaced by the host. Steel is painted
        /// with the colour that AceroRealista.Tono derives from them, not with the brush directly.
        /// </summary>
        public Brush ConcreteFill { get; set; } = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xF1));
        public Brush ConcreteEdge { get; set; } = new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93));
        public Brush BarBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x1B, 0x51, 0xD0));
        public Brush StirrupBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF));
        public Brush LevelBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93));
        public Brush TextBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x1D, 0x1D, 0x1F));
        public Brush HookBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xA8, 0x50, 0x28));
        public Brush BeamBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xD9, 0x2B, 0x2B));

        /// <summary>Amarillo Apple para lo que está seleccionado, coherente con los rombos
        /// activos de los niveles de abajo.</summary>
        public Brush BarSelectedBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A));
        /// <summary>
        /// Each item is a (bottom, top) elevation pair in feet. Elevation draws it as a translucent
        /// strip clipped to ZBottom..ZTop, and iso draws it as two outline loops. Pairs wholly
        /// outside the span are skipped.
        /// </summary>
        public List<System.ValueTuple<double, double>> Beams { get; } = new List<System.ValueTuple<double, double>>();
        /// <summary>
        /// Indices into Bars. A selected bar gets a ring in plan and a halo in elevation and iso.
        /// </summary>
        public HashSet<int> SelectedBars { get; } = new HashSet<int>();

        /// <summary>Índices de los estribos descartados.</summary>
        public HashSet<int> RemovedStirrups { get; } = new HashSet<int>();

        /// <summary>Estribos custom dibujados por encima del armado base. Cada uno es una cadena
        /// de puntos con su tipo.</summary>
        public sealed class ViewTie
        {
            /// <summary>
            /// Two points draw as a straight leg. Three or more draw as a closed tube in plan and
            /// iso. Fewer than two draw nothing in plan or iso, and in elevation any non-empty
            /// chain becomes a strip across its horizontal extent.
            /// </summary>
            public List<Pt2> Points { get; set; } = new List<Pt2>();
            public TieType Type { get; set; } = TieType.ClosedStirrup;
        }
        public List<ViewTie> CustomStirrups { get; } = new List<ViewTie>();
        public Brush RemovedBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xC7, 0xC7, 0xCC));

        /// <summary>
        /// Drawn 18 px above the elevation rectangle when not blank.
        /// </summary>
        public string HostLabel { get; set; } = "";

        // -------- estado interno --------
        private double _zoom = 1;
        /// <summary>
        /// Pixels per foot computed by Fit on every render. _zoom multiplies it and stays between
        /// 0.25 and 12, so zoom is always relative to the auto-fit frame.
        /// </summary>
        private double _scale = 1;
        /// <summary>
        /// Centre of the projected bounds. ToScreen maps this point to the middle of the element
        /// before _pan is added.
        /// </summary>
        private double _cu, _cv;
        /// <summary>
        /// Pixel offset added after scaling; changed by dragging and by zooming toward the pointer.
        /// </summary>
        private Vector _pan;
        /// <summary>
        /// Iso orientation: rotation about the vertical axis and tilt. Tilt is clamped to ±1.45 rad
        /// while orbiting, and the rotation is unbounded.
        /// </summary>
        private double _giro = Math.PI / 4, _inclinacion = Math.PI / 6;
        /// <summary>
        /// Set by a middle-button press in iso mode only; otherwise the same button pans.
        /// </summary>
        private bool _orbitando;
        /// <summary>
        /// Last pointer position. It is updated on every move, so pan and orbit use incremental
        /// deltas.
        /// </summary>
        private Point _dragFrom;
        private bool _dragging;

        // Estirar un barra arrastrando su punta en alzado.
        private int _estirando;
        /// <summary>
        /// NaN means the bar end follows ZBottom or ZTop. While a drag is in progress _estirando is
        /// -1 for the bottom end, +1 for the top end and 0 for none. The bottom end stays at least
        /// 0.1 ft below ZTop and the top end at least 0.1 ft above ZBottom.
        /// </summary>
        public double BarBottomFt { get; set; } = double.NaN;
        public double BarTopFt { get; set; } = double.NaN;

        /// <summary>Por barra la dirección (X,Y) del gancho.</summary>
        public List<Pt2> HookDirs { get; } = new List<Pt2>();

        /// <summary>Si el patrón de estribos se aplica desde ambos extremos del tramo.</summary>
        public bool StirrupBothSides { get; set; } = true;

        public ColumnViewCanvas()
        {
            // Keeps zoomed or panned drawing from spilling outside the element's bounds.
            ClipToBounds = true;
            // Sin foco no llegan las teclas.
            Focusable = true;
            // The hand cursor marks the whole view as draggable; hover feedback in elevation
            // replaces it.
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// No property setter repaints by itself, so the host calls this after changing any input.
        /// </summary>
        public void Refresh() => InvalidateVisual();

        /// <summary>
        /// Only the middle button is handled here. In iso mode it orbits, in every other mode it
        /// pans like a left-button drag. Capturing the mouse keeps moves arriving when the pointer
        /// leaves the element.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton != MouseButton.Middle) return;
            _dragFrom = e.GetPosition(this);
            _orbitando = Mode == ColumnViewMode.Iso;
            _dragging = !_orbitando;
            CaptureMouse();
            Cursor = _orbitando ? Cursors.ScrollAll : Cursors.SizeAll;
            e.Handled = true;
        }

        /// <summary>
        /// Ends both orbit and pan, whichever the middle button started.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.ChangedButton != MouseButton.Middle) return;
            _orbitando = false;
            _dragging = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
            e.Handled = true;
        }

        /// <summary>
        /// Clears orientation, zoom and pan. Fit still reframes on the next render, so the drawing
        /// returns to its automatic framing.
        /// </summary>
        public void ResetView()
        {
            ResetOrbita();
            _zoom = 1;
            _pan = new Vector(0, 0);
            InvalidateVisual();
        }

        /// <summary>Solo la orientación: al cambiar de modo conviene volver a mirar de frente,
        /// pero el zoom y el desplazamiento del usuario se conservan.</summary>
        public void ResetOrbita()
        {
            // Same values as the field initialisers, so a reset matches the view at creation.
            _giro = Math.PI / 4;
            _inclinacion = Math.PI / 6;
        }

        // Proyección de un punto del modelo según el modo de vista; en isométrico se orbita
        // con el botón central.
        private (double, double) Project(double x, double y, double z)
        {
            // Front and Back map to (x, z), and Right and Left map to (y, z); the opposite faces
            // negate the horizontal axis so they appear mirrored. Plan drops z. Every other mode
            // orbits. Example: (1, 2, 3) in Back gives (-1, 3).
            switch (Mode)
            {
                case ColumnViewMode.Front: return (x, z);
                case ColumnViewMode.Back: return (-x, z);
                case ColumnViewMode.Right: return (y, z);
                case ColumnViewMode.Left: return (-y, z);
                case ColumnViewMode.Plan: return (x, y);
                default: return Orbitar(x, y, z);
            }
        }
        (double, double) Orbitar(double x, double y, double z)
        {
            // Rotates about the vertical axis by _giro, then tilts: the rotated depth b is scaled
            // by sin(tilt) and z by cos(tilt). With _giro 0 and tilt π/6, (0, 1, 0) maps to (0,
            // 0.5) and (0, 0, 1) maps to (0, 0.866).
            double cg = Math.Cos(_giro), sg = Math.Sin(_giro), ci = Math.Cos(_inclinacion), si = Math.Sin(_inclinacion);
            double a = x * cg - y * sg, b = x * sg + y * cg;
            return (a, b * si + z * ci);
        }

        /// <summary>
        /// True only in Plan mode, where z is dropped from the projection.
        /// </summary>
        bool IsPlan => Mode == ColumnViewMode.Plan;

        /// <summary>
        /// Screen X grows with u and screen Y shrinks as v grows, so model "up" points up. Example:
        /// scale 50 px/ft, zoom 2 and u - _cu = 0.5 give 50 px right of centre plus the pan.
        /// </summary>
        Point ToScreen(double x, double y, double z)
        {
            var (u, v) = Project(x, y, z);
            return new Point(ActualWidth / 2 + (u - _cu) * _scale * _zoom + _pan.X,
                             ActualHeight / 2 - (v - _cv) * _scale * _zoom + _pan.Y);
        }

        /// <summary>Encuadre automático durante el dibujado.</summary>
        bool Fit()
        {
            // Returns false, and so stops the render, when the outline has fewer than three points
            // or the element is under 40 px on either side.
            if (Profile.Count < 3 || ActualWidth < 40 || ActualHeight < 40) return false;
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            // En planta sólo pesa la cota de la base; el techo es la misma planta repetida.
            double[] zs = IsPlan ? new[] { ZBottom } : new[] { ZBottom, ZTop };
            // Every outline vertex is projected at the base and, except in plan, at the top as
            // well, so the bounds cover the whole column in any orientation.
            foreach (var p in Profile) foreach (double z in zs)
            {
                var (u, v) = Project(p.X, p.Y, z);
                uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u);
                vMin = Math.Min(vMin, v); vMax = Math.Max(vMax, v);
            }
            // A floor of 1e-6 ft avoids dividing by zero when an extent is flat, for example a
            // one-dimensional outline.
            double wu = Math.Max(1e-6, uMax - uMin), wv = Math.Max(1e-6, vMax - vMin);
            // The larger padding outside plan leaves room for the rail, level labels and zone
            // dimensions drawn beside the column.
            double pad = IsPlan ? 40 : 56;
            // The smaller ratio wins so both directions fit. Example: a 400×600 px element, 56 px
            // padding, 1.5 ft wide and 10 ft tall gives min(288/1.5, 488/10) = 48.8 px/ft.
            _scale = Math.Min((ActualWidth - 2 * pad) / wu, (ActualHeight - 2 * pad) / wv);
            _cu = (uMin + uMax) / 2;
            _cv = (vMin + vMax) / 2;
            // With the element between 40 px and twice the padding the available size is negative,
            // so the scale is not positive and nothing is drawn.
            return _scale > 0;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each notch scales zoom by 1.15 in or out, whatever the size of Delta.
            double step = e.Delta > 0 ? 1.15 : 1 / 1.15;
            double nuevo = Math.Max(0.25, Math.Min(12.0, _zoom * step));
            // When the clamp leaves zoom unchanged, the pan is left alone as well.
            if (Math.Abs(nuevo - _zoom) < 1e-9) return;
            // Zoom hacia el punto bajo el ratón: el resto del dibujo no se mueve.
            var raton = e.GetPosition(this);
            var centro = new Point(ActualWidth / 2, ActualHeight / 2);
            double k = nuevo / _zoom;
            var va = new Vector(raton.X - centro.X, raton.Y - centro.Y);
            // The pointer's offset from centre equals d·zoom + pan before and after the step,
            // which solves to this formula. Example: pointer 100 px right of centre, pan 0, zoom 1
            // to 1.15 gives pan = 100 − 100·1.15 = −15 px, so the point under the pointer stays
            // put.
            _pan = va - (va - _pan) * k;
            _zoom = nuevo;
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A double-click resets the view and skips every hit test.
            if (e.ClickCount == 2) { ResetView(); return; }
            var pos = e.GetPosition(this);
            // Primero los empalmes: su rombo va a la izquierda del alzado, junto al riel de cotas.
            if (Interactive && !IsPlan && Mode != ColumnViewMode.Iso)
            {
                // The order sets priority when handles overlap: splice handles, then pattern
                // limits and laps, then bar-end caps, and only then stirrups.
                if (IniciarArrastreEmpalme(pos)) { CaptureMouse(); e.Handled = true; return; }
                if (IniciarArrastreNiveles(pos)) { CaptureMouse(); e.Handled = true; return; }
                // Caps are tested before stirrups because the cap tolerance (6 px) lies inside the
                // stirrup tolerance (7 px), and a stirrup near a bar end would otherwise take the
                // click.
                int punta = PuntaCercana(pos);
                if (punta != 0)
                {
                    _estirando = punta;
                    CaptureMouse();
                    Cursor = Cursors.SizeNS;
                    e.Handled = true; return;
                }
                // Estribo concreto: clic y se descarta (o se recupera) en este armado.
                int i = EstriboCercano(pos);
                if (i >= 0)
                {
                    // Remove returns false when the index is absent, so each click flips the
                    // stirrup between removed and kept.
                    if (!RemovedStirrups.Remove(i)) RemovedStirrups.Add(i);
                    InvalidateVisual();
                    // Raised on every toggle; the host reads RemovedStirrups for the new state.
                    StirrupsChanged?.Invoke(this, EventArgs.Empty);
                    e.Handled = true; return;
                }
            }
            // Any click not taken by a handle starts a pan; in plan and iso this is the only
            // left-button action.
            _dragFrom = pos; _dragging = true;
            CaptureMouse();
            Cursor = Cursors.SizeAll;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = e.GetPosition(this);
            // La orientación sólo cambia mientras se pulsa.
            if (_orbitando)
            {
                var dl = p - _dragFrom;
                _dragFrom = p;
                _giro -= dl.X * 0.010;
                _inclinacion = Math.Max(-1.45, Math.Min(1.45, _inclinacion + dl.Y * 0.010));
                InvalidateVisual();
                return;
            }
            // Active drags are continued in the same priority as they were started; each mover
            // returns false when its own drag is not active.
            if (MoverEmpalme(p)) return;
            if (MoverArrastreNiveles(p)) return;
            if (_estirando != 0)
            {
                // Works because stretching only starts in elevation, where screen Y maps to z.
                double z = ZDesdePantalla(p);
                // Each end is clamped against the opposite column limit, not against the other bar
                // end.
                if (_estirando < 0) BarBottomFt = Math.Min(z, ZTop - 0.1);
                else BarTopFt = Math.Max(z, ZBottom + 0.1);
                InvalidateVisual();
            }
            else if (!_dragging)
            {
                // The pointer is stored only for the elevation cursor readout drawn by
                // RenderNiveles.
                if (EnAlzado)
                {
                    _raton = p;
                    InvalidateVisual();
                }
                // Cursor feedback follows the click priority: a vertical-resize cursor over caps,
                // pattern limits, lap ends and splice handles, a hand over a stirrup, otherwise an
                // arrow.
                if (Interactive && Mode != ColumnViewMode.Iso && Mode != ColumnViewMode.Plan)
                    // Estirar una barra y descartar un estribo con el mismo ratón no van juntos:
                    // primero la puntera, y el estribo sólo si no cae en ella.
                    Cursor = PuntaCercana(p) != 0 || SobreNiveles(p) || EmpalmeEn(p) != null ? Cursors.SizeNS
                           : EstriboCercano(p) >= 0 ? Cursors.Hand
                           : Cursors.Arrow;
            }
            else
            {
                // Pans by the pointer's movement since the last event.
                _pan += p - _dragFrom;
                _dragFrom = p;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Only one drag can be active, so the first finisher that reports an active drag ends
            // the release handling.
            if (TerminarEmpalme())
            {
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                return;
            }
            if (TerminarArrastreNiveles())
            {
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                return;
            }
            // BarsStretched is raised once on release, not during the drag; BarBottomFt and
            // BarTopFt already hold the new values.
            if (_estirando != 0)
            {
                _estirando = 0;
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                BarsStretched?.Invoke(this, EventArgs.Empty);
                return;
            }
            // A plain pan ends here and restores the hand cursor.
            _dragging = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Hand;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Ends any drag still active when capture goes away without a button release.
            bool activo = TerminarEmpalme() | TerminarArrastreNiveles() | _dragging | _orbitando;
            if (_estirando != 0)
            {
                _estirando = 0;
                activo = true;
                BarsStretched?.Invoke(this, EventArgs.Empty);
            }
            _dragging = false;
            _orbitando = false;
            if (activo) Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Inverse of ScreenUV in the vertical direction. Example: _cv 5 ft, scale·zoom 50 px/ft,
        /// no pan, pointer 100 px above centre gives 5 + 2 = 7 ft.
        /// </summary>
        double ZDesdePantalla(Point p)
        {
            double kz = _scale * _zoom;
            return _cv - (p.Y - ActualHeight / 2 - _pan.Y) / kz;
        }

        /// <summary>Índice del estribo más próximo a un clic en la vertical de pantalla, o -1.</summary>
        int EstriboCercano(Point p)
        {
            // A stirrup is hit within 7 px vertically, and because mejor shrinks with each closer
            // match the nearest one wins.
            const double TOL = 7;
            double mejor = TOL;
            int idx = -1;
            for (int i = 0; i < StirrupZs.Count; i++)
            {
                double z = StirrupZs[i];
                // Stirrups outside ZBottom..ZTop are not drawn in elevation, so they can't be
                // clicked.
                if (z < ZBottom - 1e-9 || z > ZTop + 1e-9) continue;
                // Only screen Y matters for the hit, so u is passed as 0.
                double d = Math.Abs(ScreenUV(0, z).Y - p.Y);
                if (d < mejor) { mejor = d; idx = i; }
            }
            return idx;
        }

        /// <summary>
        /// Returns -1 for the bottom bar end, +1 for the top and 0 for neither, within 6 px
        /// vertically anywhere across the view. The bottom end is tested first, so it wins when
        /// both ends are close on screen.
        /// </summary>
        int PuntaCercana(Point p)
        {
            double zB = double.IsNaN(BarBottomFt) ? ZBottom : BarBottomFt;
            double zT = double.IsNaN(BarTopFt) ? ZTop : BarTopFt;
            if (Math.Abs(ScreenUV(0, zB).Y - p.Y) < 6) return -1;
            if (Math.Abs(ScreenUV(0, zT).Y - p.Y) < 6) return 1;
            return 0;
        }

        /// <summary>
        /// Draws the chosen view and then its overlays, so overlays paint over the steel.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // A transparent fill over the whole element lets WPF hit-test empty areas, so wheel
            // and drag events arrive even away from the drawing.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // Fit recomputes scale and centre on every frame, which lets resizing and mode changes
            // reframe the drawing on their own.
            if (!Fit()) return;
            if (IsPlan) RenderPlan(dc);
            else if (Mode == ColumnViewMode.Iso) { RenderIso(dc); RenderEmpalmesIso(dc); }
            else
            {
                RenderElevation(dc);
                RenderNiveles(dc);
                RenderEmpalmes(dc);
            }
        }

        // -------- planta --------
        void RenderPlan(DrawingContext dc)
        {
            // The section is filled at the base elevation; in plan the z value has no effect on
            // the projection.
            dc.DrawGeometry(ConcreteFill, new Pen(ConcreteEdge, 1.6), Loop(Profile, ZBottom));

            // Pixels per foot; steel widths use the real diameter times this, each with a minimum
            // width.
            double px = _scale * _zoom;
            // The stirrup tube stays at least 2 px wide.
            double stirPx = Math.Max(2.0, StirrupDiameterFt * px);
            var stirCol = AceroRealista.Tono(StirrupBrush);
            // Con el diámetro real la espira es un simple trazo y se reconoce de lejos.
            double stirStroke = 2.0 * StirrupDiameterFt * px;
            // The main stirrup needs at least three points; otherwise neither its tube nor its
            // hook is drawn.
            if (StirrupPath.Count >= 3)
            {
                AceroRealista.Tubo(dc, Pantalla(StirrupPath, ZBottom), true, stirPx, stirCol, stirStroke);
                DibujarGanchoEstriboPlano(dc, StirrupPath, stirPx);
            }
            // Custom ties follow the ViewTie rules, each coloured by its tie type through
            // TieVisuals.
            foreach (var t in CustomStirrups)
            {
                var col = AceroRealista.Tono(TieVisuals.BrushOf(t.Type));
                var pts = t.Points;
                if (pts.Count == 2)
                    AceroRealista.Barra(dc, ToScreen(pts[0].X, pts[0].Y, ZBottom), ToScreen(pts[1].X, pts[1].Y, ZBottom), stirPx, col, false);
                else if (pts.Count >= 3)
                    AceroRealista.Tubo(dc, Pantalla(pts, ZBottom), true, stirPx, col, stirStroke);
            }

            // Radio de la sección de la barra según su diámetro real, con un mínimo legible.
            double px0 = MainDiameterFt > 1e-9 ? Math.Max(3.0, MainDiameterFt * px / 2) : 5;
            // The bar cross-section radius is half the real diameter in pixels, at least 3 px, or
            // 5 px when no diameter is set.
            var barCol = AceroRealista.Tono(BarBrush);
            // The selection ring, 3 px larger than the section, is drawn first so the section
            // paints over its inner edge.
            for (int i = 0; i < Bars.Count; i++)
            {
                var sc = ToScreen(Bars[i].X, Bars[i].Y, ZBottom);
                if (SelectedBars.Contains(i))
                    dc.DrawEllipse(null, new Pen(BarSelectedBrush, 2.0), sc, px0 + 3, px0 + 3);
                AceroRealista.Seccion(dc, sc, px0, barCol);
            }
            // Hooks are drawn last so they lie over the sections.
            DrawHooks(dc, Math.Max(2.4, MainDiameterFt * px));
        }

        /// <summary>Un contorno del modelo pasado a pantalla a la cota dada.</summary>
        List<Point> Pantalla(IReadOnlyList<Helpers.ColumnPlacer.Pt2> poly, double z)
        {
            // Points come out in the order of the outline, so closed and open tubes follow the
            // model's vertex order.
            var r = new List<Point>(poly.Count);
            foreach (var p in poly) r.Add(ToScreen(p.X, p.Y, z));
            return r;
        }

        /// <summary>El gancho de la espira en planta: dos pliegues desde el primer vértice,
        /// cada uno entre su rama y la bisectriz del quiebre, hacia el interior.</summary>
        void DibujarGanchoEstriboPlano(DrawingContext dc, IReadOnlyList<Helpers.ColumnPlacer.Pt2> loop, double px)
        {
            // Without three points there is no corner to bend at.
            if (loop.Count < 3) return;
            var v = loop[0];
            // Six stirrup diameters, with a floor of 0.05 ft so the hook is still visible when no
            // diameter is set.
            double largo = Math.Max(StirrupDiameterFt * 6.0, 0.05);
            // Dirección de los dos pliegues: la de cada rama de salida, normalizada y su bisectriz.
            var r1 = (loop[loop.Count - 1] - v).Normalized();   // va al vértice anterior
            var r2 = (loop[1] - v).Normalized();                 // va al vértice siguiente
            // The sum of two unit vectors points along their bisector, inside the corner for a
            // convex vertex.
            var bis = r1 + r2;
            // When the legs are opposite (a straight-through vertex) the sum vanishes, so the
            // perpendicular of r2 is used instead.
            if (bis.Length < 1e-9) bis = r2.PerpCcw();            // ramas opuestas: perpendicular
            bis = bis.Normalized();
            var stirCol = AceroRealista.Tono(StirrupBrush);
            foreach (var rama in new[] { r1, r2 })               // un pliegue por rama
            {
                // Mostly bisector, partly leg. For a square corner with r1 (1,0) and r2 (0,1), the
                // bisector is (0.707, 0.707) and the r1 fold comes out about (0.856, 0.518),
                // roughly 31° off the leg, between the leg and the 45° bisector.
                var hacia = (rama * 0.42 + bis * 0.91).Normalized();
                AceroRealista.Barra(dc, ToScreen(v.X, v.Y, ZBottom), ToScreen(v.X + hacia.X * largo, v.Y + hacia.Y * largo, ZBottom), px, stirCol, false);
            }
        }

        // -------- alzado --------
        void RenderElevation(DrawingContext dc)
        {
            // The horizontal extent of the outline in this projection sets the concrete
            // rectangle's width and the beam strips' width.
            double uMin = double.MaxValue, uMax = double.MinValue;
            foreach (var p in Profile)
            {
                double u = Project(p.X, p.Y, ZBottom).Item1;
                uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u);
            }
            // Rect orders its corners itself, so passing top-left and bottom-right in screen space
            // gives the column rectangle.
            var a = ScreenUV(uMin, ZTop);
            var b = ScreenUV(uMax, ZBottom);
            var rect = new Rect(a, b);
            dc.DrawRectangle(ConcreteFill, new Pen(ConcreteEdge, 1.5), rect);

            // Ancho del estribo principal (o del perfil si no lo hay).
            double uRef = double.MaxValue, uHi = double.MinValue;
            // The main stirrup's width sets the default strip and the bar-end caps; when there is
            // no main stirrup the outline's width is used instead.
            foreach (var p in StirrupPath.Count >= 3 ? StirrupPath : (IReadOnlyList<Helpers.ColumnPlacer.Pt2>)Profile)
            {
                double u = Project(p.X, p.Y, ZBottom).Item1;
                uRef = Math.Min(uRef, u); uHi = Math.Max(uHi, u);
            }
            // Las vigas que llegan a la columna se marcan como franjas a su altura.
            var stripBrush = new SolidColorBrush(Color.FromArgb(34, 217, 43, 43));
            // Beams wholly outside the span are skipped; the rest are clipped to ZBottom..ZTop
            // before their strip is drawn.
            foreach (var viga in Beams)
            {
                double zBot = viga.Item1, zTop = viga.Item2;
                if (zTop < ZBottom - 1e-9 || zBot > ZTop + 1e-9) continue;
                double zLo = Math.Max(zBot, ZBottom), zHi = Math.Min(zTop, ZTop);
                var pA = ScreenUV(uMin, zHi);
                var pB = ScreenUV(uMax, zLo);
                var strip = new Rect(pA, pB);
                dc.DrawRectangle(stripBrush, new Pen(BeamBrush, 1.4), strip);
            }

            // Pixels per foot shared by every steel width in this view.
            double px = _scale * _zoom;
            // The stirrup strip stays at least 2.2 px thick.
            double stirPx = Math.Max(2.2, StirrupDiameterFt * px);
            var stirCol = AceroRealista.Tono(StirrupBrush);
            // Removed stirrups are drawn as a thin dashed line, so they can still be clicked to
            // restore them.
            var removed = new Pen(RemovedBrush, 1.0) { DashStyle = DashStyles.Dash };
            // Tramos horizontales de los estribos abiertos; sin ellos, el ancho del estribo principal.
            var limitesTiras = new List<(double uMin, double uMax)>();
            // Each open tie contributes its own horizontal span, so in elevation the legs show
            // where they cross the section.
            foreach (var loop in OpenLoops)
            {
                double a0 = double.MaxValue, b0 = double.MinValue;
                foreach (var q in loop)
                {
                    double u = Project(q.X, q.Y, ZBottom).Item1;
                    a0 = Math.Min(a0, u); b0 = Math.Max(b0, u);
                }
                // A loop with no points leaves a0 above b0 and adds no strip.
                if (a0 <= b0) limitesTiras.Add((a0, b0));
            }
            // With no open ties, the main stirrup's width (or the outline's) is used as the single
            // strip.
            if (limitesTiras.Count == 0) limitesTiras.Add((uRef, uHi));
            // The loop index zo is the same index stored in RemovedStirrups and returned by
            // EstriboCercano.
            for (int zo = 0; zo < StirrupZs.Count; zo++)
            {
                double src = StirrupZs[zo];
                if (src < ZBottom - 1e-9 || src > ZTop + 1e-9) continue;
                bool quitado = RemovedStirrups.Contains(zo);
                foreach (var tira in limitesTiras)
                {
                    if (quitado) dc.DrawLine(removed, ScreenUV(tira.uMin, src), ScreenUV(tira.uMax, src));
                    else AceroRealista.Barra(dc, ScreenUV(tira.uMin, src), ScreenUV(tira.uMax, src), stirPx, stirCol, true);
                }
            }
            // Custom ties are drawn at every in-range elevation in StirrupZs, each across its own
            // horizontal extent.
            foreach (var t in CustomStirrups)
            {
                double tiraMin = double.MaxValue, tiraMax = double.MinValue;
                foreach (var p in t.Points)
                {
                    double u = Project(p.X, p.Y, ZBottom).Item1;
                    tiraMin = Math.Min(tiraMin, u); tiraMax = Math.Max(tiraMax, u);
                }
                // A tie with no points leaves tiraMin above tiraMax and is skipped.
                if (tiraMin > tiraMax) continue;
                // A leg seen end-on has zero width, so it is widened to 0.04 ft to stay visible.
                if (tiraMax - tiraMin < 1e-9) { tiraMin -= 0.02; tiraMax += 0.02; }
                var col = AceroRealista.Tono(TieVisuals.BrushOf(t.Type));
                foreach (double src in StirrupZs)
                {
                    if (src < ZBottom - 1e-9 || src > ZTop + 1e-9) continue;
                    AceroRealista.Barra(dc, ScreenUV(tiraMin, src), ScreenUV(tiraMax, src), stirPx, col, false);
                }
            }

            // Bars run between the stretched ends when set, otherwise over the whole span.
            double zLo2 = double.IsNaN(BarBottomFt) ? ZBottom : BarBottomFt;
            double zHi2 = double.IsNaN(BarTopFt) ? ZTop : BarTopFt;
            // Un barra cuadrado por mm era casi invisible a cualquier escala útil.
            double barPx = Math.Max(3.4, MainDiameterFt * px);
            // Each bar is a vertical line at its projected horizontal position, so bars hidden
            // behind one another overlap.
            if (DrawBars)
            {
                for (int i = 0; i < Bars.Count; i++)
                {
                    double u = Project(Bars[i].X, Bars[i].Y, ZBottom).Item1;
                    BarraVertical(dc, i, ScreenUV(u, zLo2), ScreenUV(u, zHi2), barPx);
                }
            }
            // The caps span the stirrup width at each bar end. Their centre circles mark the
            // handle, though PuntaCercana only checks the vertical distance.
            if (Interactive)
            {
                // Tapas en los extremos de las barras, que se arrastran para estirarlas.
                var capPen = new Pen(BarBrush, 1.2);
                foreach (double cap in new[] { zLo2, zHi2 })
                {
                    var c1 = ScreenUV(uRef, cap);
                    var c2 = ScreenUV(uHi, cap);
                    dc.DrawLine(capPen, c1, c2);
                    dc.DrawEllipse(Brushes.White, capPen, new Point((c1.X + c2.X) / 2, c1.Y), 3.5, 3.5);
                }
            }

            // Each story gets a dashed line at its base, extended 34 px left and 12 px right, with
            // its name and a stats line above it.
            foreach (var lv in Stories)
            {
                var left = ScreenUV(uMin, lv.ZBottom);
                var right = ScreenUV(uMax, lv.ZBottom);
                dc.DrawLine(new Pen(LevelBrush, 1) { DashStyle = DashStyles.Dash },
                            new Point(left.X - 34, left.Y), new Point(right.X + 12, right.Y));
                Label(dc, lv.Name, new Point(left.X - 34, left.Y - 27), 10.5, TextBrush);
                // HeightM is already in metres, so only formatting happens here.
                Label(dc, string.Format("{0} m · {1}Ø · {2} est.",
                          lv.HeightM.ToString("F2", CultureInfo.InvariantCulture), lv.BarCount, lv.StirrupCount),
                      new Point(left.X - 34, left.Y - 15), 9.0, LevelBrush);
            }

            // Ganchos en el pie de cada barra, proyectados según su propia dirección.
            if (HookLengthFt > 1e-9 && HookDirs.Count > 0)
            {
                // Only the horizontal projection of a hook shows in elevation. A hook pointing at
                // the viewer collapses to a point: in Front mode a direction (0, 1) gives uPie
                // equal to uBase.
                var hookCol = AceroRealista.Tono(HookBrush);
                for (int i = 0; i < Bars.Count && i < HookDirs.Count; i++)
                {
                    var d = HookDirs[i];
                    if (d.Length < 1e-9) continue;
                    d = d.Normalized();
                    double uBase = Project(Bars[i].X, Bars[i].Y, ZBottom).Item1;
                    double uPie = Project(Bars[i].X + d.X * HookLengthFt, Bars[i].Y + d.Y * HookLengthFt, ZBottom).Item1;
                    AceroRealista.Barra(dc, ScreenUV(uBase, zLo2), ScreenUV(uPie, zLo2), barPx, hookCol, true);
                }
            }
            // The host label is placed 18 px above the column rectangle.
            if (!string.IsNullOrWhiteSpace(HostLabel))
                Label(dc, HostLabel, new Point(rect.Left, rect.Top - 18), 11, TextBrush);
            // Column height in feet converted to metres: 10 ft shows as 3.05 m.
            Label(dc, ((ZTop - ZBottom) * 0.3048).ToString("F2", CultureInfo.InvariantCulture) + " m", new Point(rect.Left, rect.Bottom + 6), 11, TextBrush);
        }

        // -------- isométrico: la misma caja que encierra el acero --------
        void RenderIso(DrawingContext dc)
        {
            // The base outline is stroked first and the top is filled over it, so the top face
            // hides the hidden base edges it covers.
            dc.DrawGeometry(null, new Pen(ConcreteEdge, 1.4), Loop(Profile, ZBottom));
            dc.DrawGeometry(ConcreteFill, new Pen(ConcreteEdge, 1.6), Loop(Profile, ZTop));
            // One vertical edge per outline vertex turns the two outlines into a prism.
            var post = new Pen(ConcreteEdge, 1.2);
            foreach (var p in Profile)
                dc.DrawLine(post, ToScreen(p.X, p.Y, ZBottom), ToScreen(p.X, p.Y, ZTop));
            var beamPen = new Pen(BeamBrush, 1.3);
            // Beams are outlined at their clipped bottom and top; a beam needs a valid outline to
            // be drawn.
            foreach (var viga in Beams)
            {
                double zb = viga.Item1, zt = viga.Item2;
                if (zt < ZBottom - 1e-9 || zb > ZTop + 1e-9) continue;
                if (Profile.Count < 3) continue;
                // Solo el perímetro del nivel, nunca un relleno: una losa maciza tapaba los estribos.
                dc.DrawGeometry(null, beamPen, Loop(Profile, Math.Max(zb, ZBottom)));
                dc.DrawGeometry(null, beamPen, Loop(Profile, Math.Min(zt, ZTop)));
            }
            if (StirrupZs.Count > 0)
            {
                // Thins out long lists so the iso frame stays quick to draw. Example: 1000
                // stirrups give a stride of 2, drawing every other one (500). Under 800 stirrups,
                // all are drawn.
                int stride = Math.Max(1, StirrupZs.Count / 400);
                var isoPx = Math.Max(2, StirrupDiameterFt * _scale * _zoom);
                var isoCol = AceroRealista.Tono(StirrupBrush);
                // 2·d como stroke: la espira se ve como aro, no como placa.
                double stirStroke = 2.0 * StirrupDiameterFt * _scale * _zoom;
                for (int i = 0; i < StirrupZs.Count; i += stride)
                {
                    // Removed stirrups are left out entirely here, unlike the dashed lines in
                    // elevation.
                    if (RemovedStirrups.Contains(i)) continue;
                    double z = StirrupZs[i];
                    // The main, extra and custom closed ties are repeated at every drawn stirrup
                    // elevation; open ties are drawn as open tubes.
                    if (StirrupPath.Count >= 3) AceroRealista.Tubo(dc, Pantalla(StirrupPath, z), true, isoPx, isoCol, stirStroke);
                    foreach (var loop in ExtraLoops) if (loop.Count >= 3)
                        AceroRealista.Tubo(dc, Pantalla(loop, z), true, isoPx, isoCol, stirStroke);
                    foreach (var loop in OpenLoops) if (loop.Count >= 2)
                        AceroRealista.Tubo(dc, Pantalla(loop, z), false, isoPx, isoCol, stirStroke);
                    foreach (var t in CustomStirrups)
                    {
                        var col = AceroRealista.Tono(TieVisuals.BrushOf(t.Type));
                        var pts = t.Points;
                        if (pts.Count == 2)
                            AceroRealista.Barra(dc, ToScreen(pts[0].X, pts[0].Y, z), ToScreen(pts[1].X, pts[1].Y, z), isoPx, col, false);
                        else if (pts.Count >= 3)
                            AceroRealista.Tubo(dc, Pantalla(pts, z), true, isoPx, col, stirStroke);
                    }
                }
            }
            // The bar width stays at least 3 px; hooks use the same width.
            double isoRad = Math.Max(3.0, MainDiameterFt * _scale * _zoom);
            if (DrawBars)
            {
                // In iso each bar runs from ZBottom to ZTop at its plan position.
                for (int i = 0; i < Bars.Count; i++)
                    BarraVertical(dc, i, ToScreen(Bars[i].X, Bars[i].Y, ZBottom), ToScreen(Bars[i].X, Bars[i].Y, ZTop), isoRad);
            }
            // Hooks sit at the base elevation, as in plan.
            DrawHooks(dc, isoRad);
        }

        /// <summary>Una barra vertical y, si está seleccionada, con un halo del color de
        /// selección alrededor.</summary>
        void BarraVertical(DrawingContext dc, int i, Point a, Point b, double px)
        {
            // The selection colour replaces the bar colour and a translucent halo is drawn
            // underneath it.
            bool sel = SelectedBars.Contains(i);
            if (sel)
            {
                // Clone gives an unfrozen copy, so setting opacity leaves the shared
                // BarSelectedBrush unchanged.
                var halo = BarSelectedBrush.Clone();
                halo.Opacity = 0.45;
                // The halo is 5 px wider than the bar, with round caps, so it shows around both
                // ends.
                dc.DrawLine(new Pen(halo, px + 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, a, b);
            }
            // Selected bars pass a higher second argument to Tono than ordinary bars (0.55 against
            // 0.32).
            AceroRealista.Barra(dc, a, b, px, AceroRealista.Tono(sel ? BarSelectedBrush : BarBrush, sel ? 0.55 : 0.32), true);
        }

        /// <summary>Ganchos en el pie de cada barra: un tramo que sale de lado, en la dirección
        /// asignada a esa barra.</summary>
        void DrawHooks(DrawingContext dc, double px)
        {
            // The same guard as in elevation: no length or no directions means no hooks.
            if (HookLengthFt <= 1e-9 || HookDirs.Count == 0) return;
            double r = HookLengthFt;
            var hookCol = AceroRealista.Tono(HookBrush);
            // Bars beyond the end of HookDirs get no hook.
            for (int i = 0; i < Bars.Count && i < HookDirs.Count; i++)
            {
                var d = HookDirs[i];
                if (d.Length < 1e-9) continue;           // sin dirección asignada
                d = d.Normalized();
                var bb = Bars[i];
                // The hook tip is the bar point moved by the hook length along the unit direction,
                // at the base elevation.
                var tip = new Pt2(bb.X + d.X * r, bb.Y + d.Y * r);
                AceroRealista.Barra(dc, ToScreen(bb.X, bb.Y, ZBottom), ToScreen(tip.X, tip.Y, ZBottom), px, hookCol, true);
            }
        }

        /// <summary>
        /// Same mapping as ToScreen, but it takes u already projected and uses z directly as v.
        /// That holds only in the four elevation modes, where Project returns (…, z).
        /// </summary>
        Point ScreenUV(double u, double z)
        {
            double kz = _scale * _zoom;
            return new Point(ActualWidth / 2 + (u - _cu) * kz + _pan.X, ActualHeight / 2 - (z - _cv) * kz + _pan.Y);
        }

        /// <summary>
        /// An open, unfilled polyline. With fewer than two points it returns an empty frozen
        /// geometry, so callers never get null.
        /// </summary>
        StreamGeometry Abierta(IReadOnlyList<Helpers.ColumnPlacer.Pt2> poly, double z)
        {
            var g = new StreamGeometry();
            if (poly.Count < 2) { g.Freeze(); return g; }
            using (var c = g.Open())
            {
                c.BeginFigure(ToScreen(poly[0].X, poly[0].Y, z), false, false);
                for (int i = 1; i < poly.Count; i++) c.LineTo(ToScreen(poly[i].X, poly[i].Y, z), true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// A closed, filled polygon, frozen before it is returned. With fewer than three points it
        /// returns an empty geometry that draws nothing.
        /// </summary>
        StreamGeometry Loop(IReadOnlyList<Helpers.ColumnPlacer.Pt2> poly, double z)
        {
            var g = new StreamGeometry();
            if (poly.Count < 3) { g.Freeze(); return g; }
            using (var c = g.Open())
            {
                c.BeginFigure(ToScreen(poly[0].X, poly[0].Y, z), true, true);
                for (int i = 1; i < poly.Count; i++) c.LineTo(ToScreen(poly[i].X, poly[i].Y, z), true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Empty text is skipped. The monitor's DPI scaling is passed in so the text renders sharp.
        /// </summary>
        void Label(DrawingContext dc, string text, Point at, double size, Brush brush)
        {
            if (string.IsNullOrEmpty(text)) return;
            var t = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                      new Typeface("Segoe UI"), size, brush,
                                      VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(t, at);
        }

        // =======================================================================
        // Empalmes
        // =======================================================================

        /// <summary>Plan de empalmes de la columna. <c>null</c> o <c>Activo</c> en falso no
        /// dibujan zonas de empalme.</summary>
        public RalnoVan.Models.ColumnSplicePlan Empalmes { get; set; }
        /// <summary>
        /// Gates splice hit testing, dragging and the context menu; drawing does not depend on it.
        /// </summary>
        public bool EmpalmesEditables { get; set; }
        /// <summary>
        /// Raised after a drag that actually moved something, after each keyboard edit and after
        /// each menu action.
        /// </summary>
        public event EventHandler EmpalmesCambiados;

        /// <summary>
        /// The selected splice by list index, plus whether the staggered copy rather than the
        /// primary zone is selected. Arrow keys and Delete act on it, and it stays set after a drag
        /// ends.
        /// </summary>
        private (int Id, bool Desf)? _empSel;
        /// <summary>
        /// The splice being dragged and which part: 0 moves the centre, 1 changes the length, 2
        /// moves the staggered copy.
        /// </summary>
        private (int Id, int Parte)? _empArr;
        /// <summary>
        /// Offset between the pointer's elevation and the grabbed point at press time, so the
        /// splice doesn't jump to the pointer.
        /// </summary>
        private double _empAgarre;
        /// <summary>
        /// Set on the first move so that a click without motion raises no change event.
        /// </summary>
        private bool _empMovido;

        /// <summary>
        /// Frozen static brushes are shared by every instance of the view.
        /// </summary>
        static readonly Brush AcopladorBrush = Frozen(0x00, 0xAA, 0x3C);
        static readonly Brush AcopladorBorde = Frozen(0x0B, 0x6B, 0x2C);
        static readonly Brush AvisoBrush = Frozen(0xD7, 0x26, 0x1E);
        static readonly Brush RielBrush = Frozen(0x1B, 0x51, 0xD0);
        /// <summary>
        /// 10 mm expressed in feet (304.8 mm per foot); splice centres, lengths and offsets snap to
        /// this step.
        /// </summary>
        static readonly double PasoEmpalmeFt = 10.0 / 304.8;
        /// <summary>
        /// Minimum lap length: 0.3 m in feet, about 0.984 ft.
        /// </summary>
        static readonly double LapMinFt = 0.3 / 0.3048;

        double XRiel() => ScreenUV(AnchoU().uMin, ZBottom).X - 40;

        // Largo del acoplador: 8 diámetros, con un mínimo de 90 mm.
        double LargoAcoplador => Math.Max(8 * MainDiameterFt, 90.0 / 304.8);

        /// <summary>
        /// A coupler zone always uses the coupler length, whatever the splice's own Largo is.
        /// </summary>
        double MedioZona(BeamSplicePreview sp) => Empalmes?.Acoplador == true ? LargoAcoplador / 2 : sp.Largo / 2;

        /// <summary>
        /// Staggering needs at least two bars to split and an offset above 1e-4 ft.
        /// </summary>
        bool Alterna(BeamSplicePreview sp) => Bars.Count >= 2 && Math.Abs(sp.Desfase) > 1e-4;

        /// <summary>
        /// Overlap is strict by 1e-6 ft, so a zone that only touches a joint range does not warn.
        /// Example: centre 10, half 1, joint (11, 12) gives 11 &gt; 11 + 1e-6, which is false, so
        /// no warning.
        /// </summary>
        bool EnNudo(double c, double medio) =>
            Empalmes != null && Empalmes.Nudos.Any(n => c + medio > n.Item1 + 1e-6 && c - medio < n.Item2 - 1e-6);

        /// <summary>
        /// Same NaN fallback as the drawn bar ends, so splice limits follow stretched bars.
        /// </summary>
        double BaseBarras => double.IsNaN(BarBottomFt) ? ZBottom : BarBottomFt;
        double TopeBarras => double.IsNaN(BarTopFt) ? ZTop : BarTopFt;

        /// <summary>
        /// Snaps to the 10 mm grid: 3.3 ft / 0.032808 = 100.58, which rounds to 101, giving 3.3136
        /// ft.
        /// </summary>
        static double Redondear(double ft) => Math.Round(ft / PasoEmpalmeFt) * PasoEmpalmeFt;
        /// <summary>
        /// Feet to metres with two decimals, for labels and menu text.
        /// </summary>
        static string Metros(double ft) => (ft * 0.3048).ToString("0.00", CultureInfo.InvariantCulture) + " m";

        /// <summary>Posición de cada barra en el giro alrededor del centro de la sección; pares
        /// e impares se empalman alternadas.</summary>
        int[] RangoBarras()
        {
            // Returns a rank per bar index; an empty bar list gives an empty array.
            var rango = new int[Bars.Count];
            if (Bars.Count == 0) return rango;
            // Ranks come from the angle around the bars' centroid, from −π to π. For four bars at
            // square corners the ranks run 0 to 3 by angle, so bars with ranks 0 and 2 are
            // opposite corners and share a parity.
            double cx = Bars.Average(b => b.X), cy = Bars.Average(b => b.Y);
            var orden = Enumerable.Range(0, Bars.Count)
                .OrderBy(i => Math.Atan2(Bars[i].Y - cy, Bars[i].X - cx)).ToList();
            // Inverts the sorted order, so rango[bar] holds that bar's position around the ring.
            for (int k = 0; k < orden.Count; k++) rango[orden[k]] = k;
            return rango;
        }

        void RenderEmpalmes(DrawingContext dc)
        {
            var p = Empalmes;
            // A missing plan, hidden bars or a missing outline suppress even the stock warning.
            if (p == null || !DrawBars || Profile.Count < 3) return;
            // The overlong-piece warning appears in the top-left corner whenever the longest piece
            // exceeds the stock length by more than 0.01 ft, even when splices are inactive.
            if (p.StockFt > 0 && p.PiezaMaxFt > p.StockFt + 0.01)
                Etiqueta(dc, "⚠ " + string.Format(Lang.Get("Beam_PieceTooLong"), Metros(p.PiezaMaxFt), Metros(p.StockFt)), new Point(10, 8), AvisoBrush, false);
            if (!p.Activo || Bars.Count == 0) return;

            var (uMin, uMax) = AnchoU();
            double uC = (uMin + uMax) / 2, px = _scale * _zoom;
            double barPx = Math.Max(1.9, MainDiameterFt * px);
            // Lap bars are shifted toward the section centre by 1.2 diameters (at least 0.02 ft),
            // so they show beside the bar they lap with.
            double off = Math.Max(MainDiameterFt * 1.2, 0.02);
            var order = RangoBarras();
            double xRiel = XRiel();

            for (int i = 0; i < p.Empalmes.Count; i++)
            {
                var sp = p.Empalmes[i];
                bool alterna = Alterna(sp);
                // A staggered splice draws twice: at the centre for even-ranked bars and at centre
                // + Desfase for odd-ranked bars. The second pass is at half opacity.
                foreach (bool desfasado in alterna ? new[] { false, true } : new[] { false })
                {
                    double c = sp.Centro + (desfasado ? sp.Desfase : 0);
                    double medio = MedioZona(sp);
                    bool aviso = EnNudo(c, medio);
                    bool sel = _empSel.HasValue && _empSel.Value.Id == i && _empSel.Value.Desf == desfasado;
                    // The opacity pushed here is popped before the continue below, so every push
                    // has a matching pop.
                    if (desfasado) dc.PushOpacity(0.5);
                    for (int b = 0; b < Bars.Count; b++)
                    {
                        // With staggering, each pass keeps only the bars whose rank parity matches
                        // it, so neighbouring bars around the ring alternate.
                        if (alterna && order[b] % 2 != (desfasado ? 1 : 0)) continue;  // mitades alternas
                        double u = Project(Bars[b].X, Bars[b].Y, ZBottom).Item1;
                        // A coupler is a rounded rectangle as long as the coupler, at least 8 px
                        // tall, a few pixels wider than the bar, and outlined in the warning
                        // colour when it hits a joint.
                        if (p.Acoplador)
                        {
                            var sc = ScreenUV(u, c);
                            // Rectángulo con el largo real del acoplador, con un mínimo visible.
                            double focoH = Math.Max(8, 2 * medio * px);
                            dc.DrawRoundedRectangle(AcopladorBrush, new Pen(aviso ? AvisoBrush : AcopladorBorde, 1),
                                                    new Rect(sc.X - barPx / 2 - 3, sc.Y - focoH / 2, barPx + 6, focoH), 2, 2);
                        }
                        else
                        {
                            // Bars left of the section centre shift right and those on the right
                            // shift left, so the lap sits inside the bar line.
                            double uu = u + (u < uC ? off : -off);
                            AceroRealista.Barra(dc, ScreenUV(uu, c - medio), ScreenUV(uu, c + medio), barPx,
                                AceroRealista.Tono(aviso ? AvisoBrush : BarBrush, aviso ? 0.6 : 0.32), true);
                        }
                    }
                    // The staggered copy's rhombus sits 12 px left of the rail, which is where
                    // EmpalmeEn looks for part 2.
                    var centro = new Point(xRiel - (desfasado ? 12 : 0), ScreenUV(0, c).Y);
                    // Only the primary pass of a lap gets the rail segment and its two end dots;
                    // couplers and staggered copies show just a rhombus.
                    if (!p.Acoplador && !desfasado)
                    {
                        var a = new Point(xRiel, ScreenUV(0, c - medio).Y);
                        var b = new Point(xRiel, ScreenUV(0, c + medio).Y);
                        var pen = new Pen(aviso ? AvisoBrush : RielBrush, sel ? 2.2 : 1.3);
                        dc.DrawLine(pen, a, b);
                        // Puntos en los extremos, que se arrastran para cambiar el largo.
                        dc.DrawEllipse(Brushes.White, pen, a, 3.2, 3.2);
                        dc.DrawEllipse(Brushes.White, pen, b, 3.2, 3.2);
                    }
                    // The rhombus is drawn on top of the rail and end dots.
                    RomboEmpalme(dc, centro, sel, aviso);
                    // The staggered pass ends here with no label, so each splice has exactly one
                    // label.
                    if (desfasado) { dc.Pop(); continue; }
                    // Couplers show a short text; laps show their length in metres.
                    string etiqueta = p.Acoplador ? Lang.Get("Beam_CouplerShort") : "Lₛ " + Metros(sp.Largo);
                    Etiqueta(dc, etiqueta, new Point(centro.X - 10, centro.Y - 8), aviso ? AvisoBrush : p.Acoplador ? AcopladorBorde : RielBrush, true);
                }
            }
        }

        // En 3D los empalmes solo se muestran, sin edición: cada barra lleva su zona de traslape
        // desplazada un diámetro hacia el centro de la sección, o su acoplador.
        void RenderEmpalmesIso(DrawingContext dc)
        {
            var p = Empalmes;
            // Iso shows splice zones with no editing handles and no stock warning.
            if (p == null || !p.Activo || !DrawBars || Bars.Count == 0) return;
            var order = RangoBarras();
            // The centroid of the bars in plan, used to shift each lap toward the middle of the
            // section.
            double uMedio = Bars.Average(b => b.X), vMedio = Bars.Average(b => b.Y);
            double px = Math.Max(3.0, MainDiameterFt * _scale * _zoom);
            foreach (var sp in p.Empalmes)
                for (int i = 0; i < Bars.Count; i++)
                {
                    // Odd-ranked bars of a staggered splice use the shifted centre, matching the
                    // elevation view.
                    double c = sp.Centro + (Alterna(sp) && order[i] % 2 == 1 ? sp.Desfase : 0);
                    double medio = MedioZona(sp);
                    var bb = Bars[i];
                    if (p.Acoplador)
                    {
                        // Coupler bars are drawn 1.6 times wider (at least 3 px) and the lap
                        // offset is skipped.
                        AceroRealista.Barra(dc, ToScreen(bb.X, bb.Y, c - medio), ToScreen(bb.X, bb.Y, c + medio),
                            Math.Max(3.0, px * 1.6), AceroRealista.Tono(AcopladorBrush, 0.45), false);
                        continue;
                    }
                    // Moves the lap one main diameter toward the centroid; a bar lying on the
                    // centroid is not moved.
                    double du = uMedio - bb.X, dv = vMedio - bb.Y;
                    double len = Math.Sqrt(du * du + dv * dv);
                    if (len > 1e-6) { du = du / len * MainDiameterFt; dv = dv / len * MainDiameterFt; }
                    AceroRealista.Barra(dc, ToScreen(bb.X + du, bb.Y + dv, c - medio), ToScreen(bb.X + du, bb.Y + dv, c + medio), px, AceroRealista.Tono(BarBrush), true);
                }
        }

        /// <summary>
        /// The fill priority is warning, then selected, then normal. The 4.5 px half-diagonal is
        /// the size of the grab targets in EmpalmeEn.
        /// </summary>
        static void RomboEmpalme(DrawingContext dc, Point p, bool sel, bool aviso)
        {
            const double r = 4.5;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(p.X, p.Y - r), true, true);
                ctx.LineTo(new Point(p.X + r, p.Y), true, false);
                ctx.LineTo(new Point(p.X, p.Y + r), true, false);
                ctx.LineTo(new Point(p.X - r, p.Y), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(aviso ? AvisoBrush : sel ? RomboActivoBrush : RielBrush, new Pen(Brushes.White, 1.2), g);
        }

        /// <summary>Parte del empalme donde está el puntero: 0 el centro o el riel, 1 un
        /// extremo, 2 el rombo del desfase.</summary>
        (int Id, int Parte, bool Desfase)? EmpalmeEn(Point p)
        {
            // No hit unless splices are editable, the view is an interactive elevation, and the
            // plan exists and is active.
            if (!EmpalmesEditables || !EnAlzado || Empalmes == null || !Empalmes.Activo) return null;
            double xRiel = XRiel();
            for (int i = 0; i < Empalmes.Empalmes.Count; i++)
            {
                var sp = Empalmes.Empalmes[i];
                double medio = MedioZona(sp);
                double vC = ScreenUV(0, sp.Centro).Y;
                // Lap end dots are tested first (6 px), so on a short lap the ends still win over
                // the centre. Then come the centre rhombus (7 px) and the staggered rhombus 12 px
                // to the left. Last is any point on the rail line within 4 px horizontally, which
                // grabs the centre. The first splice in the list that matches wins.
                if (!Empalmes.Acoplador)
                {
                    double vB = ScreenUV(0, sp.Centro - medio).Y;
                    double vT = ScreenUV(0, sp.Centro + medio).Y;
                    if ((p - new Point(xRiel, vB)).Length <= 6 || (p - new Point(xRiel, vT)).Length <= 6) return (i, 1, false);
                }
                if ((p - new Point(xRiel, vC)).Length <= 7) return (i, 0, false);
                if (Alterna(sp) && (p - new Point(xRiel - 12, ScreenUV(0, sp.Centro + sp.Desfase).Y)).Length <= 7) return (i, 2, true);
                if (!Empalmes.Acoplador && Math.Abs(p.X - xRiel) <= 4)
                {
                    double vB = ScreenUV(0, sp.Centro - medio).Y;
                    double vT = ScreenUV(0, sp.Centro + medio).Y;
                    if (p.Y >= Math.Min(vB, vT) && p.Y <= Math.Max(vB, vT)) return (i, 0, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps the primary zone and its staggered copy inside the bar span. Example: bars 0 to 10
        /// ft, half-length 1 and Desfase +2 give limits 1 to 7. When the span is too short the
        /// centre goes to the middle of the bars.
        /// </summary>
        double LimitarCentro(BeamSplicePreview sp, double c)
        {
            double medio = MedioZona(sp);
            double lo = BaseBarras + medio + Math.Max(0, -sp.Desfase);
            double hi = TopeBarras - medio - Math.Max(0, sp.Desfase);
            if (hi < lo) return (BaseBarras + TopeBarras) / 2;
            return Math.Max(lo, Math.Min(hi, c));
        }

        bool IniciarArrastreEmpalme(Point p)
        {
            // Sets both the selection and the drag from a single hit, so the grabbed splice also
            // becomes the keyboard target.
            var hit = EmpalmeEn(p);
            if (!hit.HasValue) return false;
            var sp = Empalmes.Empalmes[hit.Value.Id];
            double z = ZDesdePantalla(p);
            _empSel = (hit.Value.Id, hit.Value.Desfase);
            // Part 1 stores a zero offset because the length is worked out from the pointer's
            // distance to the centre, not from where the dot was grabbed.
            _empArr = (hit.Value.Id, hit.Value.Parte);
            // Agarre: se conserva la distancia entre el ratón y el punto agarrado.
            _empAgarre = hit.Value.Parte == 0 ? z - sp.Centro
                       : hit.Value.Parte == 2 ? z - (sp.Centro + sp.Desfase) : 0;
            _empMovido = false;
            // Focusing the element lets arrow keys and Delete reach OnKeyDown; this works because
            // the constructor made it focusable.
            Focus();
            Cursor = Cursors.SizeNS;
            InvalidateVisual();
            return true;
        }

        bool MoverEmpalme(Point p)
        {
            // Returns false with no splice drag, so OnMouseMove goes on to its other handlers.
            if (_empArr is null) return false;
            var (id, parte) = _empArr.Value;
            // If the list shrank during the drag, the move is swallowed without any change.
            if (Empalmes == null || id >= Empalmes.Empalmes.Count) return true;
            var sp = Empalmes.Empalmes[id];
            double z = ZDesdePantalla(p);
            switch (parte)
            {
                case 0:
                    // The centre snaps to the 10 mm grid and is then clamped so both zones stay
                    // within the bars.
                    sp.Centro = LimitarCentro(sp, Redondear(z - _empAgarre));
                    break;
                case 1:
                    // The length is twice the distance from the pointer to the centre, snapped,
                    // with a floor of 0.3 m. Example: the pointer 0.8 ft above the centre gives
                    // 1.6 ft, which snaps to 49 steps or 1.6076 ft.
                    sp.Largo = Math.Max(LapMinFt, Redondear(2 * Math.Abs(z - sp.Centro)));
                    break;
                case 2:
                    // El desfase se limita al tramo de las barras.
                    double medio = MedioZona(sp);
                    // The staggered copy is clamped on its own position within the bars and then
                    // stored as an offset from the primary centre.
                    double lo = BaseBarras + medio, hi = TopeBarras - medio;
                    double of = Math.Max(lo, Math.Min(hi, Redondear(z - _empAgarre)));
                    sp.Desfase = of - sp.Centro;
                    break;
            }
            _empMovido = true;
            // Editados makes the context menu offer the reset entry.
            Empalmes.Editados = true;
            InvalidateVisual();
            return true;
        }

        bool TerminarEmpalme()
        {
            if (_empArr is null) return false;
            // The selection is kept after the drag so the keyboard can keep adjusting the same
            // splice.
            bool movido = _empMovido;
            _empArr = null;
            _empMovido = false;
            if (movido) EmpalmesCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var p = Empalmes;
            // Keys do nothing without a valid selection, so they fall through to the base
            // handling.
            if (!_empSel.HasValue || p == null || _empSel.Value.Id >= p.Empalmes.Count) return;
            var sp = p.Empalmes[_empSel.Value.Id];
            // A Shift step is 10 mm and a plain step 50 mm, both converted to feet.
            double paso = (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 50) / 304.8;
            switch (e.Key)
            {
                case Key.Delete:
                case Key.Back:
                    // Deleting shifts the indices of later splices, so the selection is cleared
                    // instead of being kept.
                    p.Empalmes.RemoveAt(_empSel.Value.Id);
                    _empSel = default;
                    break;
                case Key.Up:
                case Key.Down:
                    double d = e.Key == Key.Up ? paso : -paso;
                    // Up and Down move the staggered copy by changing Desfase, or move the primary
                    // centre with the LimitarCentro clamp.
                    if (_empSel.Value.Desf) sp.Desfase += d;
                    else sp.Centro = LimitarCentro(sp, sp.Centro + d);
                    break;
                case Key.Left:
                case Key.Right:
                    // Coupler length is fixed, so Left and Right are left unhandled for couplers.
                    if (p.Acoplador) return;
                    // Right lengthens the lap and Left shortens it, never below the 0.3 m minimum.
                    sp.Largo = Math.Max(LapMinFt, sp.Largo + (e.Key == Key.Right ? paso : -paso));
                    break;
                case Key.Escape:
                    _empSel = default;
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                default: return;
            }
            // Every handled edit marks the plan as edited, raises the change event and repaints.
            p.Editados = true;
            e.Handled = true;
            EmpalmesCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            var plan = Empalmes;
            // The menu needs the same conditions as dragging: editable, interactive elevation, and
            // an active plan.
            if (!EmpalmesEditables || !EnAlzado || plan == null || !plan.Activo) return;
            var pos = e.GetPosition(this);
            // The menu opens at the pointer and its items are built fresh on every right-click.
            var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            var hit = EmpalmeEn(pos);

            // A right-click on a splice selects it and lists its type and length in a disabled
            // header.
            if (hit.HasValue)
            {
                _empSel = (hit.Value.Id, hit.Value.Desfase);
                var sp = plan.Empalmes[hit.Value.Id];
                menu.Items.Add(new MenuItem { Header = plan.Acoplador ? Lang.Get("AutoLap_Coupler") : Lang.Get("AutoLap_Traditional") + " · Lₛ " + Metros(sp.Largo), IsEnabled = false, FontWeight = FontWeights.SemiBold });
                // A lap can be reset to the automatic length, which is offered only when that
                // length is known.
                if (!plan.Acoplador && plan.LapAutoFt > 0)
                    Mi(string.Format(Lang.Get("Beam_SpliceAci"), Metros(plan.LapAutoFt)), () => sp.Largo = plan.LapAutoFt);
                if (Bars.Count >= 2)
                {
                    bool desfasado = Math.Abs(sp.Desfase) > 1e-4;
                    Mi(Lang.Get(desfasado ? "Beam_SpliceNoStagger" : "Beam_SpliceStagger"), () =>
                    {
                        double m = MedioZona(sp), d = plan.DesfaseAutoFt;
                        // Turning stagger on tries +DesfaseAutoFt if the shifted zone still fits
                        // below the bar top, otherwise −DesfaseAutoFt if it fits above the base,
                        // otherwise 0. Example: centre 9, half 1, offset 2, top 10: 12 > 10, and 6
                        // ≥ 0, so the result is −2.
                        sp.Desfase = desfasado ? 0 : sp.Centro + d + m <= TopeBarras ? d : sp.Centro - d - m >= BaseBarras ? -d : 0;
                    });
                }
                menu.Items.Add(new Separator());
                // Removal is by reference, so the captured splice is removed even if indices
                // changed before the click.
                Mi(Lang.Get("Beam_RemoveSplice"), () =>
                {
                    plan.Empalmes.Remove(sp);
                    _empSel = default;
                });
            }
            else
            {
                double z = ZDesdePantalla(pos);
                // New splices can only be added within ZBottom..ZTop.
                if (z < ZBottom || z > ZTop) return;
                Mi(Lang.Get("Beam_AddSplice"), () =>
                {
                    // A new lap takes the automatic length, or 1 ft when none is known; couplers
                    // draw with their fixed length whatever Largo is. With two or more bars a
                    // coupler starts staggered by the automatic offset.
                    var nuevo = new BeamSplicePreview
                    {
                        Largo = plan.Acoplador ? 0 : plan.LapAutoFt > 0 ? plan.LapAutoFt : 1.0,
                        Desfase = plan.Acoplador && Bars.Count >= 2 ? plan.DesfaseAutoFt : 0
                    };
                    nuevo.Centro = LimitarCentro(nuevo, Redondear(z));
                    plan.Empalmes.Add(nuevo);
                    // The list is kept sorted by centre, and the selection is looked up after
                    // sorting so it points at the new splice.
                    plan.Empalmes.Sort((a, b) => a.Centro.CompareTo(b.Centro));
                    _empSel = (plan.Empalmes.IndexOf(nuevo), false);
                });
            }

            // The reset entry appears only after edits. It clears the list and, through its final
            // argument, sets Editados back to false.
            if (plan.Editados) Mi(Lang.Get("Beam_ResetSplices"), () =>
            {
                plan.Empalmes.Clear();
                _empSel = default;
            }, true);
            // Each action runs, then Editados becomes true (false for the reset), the change event
            // is raised and the view repaints.
            void Mi(string texto, Action accion, bool restablecer = false)
            {
                var item = new MenuItem { Header = texto };
                item.Click += (_, __) =>
                {
                    accion();
                    plan.Editados = !restablecer;
                    EmpalmesCambiados?.Invoke(this, EventArgs.Empty);
                    InvalidateVisual();
                };
                menu.Items.Add(item);
            }
            // Repaints first so the selection made by the right-click shows while the menu is
            // open.
            InvalidateVisual();
            menu.IsOpen = true;
            e.Handled = true;
        }

        // =======================================================================
        // Niveles, cotas de tramo y traslapes
        // =======================================================================

        static readonly Brush GuiaBrush = Frozen(0x00, 0x7A, 0xFF);
        /// <summary>
        /// Laps, the active rhombus, label backgrounds and the cursor guide use frozen static
        /// brushes shared by every instance.
        /// </summary>
        static readonly Brush LapBrush = Frozen(0xC0, 0x39, 0x2B);
        static readonly Brush RomboActivoBrush = Frozen(0xFF, 0x9F, 0x0A);
        static readonly Brush FondoEtiqueta = Frozen(0xFF, 0xFF, 0xFF, 0xE6);
        static readonly Brush CursorBrush = Frozen(0x8E, 0x8E, 0x93, 0x90);

        // Un color por zona de espaciado constante, en rotación.
        static readonly Brush[] ZonaBrushes =
        {
            Frozen(0x00, 0x96, 0x88), Frozen(0x8E, 0x44, 0xAD),
            Frozen(0xE6, 0x7E, 0x22), Frozen(0x2E, 0x86, 0xC1),
        };

        /// <summary>
        /// Builds a frozen solid brush; alpha defaults to fully opaque.
        /// </summary>
        static Brush Frozen(byte r, byte g, byte b, byte a = 255)
        {
            var c = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            c.Freeze();
            return c;
        }

        /// <summary>
        /// Text parsed by RebarUtils.ParseSpacingPattern. Dragging a limit rewrites it in
        /// count@spacing form, with R for rest segments.
        /// </summary>
        public string StirrupPattern { get; set; }
        /// <summary>
        /// Lap length in feet drawn above every story top except the last; a value of 1e-6 or less
        /// hides laps.
        /// </summary>
        public double LapLengthFt { get; set; }

        /// <summary>
        /// Each event fires once, when a drag ends or a click happens, never during the drag
        /// itself.
        /// </summary>
        public event EventHandler<string> StirrupPatternChanged;
        public event EventHandler<double> LapLengthChanged;
        public event EventHandler StirrupsChanged;

        /// <summary>Se lanza al terminar de estirar las barras arrastrando su punta en el alzado.</summary>
        public event EventHandler BarsStretched;
        /// <summary>
        /// Makes the lap end dot draggable and fills it to show that.
        /// </summary>
        public bool LapEditable { get; set; }

        /// <summary>
        /// True only for the interactive elevation modes (not plan or iso), where screen Y maps to
        /// z and the editing handles exist.
        /// </summary>
        bool EnAlzado => Interactive && Mode != ColumnViewMode.Plan && Mode != ColumnViewMode.Iso;

        /// <summary>Rango horizontal de la sección en la proyección actual.</summary>
        (double uMin, double uMax) AnchoU()
        {
            // An empty outline returns MaxValue and MinValue, an inverted range; most callers
            // check the outline first.
            double a = double.MaxValue, b = double.MinValue;
            foreach (var p in Profile)
            {
                double u = Project(p.X, p.Y, ZBottom).Item1;
                a = Math.Min(a, u); b = Math.Max(b, u);
            }
            return (a, b);
        }

        /// <summary>Tramos entre pisos. Sin niveles se toma un único tramo que cubre todo el
        /// armado.</summary>
        List<(double b, double t)> Niveles()
        {
            // With no stories, one span covers the whole column, so laps (drawn only between
            // spans) disappear.
            if (Stories.Count <= 0) return new List<(double b, double t)> { (ZBottom, ZTop) };
            // Sorted by base so that consecutive spans stack from the bottom up.
            return Stories.OrderBy(s => s.ZBottom).Select(s => (s.ZBottom, s.ZTop)).ToList();
        }

        /// <summary>
        /// Inclusive within 1e-6 ft and sorted, so a stirrup exactly on a shared story boundary
        /// belongs to both spans.
        /// </summary>
        List<double> EstribosDe(double bot, double top)
            => StirrupZs.Where(z => z >= bot - 1e-6 && z <= top + 1e-6).OrderBy(z => z).ToList();

        /// <summary>Zonas de espaciado constante dentro de un mismo bot→top:
        /// (de, a, cantidad de estribos incluida la inicial, paso).</summary>
        List<(double de, double a, int cant, double paso)> Zonas(double bot, double top)
        {
            // Works on the sorted stirrups of this span only.
            var zs = EstribosDe(bot, top);
            var res = new List<(double, double, int, double)>();
            // Fewer than two stirrups give no spacing to measure.
            if (zs.Count < 2) return res;
            int ini = 0;
            // Gaps within about 5 mm of the zone's first gap count as the same spacing.
            const double TOL = 0.016;          // ≈ 5 mm

            // A zone closes when a gap differs from the zone's first gap, and the list end also
            // closes a zone. Example: 0, 0.33, 0.66, 1.5, 2.34 gives (0, 0.66, 2, 0.33) and then
            // (0.66, 2.34, 2, 0.84). The count is the number of gaps, and zones share their
            // boundary stirrup.
            for (int i = 2; i <= zs.Count; i++)
            {
                bool cambio = i == zs.Count || Math.Abs((zs[i] - zs[i - 1]) - (zs[ini + 1] - zs[ini])) > TOL;
                if (!cambio) continue;
                res.Add((zs[ini], zs[i - 1], i - 1 - ini, zs[ini + 1] - zs[ini]));
                ini = i - 1;
            }
            return res;
        }

        /// <summary>Límites de zona del patrón de estribos desde cada extremo del tramo, con
        /// el signo de avance; son los que se arrastran en el alzado.</summary>
        List<(int idx, double u0, double paso, int signo, double edge)> Limites()
        {
            // Each entry is the pattern segment index, its start elevation, its step in feet, its
            // direction and its end elevation.
            var res = new List<(int, double, double, int, double)>();
            // A blank pattern gives no draggable limits.
            if (string.IsNullOrWhiteSpace(StirrupPattern)) return res;
            var segs = Helpers.RebarUtils.ParseSpacingPattern(StirrupPattern);
            // Limits are computed per story, from that span's own first and last stirrups.
            foreach (var nivel in Niveles())
            {
                double bot = nivel.b, top = nivel.t;
                var n = EstribosDe(bot, top);
                // A span needs two stirrups to have ends to measure from.
                if (n.Count < 2) continue;
                // When both ends are used, each side stops at the midpoint between the span's
                // outer stirrups.
                double medio = (n[0] + n[n.Count - 1]) / 2;
                // Direction +1 walks up from the first stirrup and −1 walks down from the last;
                // both sides share segment indices, so dragging either side edits the same count.
                foreach (int signo in StirrupBothSides ? new[] { 1, -1 } : new[] { 1 })
                {
                    // Desde el primer estribo hacia arriba o desde el último hacia abajo.
                    double u0 = signo > 0 ? n[0] : n[n.Count - 1];
                    for (int k = 0; k < segs.Count; k++)
                    {
                        // Rest segments have no fixed count, so they are skipped without advancing
                        // the start.
                        if (segs[k].IsRest) continue;
                        // The pattern gives spacing in metres; elevations here are in feet.
                        double paso = segs[k].SpacingM / 0.3048;
                        double lim = u0 + signo * segs[k].Count * paso;
                        // Walking stops once a limit would pass the midpoint or leave the span.
                        if (StirrupBothSides && (signo > 0 ? lim > medio : lim < medio)) break;
                        if (lim < bot || lim > top) break;
                        res.Add((k, u0, paso, signo, lim));
                        u0 = lim;
                    }
                }
            }
            return res;
        }

        void RenderNiveles(DrawingContext dc)
        {
            // Nothing is drawn without a valid outline, because the overlays are placed relative
            // to its width.
            if (Profile.Count < 3) return;
            var (uMin, uMax) = AnchoU();
            // Zone dimensions sit 10 px right of the section; the rhombuses and laps are placed
            // relative to its left edge.
            double xDer = ScreenUV(uMax, ZBottom).X + 10;
            double xIzq = ScreenUV(uMin, ZBottom).X;
            var niveles = Niveles();

            // Cada tramo entre pisos con su propio espaciado y su cuota.
            int zi = 0;
            // Every constant-spacing zone of every story gets its own dimension line with ticks at
            // both ends.
            foreach (var nivel in niveles)
            foreach (var (de, a, cant, paso) in Zonas(nivel.b, nivel.t))
            {
                // Colours cycle across all zones of all stories, so neighbouring zones are told
                // apart even across story boundaries.
                var br = ZonaBrushes[zi++ % ZonaBrushes.Length];
                double vDe = ScreenUV(uMax, de).Y, vA = ScreenUV(uMax, a).Y;
                var pen = new Pen(br, 1.4);
                dc.DrawLine(pen, new Point(xDer, vDe), new Point(xDer, vA));
                dc.DrawLine(pen, new Point(xDer - 3, vDe), new Point(xDer + 3, vDe));
                dc.DrawLine(pen, new Point(xDer - 3, vA), new Point(xDer + 3, vA));
                // Zones under 12 px tall keep the dimension line but lose the count@spacing text.
                if (Math.Abs(vDe - vA) < 12) continue;       // sin sitio no se mete la cuota
                // Shows the count of gaps and the spacing in metres.
                Label(dc, $"{cant}@{(paso * 0.3048).ToString("0.00", CultureInfo.InvariantCulture)}",
                      new Point(xDer + 6, (vDe + vA) / 2 - 7), 9.5, br);
            }
            // Rombos de los límites del patrón, a la izquierda del alzado.
            if (EnAlzado)
            foreach (var lim in Limites())
            {
                // The dragged limit is recognised by its segment, side and start elevation, since
                // segment indices repeat across stories and sides.
                bool cambiado = _limite.HasValue && _limite.Value.Id == lim.idx
                                && _limite.Value.Signo == lim.signo && Math.Abs(_limite.Value.U0 - lim.u0) < 1e-6;
                // While dragging, the rhombus follows the start plus count·step instead of the
                // original end.
                double u = cambiado ? lim.u0 + lim.signo * _limite.Value.Cant * lim.paso : lim.edge;
                var p = new Point(xIzq - 8, ScreenUV(uMin, u).Y);
                Rombo(dc, p, cambiado);
                if (!cambiado) continue;
                // The active limit gets a dashed guide across the section and a label with its
                // live count.
                dc.DrawLine(new Pen(GuiaBrush, 1) { DashStyle = DashStyles.Dash }, p, new Point(xDer, p.Y));
                Etiqueta(dc, $"{_limite.Value.Cant} @ {(lim.paso * 0.3048).ToString("0.00", CultureInfo.InvariantCulture)}",
                         new Point(p.X - 10, p.Y - 8), GuiaBrush, true);
            }

            // Traslapes sobre el techo de cada tramo, salvo el último.
            if (LapLengthFt > 1e-6)
                for (int i = 0; i + 1 < niveles.Count; i++)
                {
                    // Laps start at the top of each story below the last.
                    double uCorte = niveles[i].t;
                    // During a drag, only the lap at that story top shows the preview length.
                    double lap = _traslape.HasValue && Math.Abs(_traslape.Value.U - uCorte) < 1e-6
                        ? _traslape.Value.Largo : LapLengthFt;
                    // Lap bars are shifted inward by the same offset rule used for splices.
                    if (DrawBars)
                    {
                        double px = Math.Max(3.4, MainDiameterFt * _scale * _zoom);
                        var main = AceroRealista.Tono(LapBrush, 0.45);
                        double off = Math.Max(MainDiameterFt * 1.2, 0.02);
                        foreach (var b in Bars)
                        {
                            double u = Project(b.X, b.Y, ZBottom).Item1;
                            double uu = u + (u < (uMin + uMax) / 2 ? off : -off);
                            AceroRealista.Barra(dc, ScreenUV(uu, uCorte), ScreenUV(uu, uCorte + lap), px, main, true);
                        }
                    }
                    // The lap dimension runs 22 px left of the section, with a tick at the cut and
                    // a dot at the free end; the dot is the drag handle.
                    double xL = xIzq - 22, vA = ScreenUV(uMin, uCorte).Y, vB = ScreenUV(uMin, uCorte + lap).Y;
                    var lapPen = new Pen(LapBrush, 1.3);
                    dc.DrawLine(lapPen, new Point(xL, vA), new Point(xL, vB));
                    dc.DrawLine(lapPen, new Point(xL - 3, vA), new Point(xL + 3, vA));
                    // A filled dot marks the lap as editable; a hollow white dot marks it as
                    // fixed.
                    dc.DrawEllipse(LapEditable ? LapBrush : Brushes.White, lapPen,
                                   new Point(xL, vB), 4, 4);
                    Etiqueta(dc, Lang.Get("Col_Lap") + " " + (lap * 0.3048).ToString("0.00", CultureInfo.InvariantCulture) + " m",
                             new Point(xL - 8, (vA + vB) / 2 - 7), LapBrush, true);
                }

            // cursor: cota desde la base y paso de la zona bajo el ratón
            if (EnAlzado && _raton.HasValue && !_limite.HasValue && !_traslape.HasValue && _estirando == 0)
            {
                // The readout shows height above ZBottom in metres, and only when the pointer lies
                // within the column.
                double z = ZDesdePantalla(_raton.Value);
                if (z >= ZBottom && z <= ZTop)
                {
                    string etiqueta = "z = " + ((z - ZBottom) * 0.3048).ToString("0.00", CultureInfo.InvariantCulture) + " m";
                    // Every zone that contains z adds its spacing, so a point on a boundary
                    // stirrup lists two spacings.
                    foreach (var nivel in niveles)
                    foreach (var zona in Zonas(nivel.b, nivel.t))
                        if (z >= zona.de && z <= zona.a)
                            etiqueta += "  ·  @ " + (zona.paso * 0.3048).ToString("0.00", CultureInfo.InvariantCulture);
                    // A dashed line across the section marks the pointer's height.
                    dc.DrawLine(new Pen(CursorBrush, 0.8) { DashStyle = DashStyles.Dash },
                                new Point(xIzq - 4, _raton.Value.Y), new Point(xDer, _raton.Value.Y));
                    Etiqueta(dc, etiqueta, new Point(_raton.Value.X + 14, _raton.Value.Y + 8),
                             TextBrush, false);
                }
            }
        }

        /// <summary>
        /// The 5 px half-diagonal matches the 8 px grab radius in IniciarArrastreNiveles; the
        /// active limit uses RomboActivoBrush.
        /// </summary>
        static void Rombo(DrawingContext dc, Point c, bool activo)
        {
            const double r = 5;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - r), true, true);
                ctx.LineTo(new Point(c.X + r, c.Y), true, false);
                ctx.LineTo(new Point(c.X, c.Y + r), true, false);
                ctx.LineTo(new Point(c.X - r, c.Y), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(activo ? RomboActivoBrush : GuiaBrush, new Pen(Brushes.White, 1), g);
        }

        /// <summary>
        /// With derecha true the anchor is the label's right edge; every label gets a rounded,
        /// semi-opaque background for readability over the drawing.
        /// </summary>
        void Etiqueta(DrawingContext dc, string texto, Point ancla, Brush pincel, bool derecha)
        {
            var ft = new FormattedText(texto, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, pincel,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var p = derecha ? new Point(ancla.X - ft.Width, ancla.Y) : ancla;
            dc.DrawRoundedRectangle(FondoEtiqueta, null,
                new Rect(p.X - 3, p.Y - 1, ft.Width + 6, ft.Height + 2), 3, 3);
            dc.DrawText(ft, p);
        }

        /// <summary>
        /// Clearing the pointer hides the cursor readout once the mouse leaves.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _raton = null;
            InvalidateVisual();
        }
        // Límite arrastrable del patrón: índice del segmento, cota de partida, paso, signo
        // y cuántos estribos lleva el segmento mientras se arrastra.
        (int Id, double U0, double Paso, int Signo, int Cant)? _limite;
        (double U, double Largo)? _traslape;
        /// <summary>
        /// _limite holds the dragged segment's index, start, step, side and live count. _traslape
        /// holds the story top and the preview lap length. _raton is the hover position for the
        /// readout and is null outside the element.
        /// </summary>
        Point? _raton;

        bool IniciarArrastreNiveles(Point p)
        {
            // Both lap and limit handles exist only in an interactive elevation with a valid
            // outline.
            if (!EnAlzado || Profile.Count < 3) return false;
            double uMin = AnchoU().uMin;
            double xIzq = ScreenUV(uMin, ZBottom).X;

            // Traslapes: se cogen por el punto de su extremo.
            if (LapEditable && LapLengthFt > 1e-6)
            {
                // Laps are checked before pattern limits, so an overlapping lap dot wins.
                var niveles = Niveles();
                for (int i = 0; i + 1 < niveles.Count; i++)
                {
                    double uCorte = niveles[i].t;
                    // The lap is grabbed within 8 px of its end dot, using the committed
                    // LapLengthFt.
                    var c = new Point(xIzq - 22, ScreenUV(uMin, uCorte + LapLengthFt).Y);
                    if ((c - p).Length > 8) continue;
                    // Dragging starts from the current lap length, so releasing without moving
                    // commits the same value.
                    _traslape = (uCorte, LapLengthFt);
                    Cursor = Cursors.SizeNS;
                    return true;
                }
            }

            // The first limit within 8 px of the pointer is grabbed.
            foreach (var lim in Limites())
            {
                var centro = new Point(xIzq - 8, ScreenUV(uMin, lim.edge).Y);
                if ((centro - p).Length > 8) continue;
                // The starting count is taken back from the limit's position. Example: end 1.64,
                // start 0, step 0.328 gives 5.
                _limite = (lim.idx, lim.u0, lim.paso, lim.signo,
                           (int)Math.Round((lim.edge - lim.u0) * lim.signo / lim.paso));
                Cursor = Cursors.SizeNS;
                return true;
            }
            return false;
        }

        /// <summary>Si el puntero está sobre un rombo de límite o el extremo de un traslape.</summary>
        bool SobreNiveles(Point p)
        {
            // Uses the same handle positions and 8 px radius as IniciarArrastreNiveles, so the
            // cursor agrees with what a click will grab.
            if (!EnAlzado || Profile.Count < 3) return false;
            var (uMin, _) = AnchoU();
            double xIzq = ScreenUV(uMin, ZBottom).X;
            if (LapEditable && LapLengthFt > 1e-6)
            {
                var niveles = Niveles();
                for (int i = 0; i + 1 < niveles.Count; i++)
                    if ((new Point(xIzq - 22, ScreenUV(uMin, niveles[i].t + LapLengthFt).Y) - p).Length <= 8) return true;
            }
            return Limites().Any(l => (new Point(xIzq - 8, ScreenUV(uMin, l.edge).Y) - p).Length <= 8);
        }

        bool MoverArrastreNiveles(Point p)
        {
            if (_traslape.HasValue)
            {
                // The lap length is the pointer height above the story top, never below 0.1 ft.
                _traslape = (_traslape.Value.U, Math.Max(0.1, ZDesdePantalla(p) - _traslape.Value.U));
                InvalidateVisual();
                return true;
            }
            if (!_limite.HasValue) return false;
            var l = _limite.Value;
            // The count follows the pointer in the limit's direction, limited to 1–99. Example:
            // start 10, direction −1, step 0.328, pointer at 8.0 gives (8 − 10)·(−1)/0.328 = 6.1,
            // which rounds to 6.
            int cant = (int)Math.Round((ZDesdePantalla(p) - l.U0) * l.Signo / l.Paso);
            _limite = (l.Id, l.U0, l.Paso, l.Signo, Math.Max(1, Math.Min(99, cant)));
            InvalidateVisual();
            return true;
        }

        /// <summary>Aplica el traslape o la cuenta arrastrada al patrón.
        /// Devuelve true cuando había un arrastre en curso.</summary>
        bool TerminarArrastreNiveles()
        {
            if (_traslape.HasValue)
            {
                // LapLengthFt changes here before the event, so the view already shows the
                // committed value.
                double lap = _traslape.Value.Largo;
                _traslape = null;
                LapLengthFt = lap;
                LapLengthChanged?.Invoke(this, lap);
                InvalidateVisual();
                return true;
            }
            if (!_limite.HasValue) return false;
            var l = _limite.Value;
            // Clears the drag first, so the repaint after the event shows committed positions.
            _limite = null;
            // Solo cambia la cuenta del segmento arrastrado; el resto del patrón se conserva.
            var p = RebarUtils.ParseSpacingPattern(StirrupPattern ?? "");
            // An index that no longer fits the pattern (the pattern changed mid-drag) commits
            // nothing.
            if (l.Id >= 0 && l.Id < p.Count)
            {
                string def = string.Join(", ", p.Select((sg, i) =>
                    (sg.IsRest ? "R" : (i == l.Id ? l.Cant : sg.Count).ToString(CultureInfo.InvariantCulture))
                    + "@" + sg.SpacingM.ToString("0.###", CultureInfo.InvariantCulture)));
                if (def != StirrupPattern)
                {
                    StirrupPattern = def;
                    StirrupPatternChanged?.Invoke(this, def);
                }
            }
            InvalidateVisual();
            return true;
        }
    }
}
