/*
 * Draws a concrete cross-section that is stored in world feet with Y up, and turns mouse and
 * keyboard input into edits of bars, bar hooks, engineer-drawn stirrups and ties, and segments
 * along an axis. OnRender recomputes a fit (_scale, _offX, _offY) on every pass, and ToScreen and
 * ToWorld add the user's zoom and pan on top of it, so hit tests use the transform of the last
 * render. A left press picks a single gesture by priority and records it in one state field; the
 * move and release handlers check those same fields and clear them. Most edits push a snapshot
 * through Recordar before they change anything, so Ctrl+Z can pop it, and a press that moves
 * nothing discards its snapshot. Bars, BarTypeOf, BarDiameterFtOf and HookDirs share indices, and
 * CanvasTie.Bars points into them, so deleting bars renumbers the ties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalnoVan.Helpers;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using PenL = System.Windows.Media.Pen;
using PointL = System.Windows.Point;
using Pt2 = RalnoVan.Helpers.ColumnPlacer.Pt2;
using Poly2 = RalnoVan.Helpers.ColumnPlacer.Poly2;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Draws a column or a footing section and edits its longitudinal bars directly: a left click
    /// selects a bar, a left drag moves one, and a right click asks for the bar's type.
    /// <para>
    /// The section is stored internally in world coordinates, Y-up, and mapped to screen pixels
    /// for display only. The same widget draws the column preview and the footing preview,
    /// selected through <see cref="Scope"/>.
    /// </para>
    /// </summary>
    public sealed class IrregularSectionCanvas : System.Windows.FrameworkElement
    {
        /// <summary>
        /// Bar radius in screen pixels, used only when MainDiameterFt is zero and the bar has no
        /// diameter of its own.
        /// </summary>
        private const double BarRadius = 5.0;
        /// <summary>
        /// Pixel distance within which a press picks a bar or a bar-hook tip; when several are in
        /// range, the nearest one wins.
        /// </summary>
        private const double HitRadius = 11.0;
        /// <summary>
        /// Shortest segment length along the axis, in feet. A shorter second click is dropped,
        /// AjustarUltimoTramo ignores a shorter result, and TramosLibres skips shorter gaps.
        /// </summary>
        private const double MinTramo = 0.03;
        /// <summary>
        /// Upper bound in feet for any clearance set by dragging a stirrup. The lower bound is
        /// zero.
        /// </summary>
        private const double HolguraMaxFt = 1.0;
        /// <summary>
        /// Floor in feet for tie hook lengths, so a tiny or zero stirrup diameter still gives a
        /// visible hook.
        /// </summary>
        private const double LargoGanchoMin = 0.04;

        /// <summary>
        /// Chooses what a left press near the axis does. Limite places segment ends, Nucleo toggles
        /// a segment's bar flag, and Alma toggles AlmaConBarras when the press falls outside every
        /// segment. Nada leaves the axis inert.
        /// </summary>
        public enum ModoLienzo
        {
            Nada = 0,
            Limite = 1,
            Nucleo = 2,
            Alma = 3,
        }

        /// <summary>
        /// Profile to fill: the column outline, or the footing outline when
        /// <see cref="Scope"/> is <see cref="SectionScope.Footing"/>.
        /// </summary>
        public SectionScope Scope { get; set; } = SectionScope.Column;
        /// <summary>
        /// Outline vertices in world feet. OnRender draws only the background until there are at
        /// least three. It also sets the band width in Alcance and the default side of tie hooks.
        /// </summary>
        public IReadOnlyList<Pt2> Profile { get; private set; } = Array.Empty<Pt2>();
        /// <summary>
        /// Automatic closed stirrup. It is drawn only with three or more points, with its hook pair
        /// at vertex 0, and AbrirNodos can copy it into CustomStirrups for editing.
        /// </summary>
        public IReadOnlyList<Pt2> StirrupPath { get; private set; } = Array.Empty<Pt2>();

        /// <summary>
        /// Interior closed loops drawn as extra stirrups.
        /// </summary>
        public List<List<Pt2>> ExtraLoops { get; } = new();

        /// <summary>
        /// Extra outer profiles drawn joined with the base.
        /// </summary>
        public List<List<Pt2>> ExtraProfiles { get; } = new();

        /// <summary>
        /// Cavidades: contornos interiores cerrados que se dibujan como hueco real.
        /// </summary>
        public List<List<Pt2>> VoidLoops { get; } = new();

        /// <summary>
        /// Open paths drawn as stirrup steel.
        /// </summary>
        public List<List<Pt2>> OpenPaths { get; } = new();
        /// <summary>
        /// The list object is replaced by SetSection and Deshacer and changed in place by drag,
        /// duplication and deletion. The parallel per-bar lists may be shorter than this one, so
        /// every reader checks their counts.
        /// </summary>
        private List<Pt2> _bars = new();
        public IReadOnlyList<Pt2> Bars => _bars;

        /// <summary>One entry per bar in <see cref="Bars"/>: its bar type.</summary>
        public List<string> BarTypeOf { get; } = new();

        /// <summary>Diameter of each bar in decimal feet; 0 falls back to the main diameter.</summary>
        public List<double> BarDiameterFtOf { get; } = new();

        /// <summary>
        /// Estribos dibujados por el ingeniero, con su propia holgura.
        /// </summary>
        public List<CanvasTie> CustomStirrups { get; } = new();

        /// <summary>
        /// Indices into Bars. SetSection drops indices past the new count, and deletion and undo
        /// clear the set because indices shift.
        /// </summary>
        public HashSet<int> Selected { get; } = new();
        /// <summary>
        /// Gates bar dragging, Shift-duplication, deletion and the right-click type request.
        /// Selection clicks still work without it.
        /// </summary>
        public bool DragEnabled { get; set; } = true;

        /// <summary>
        /// One tie drawn by the engineer: its bar indices plus the group's own clearance and shape.
        /// </summary>
        public sealed class CanvasTie
        {
            /// <summary>
            /// Indices into the canvas bar list. Out-of-range entries are skipped wherever they are
            /// read, and BorrarSeleccionadas drops a tie that referenced a deleted bar and shifts
            /// the rest down.
            /// </summary>
            public List<int> Bars { get; set; } = new();

            /// <summary>Zunchos se anclan a dos barras, no al ciclo de un estribo.</summary>
            public bool IsTie => Type != RalnoVan.Models.TieType.ClosedStirrup;
            /// <summary>
            /// ClosedStirrup makes a closed loop; any other type makes an open tie with a hook at
            /// each end. When an end has angle 0, Tie90_90 gives 90° at both ends, Tie135_135 gives
            /// 135° at both, and any other tie type gives 135° at the start and 90° at the end.
            /// </summary>
            public RalnoVan.Models.TieType Type { get; set; } = RalnoVan.Models.TieType.ClosedStirrup;
            /// <summary>
            /// Extra clearance in feet added to every side, on top of half the main diameter plus
            /// half the stirrup diameter. HolgurasDe treats a negative value as zero, and dragging
            /// keeps it between 0 and HolguraMaxFt.
            /// </summary>
            public double Holgura { get; set; }

            /// <summary>Holgura adicional por lado; <c>Holgura</c> queda como holgura general del grupo.</summary>
            public List<double> HolguraLado { get; set; } = new();
            /// <summary>
            /// Explicit path in world feet. A closed stirrup uses it once it has three points and a
            /// tie once it has two; until then the shape comes from the bars. Entering node mode
            /// fills it from that derived shape.
            /// </summary>
            public List<Pt2> Nodos { get; set; } = new();

            /// <summary>
            /// Lado (+1/-1) hacia donde sale el gancho de cada extremo. Cero toma el lado por defecto.
            /// </summary>
            public int LadoIni { get; set; }
            /// <summary>
            /// Same meaning as LadoIni, for the last point of the path.
            /// </summary>
            public int LadoFin { get; set; }
            // 0 = heredado del tipo (90/135), -1 = sin gancho; 90 o 135 fijan el gancho de ese extremo.
            public int AnguloIni { get; set; }
            /// <summary>
            /// Same codes as AnguloIni, for the end. A double click on that hook tip stores -1, and
            /// a single click on a hookless end stores 0 again.
            /// </summary>
            public int AnguloFin { get; set; }
            /// <summary>Largo de cada gancho; 0 = valor por defecto segun el angulo y el diametro.</summary>
            public double LargoIni { get; set; }
            /// <summary>
            /// Values at or below 1e-6 count as unset, and LargoDeGancho then falls back to the
            /// angle-based default.
            /// </summary>
            public double LargoFin { get; set; }
        }

        /// <summary>
        /// Undo snapshot. Each list is a fresh copy and ties are copied field by field, so later
        /// edits to the live objects never reach a stored snapshot.
        /// </summary>
        private sealed class Estado
        {
            public List<Pt2> Bars = new();
            public List<string> Tipos = new();
            public List<double> Diametros = new();
            public List<CanvasTie> Estribos = new();
            public List<Pt2> Ganchos = new();
        }

        /// <summary>
        /// Fires whenever the bar hooks change and the change should be written back to the
        /// widget driving this one.
        /// </summary>
        public event EventHandler HooksChanged;
        /// <summary>
        /// Raised when Selected changes through a click, ClearSelection or a press on a bar hook.
        /// </summary>
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Raised after a bar drag that moved, a deletion, and a Ctrl+Z that restored something.
        /// </summary>
        public event EventHandler BarsMoved;
        /// <summary>
        /// Carries the index of the bar under a right-button release, outside segment mode and only
        /// with DragEnabled.
        /// </summary>
        public event EventHandler<int> BarTypeRequested;
        /// <summary>
        /// Raised when segments are added, removed, resized through AjustarUltimoTramo, or when a
        /// dragged end is released.
        /// </summary>
        public event EventHandler CutsChanged;
        /// <summary>
        /// Raised after tie hook, node, clearance and stirrup-structure edits. A hook press that is
        /// never dragged reports only once, on the press.
        /// </summary>
        public event EventHandler EstribosCambiados;
        /// <summary>
        /// Carries the screen position of the new segment's label and its length in centimetres, so
        /// the host can place an editor there.
        /// </summary>
        public event EventHandler<(PointL, double)> CutEditRequested;
        /// <summary>
        /// Carries the toggled segment index when it is now flagged, and -1 when the click
        /// unflagged it or hit no segment.
        /// </summary>
        public event EventHandler<int> ZonaElegida;
        public event EventHandler AlmaCambiada;
        /// <summary>
        /// Raised when AbrirNodos copies the automatic loops into CustomStirrups as editable
        /// stirrups.
        /// </summary>
        public event EventHandler EstribosSueltos;

        /// <summary>
        /// Without it, clicks never add to or toggle Selected, and a click on empty space does not
        /// clear it. ClearSelection and deletions still clear it.
        /// </summary>
        public bool SelectionEnabled { get; set; }

        public bool ShowDimensions { get; set; }
        /// <summary>
        /// Polygon that holds dragged bars inside it through Clamp. With fewer than three points,
        /// dragging is unbounded.
        /// </summary>
        public IReadOnlyList<Pt2> BarBounds { get; set; } = Array.Empty<Pt2>();
        /// <summary>
        /// Drawn, and included in the fit, only when Scope is Footing and there are at least three
        /// points.
        /// </summary>
        public IReadOnlyList<Pt2> Footing { get; set; } = Array.Empty<Pt2>();

        /// <summary>
        /// Sets the default bar radius, the base clearance of drawn stirrups, and the range of
        /// lengths a bar hook can be dragged to.
        /// </summary>
        public double MainDiameterFt { get; set; }
        /// <summary>
        /// Sets the steel tube radius and the default lengths of stirrup and tie hooks. Zero falls
        /// back to the fixed minimums.
        /// </summary>
        public double StirrupDiameterFt { get; set; }

        public Brush CutBrush { get; set; } = new SolidColorBrush(Color.FromRgb(232, 138, 26));
        public Brush ConcreteFill { get; set; } = new SolidColorBrush(Color.FromRgb(232, 232, 237));
        public Brush ConcreteEdge { get; set; } = new SolidColorBrush(Color.FromRgb(142, 142, 147));
        public Brush StirrupBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0, 122, 255));
        public Brush BarBrush { get; set; } = new SolidColorBrush(Color.FromRgb(27, 81, 208));
        public Brush BarSelectedBrush { get; set; } = new SolidColorBrush(Color.FromRgb(180, 18, 18));
        public Brush DimensionBrush { get; set; } = new SolidColorBrush(Color.FromRgb(86, 92, 104));
        public Brush HookBrush { get; set; } = new SolidColorBrush(Color.FromRgb(168, 80, 40));
        public Brush FootingFill { get; set; } = new SolidColorBrush(Color.FromArgb(38, 132, 168, 242));
        public Brush FootingEdge { get; set; } = new SolidColorBrush(Color.FromRgb(132, 168, 242));

        #region Selection support
        /// <summary>
        /// Gancho por barra: la dirección apunta hacia donde abre el gancho.
        /// </summary>
        private List<Pt2> _hookDirs = new();
        /// <summary>
        /// Per-bar hook direction in world space. It can be shorter than Bars: drawing and hit
        /// testing cover only the indices it holds, and HookTip uses +X for anything missing.
        /// </summary>
        public IReadOnlyList<Pt2> HookDirs => _hookDirs;
        /// <summary>
        /// One length shared by every bar hook. Dragging any single hook rewrites it for all of
        /// them.
        /// </summary>
        public double HookLengthFt { get; set; }

        /// <summary>Ganchos a nivel de barra editables.</summary>
        public bool HookEditEnabled { get; set; } = true;

        /// <summary>
        /// Index into CustomStirrups that is drawn highlighted and that arrow keys aim at when no
        /// bars are selected; -1 means none.
        /// </summary>
        public int EstriboElegido { get; private set; } = -1;
        public ModoLienzo Modo { get; set; } = ModoLienzo.Nada;
        /// <summary>
        /// Indices into Tramos whose segment is marked as carrying bars, toggled in Nucleo mode.
        /// </summary>
        public HashSet<int> ZonasConBarras { get; } = new();
        /// <summary>
        /// Segments as (start, end) distances along the axis in feet, kept in click order; end may
        /// be smaller than start. The label shows abs(end - start) * 30.48, the length in
        /// centimetres.
        /// </summary>
        public List<(double, double)> Tramos { get; } = new();
        /// <summary>
        /// When true, the parts of the axis outside every flagged segment are shaded as their own
        /// bands. Alma-mode clicks outside all segments toggle it.
        /// </summary>
        public bool AlmaConBarras { get; set; }
        /// <summary>
        /// Ends of the straight axis used when SetEje gave fewer than two points. The axis-mode
        /// press handlers also require AxisFrom to be set, even when a multi-point axis exists.
        /// </summary>
        public Pt2? AxisFrom { get; set; }
        public Pt2? AxisTo { get; set; }

        /// <summary>
        /// Boolean view of Limite mode. Setting it to false also leaves Nucleo or Alma for Nada.
        /// </summary>
        public bool SegmentMode
        {
            get => Modo == ModoLienzo.Limite;
            set => Modo = value ? ModoLienzo.Limite : ModoLienzo.Nada;
        }

        /// <summary>
        /// True while one stirrup's nodes are shown and editable. AbrirNodos sets this state and
        /// SalirDeNodos clears it.
        /// </summary>
        public bool EnModoNodos => _nodoEstribo >= 0;

        /// <summary>
        /// Eje elegido por el ingeniero, un punto por vertice. Vacio = el eje va de
        /// <see cref="AxisFrom"/> a <see cref="AxisTo"/>.
        /// </summary>
        private readonly List<Pt2> _eje = new();
        /// <summary>
        /// Undo stack with the newest snapshot on top. Recordar trims it so it never holds more
        /// than 41 entries.
        /// </summary>
        private readonly Stack<Estado> _historial = new();

        /// <summary>
        /// Axis distance of the first click of a segment still waiting for its second click. It is
        /// drawn as a lone cut line.
        /// </summary>
        private double? _limiteAbierto;
        /// <summary>
        /// Which end of segment _cutIndex is being dragged: true for Item2, false for Item1.
        /// </summary>
        private bool _cutFin;
        private int _cutIndex = -1;
        /// <summary>
        /// The fit offset and scale are rebuilt by every OnRender; _zoom and _pan are the user's
        /// view on top of that fit.
        /// </summary>
        private double _offX;
        private double _offY;
        private double _scale = 1.0;
        private double _zoom = 1.0;
        private Vector _pan;
        private PointL _panFrom;
        /// <summary>
        /// _panning marks a drag that started on empty canvas. _movioVista tells a real pan from a
        /// plain click, which clears the selection on release.
        /// </summary>
        private bool _panning;
        private bool _movioVista;
        private bool _moved;
        /// <summary>
        /// Set by Shift at press time. The first move appends a copy of the bar and drags the copy
        /// instead.
        /// </summary>
        private bool _duplicando;
        private int _dragIndex = -1;
        private int _hookIndex = -1;
        private int _tieIndex = -1;
        /// <summary>
        /// _tieIndex is the stirrup whose clearance is being dragged. _tieLado is the side index
        /// into _tiePaso, or -1 to change the general clearance.
        /// </summary>
        private int _tieLado = -1;
        /// <summary>
        /// Bar contour captured at press time, so side indices and distances stay stable while the
        /// clearance changes during the drag.
        /// </summary>
        private List<Pt2> _tiePaso = new();
        private double _tieHolguraBase;
        /// <summary>
        /// Clearance and cursor-to-contour distance at press time. A move adds the change in
        /// distance to the base clearance.
        /// </summary>
        private double _tieDistBase;
        /// <summary>
        /// Stirrup in node mode; -1 when off.
        /// </summary>
        private int _nodoEstribo = -1;
        /// <summary>
        /// _nodoIndice is the node being dragged now, while _nodoElegido stays highlighted after
        /// release as the target of Delete.
        /// </summary>
        private int _nodoIndice = -1;
        private int _nodoElegido = -1;
        /// <summary>
        /// Tie and end whose hook tip is being dragged. _ganchoMovido records whether any move
        /// actually changed it.
        /// </summary>
        private int _ganchoTie = -1;
        private bool _ganchoTieFin;
        private bool _ganchoMovido;

        public IrregularSectionCanvas()
        {
            // Zoom and pan can push drawing past the edges, so output is clipped. The element must
            // be focusable, because OnKeyDown only fires once a press has called Focus.
            ClipToBounds = true;
            Focusable = true;
        }

        /// <summary>
        /// Replaces the geometry and copies the bar list, so later edits never change the caller's
        /// list. The per-bar type, diameter and hook lists are left as they are, and callers keep
        /// them aligned.
        /// </summary>
        public void SetSection(IReadOnlyList<Pt2> profile, IReadOnlyList<Pt2> stirrup, IReadOnlyList<Pt2> bars)
        {
            Profile = profile ?? Array.Empty<Pt2>();
            StirrupPath = stirrup ?? Array.Empty<Pt2>();
            _bars = bars == null ? new List<Pt2>() : bars.ToList();
            Selected.RemoveWhere(i => i >= _bars.Count);
            InvalidateVisual();
        }

        /// <summary>
        /// Replaces the bar hook directions with a copy; null gives an empty list. It does not
        /// redraw.
        /// </summary>
        public void SetHooks(IEnumerable<Pt2> dirs)
        {
            _hookDirs = dirs?.ToList() ?? new List<Pt2>();
        }

        public void ClearSelection()
        {
            Selected.Clear();
            InvalidateVisual();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clamps v into [min, max], assuming min &lt;= max.
        /// </summary>
        private static double Acotar(double v, double min, double max) => v < min ? min : (v > max ? max : v);
        #endregion
        #region Eje y cortes
        /// <summary>
        /// Replaces the multi-point axis without redrawing. Fewer than two points makes Camino fall
        /// back to AxisFrom and AxisTo.
        /// </summary>
        public void SetEje(IEnumerable<Pt2> puntos)
        {
            _eje.Clear();
            if (puntos != null) _eje.AddRange(puntos);
        }

        /// <summary>
        /// Returns the live _eje list itself when it is in use; every caller only reads it.
        /// </summary>
        private List<Pt2> Camino()
        {
            if (_eje.Count >= 2) return _eje;
            if (!AxisFrom.HasValue || !AxisTo.HasValue) return new List<Pt2>();
            return new List<Pt2> { AxisFrom.Value, AxisTo.Value };
        }

        /// <summary>Distancia recorrida sobre el eje hasta la proyeccion de <paramref name="p"/>.</summary>
        private double? Recorrido(Pt2 p)
        {
            var camino = Camino();
            if (camino.Count < 2) return null;
            // Projects p onto every axis segment, clamped to the segment, keeps the closest
            // projection and returns the length walked up to it. For axis (0,0)-(2,0)-(2,2) and p
            // = (3,1): the first segment gives (2,0) at distance about 1.41, and the second gives
            // (2,1) at distance 1, so the result is 2 + 1 = 3. It returns null without an axis or
            // when every segment has zero length.
            double acumulado = 0, mejorS = 0, mejorD = double.MaxValue;
            for (int i = 0; i + 1 < camino.Count; i++)
            {
                Pt2 a = camino[i];
                Pt2 d = camino[i + 1] - a;
                double l2 = d.X * d.X + d.Y * d.Y;
                double l = Math.Sqrt(l2);
                if (l2 > 1e-12)
                {
                    double t = Acotar(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / l2, 0, 1);
                    var q = new Pt2(a.X + d.X * t, a.Y + d.Y * t);
                    double dist = q.DistanceTo(p);
                    if (dist < mejorD)
                    {
                        mejorD = dist;
                        mejorS = acumulado + t * l;
                    }
                }
                // Zero-length segments are skipped for projection but still counted, so distances
                // stay consistent with EnElEje.
                acumulado += l;
            }
            return mejorD != double.MaxValue ? mejorS : (double?)null;
        }

        /// <summary>
        /// Inverse of Recorrido: it walks the segments, subtracting their lengths, until the
        /// remainder fits. On the axis above, s = 3 leaves 1 after the first segment and gives
        /// (2,1). The last segment takes any remainder, and s is clamped to the axis length first.
        /// </summary>
        private Pt2 EnElEje(double s)
        {
            var camino = Camino();
            if (camino.Count < 2) return new Pt2(0, 0);
            double resto = Acotar(s, 0, LargoDelEje());
            for (int i = 0; i + 1 < camino.Count; i++)
            {
                double l = camino[i].DistanceTo(camino[i + 1]);
                // The last-segment test stops the walk from running off the end when rounding
                // leaves a small remainder.
                if (resto <= l || i + 2 == camino.Count)
                {
                    Pt2 u = (camino[i + 1] - camino[i]).Normalized();
                    return new Pt2(camino[i].X + u.X * resto, camino[i].Y + u.Y * resto);
                }
                resto -= l;
            }
            return camino[camino.Count - 1];
        }

        /// <summary>
        /// Unit normal of the segment that contains axis distance s, found with the same walk as
        /// EnElEje. Without an axis it returns (0,1).
        /// </summary>
        private Pt2 PerpEn(double s)
        {
            var camino = Camino();
            if (camino.Count < 2) return new Pt2(0, 1);
            double resto = Acotar(s, 0, LargoDelEje());
            for (int i = 0; i + 1 < camino.Count; i++)
            {
                double l = camino[i].DistanceTo(camino[i + 1]);
                if (resto <= l || i + 2 == camino.Count) return NormalDe(camino[i], camino[i + 1]);
                resto -= l;
            }
            return NormalDe(camino[camino.Count - 2], camino[camino.Count - 1]);
        }

        /// <summary>
        /// Left-hand unit normal (-dy, dx): an a-to-b direction of +X gives (0,1). Degenerate
        /// segments give (0,1).
        /// </summary>
        private static Pt2 NormalDe(Pt2 a, Pt2 b)
        {
            Pt2 d = b - a;
            if (d.Length < 1e-9) return new Pt2(0, 1);
            d = d.Normalized();
            return new Pt2(-d.Y, d.X);
        }

        /// <summary>Semiancho de la banda de cortes: la mayor distancia de la silueta al eje.</summary>
        private double Alcance()
        {
            // Half-width of the segment bands: the farthest any Profile vertex lies from its
            // projection on the axis. With no profile, or every vertex on the axis, it uses 0.5 ft
            // so bands stay visible.
            double max = 0;
            foreach (var q in Profile)
            {
                double? s = Recorrido(q);
                if (s.HasValue) max = Math.Max(max, EnElEje(s.Value).DistanceTo(q));
            }
            return max < 1e-9 ? 0.5 : max;
        }

        /// <summary>
        /// Polyline along the axis between two distances: the start point, every axis vertex
        /// strictly between them, then the end point. The arguments can come in either order and
        /// the result always runs from the smaller to the larger.
        /// </summary>
        private List<Pt2> SubCamino(double desde, double hasta)
        {
            var camino = Camino();
            var res = new List<Pt2>();
            if (camino.Count < 2) return res;
            double total = LargoDelEje();
            double a = Acotar(Math.Min(desde, hasta), 0, total);
            double b = Acotar(Math.Max(desde, hasta), 0, total);
            res.Add(EnElEje(a));
            double acumulado = 0;
            for (int i = 0; i + 1 < camino.Count; i++)
            {
                acumulado += camino[i].DistanceTo(camino[i + 1]);
                if (acumulado > a + 1e-9 && acumulado < b - 1e-9) res.Add(camino[i + 1]);
            }
            res.Add(EnElEje(b));
            return res;
        }

        /// <summary>Un punto en el primer o el ultimo quinto del eje se pega a ese extremo.</summary>
        private double PegarAlBorde(double s)
        {
            // Snaps within a 20% margin at each end. For a 5 ft axis the margin is 1 ft: s = 0.7
            // becomes 0, s = 4.5 becomes 5, and s = 2.3 stays. With no axis, s is returned
            // unchanged.
            double total = LargoDelEje();
            if (total <= 0) return s;
            double margen = total * 0.2;
            if (s < margen) return 0;
            if (s > total - margen) return total;
            return Acotar(s, 0, total);
        }

        /// <summary>
        /// Screen point of a segment's label, using the transform of the last render. An
        /// out-of-range index gives the centre of the control.
        /// </summary>
        public PointL CentroDeZona(int zona)
        {
            if (zona < 0 || zona >= Tramos.Count) return new PointL(ActualWidth / 2.0, ActualHeight / 2.0);
            return EtiquetaDeTramo(Tramos[zona]);
        }

        /// <summary>
        /// First segment containing s, ends included, whatever the direction of its ends. Where
        /// segments overlap, the lower index wins; -1 means none.
        /// </summary>
        private int ZonaEn(double s)
        {
            for (int i = 0; i < Tramos.Count; i++)
            {
                double a = Math.Min(Tramos[i].Item1, Tramos[i].Item2);
                double b = Math.Max(Tramos[i].Item1, Tramos[i].Item2);
                if (s >= a && s <= b) return i;
            }
            return -1;
        }

        /// <summary>
        /// Sets the last segment to largoCm, keeping its start and direction; dividing by 30.48
        /// converts centimetres to feet. For start 1.0 ft, end 0.2 ft and 50 cm, the end becomes
        /// 1.0 - 1.64, clamped to 0. Results within MinTramo of the start are ignored.
        /// </summary>
        public void AjustarUltimoTramo(double largoCm)
        {
            if (Tramos.Count == 0) return;
            var t = Tramos[Tramos.Count - 1];
            double total = LargoDelEje();
            double sentido = t.Item2 < t.Item1 ? -1 : 1;
            double fin = Acotar(t.Item1 + sentido * largoCm / 30.48, 0, total);
            if (Math.Abs(fin - t.Item1) <= MinTramo) return;
            Tramos[Tramos.Count - 1] = (t.Item1, fin);
            InvalidateVisual();
            CutsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Total length of the current axis in feet; 0 when there is no axis.
        /// </summary>
        private double LargoDelEje()
        {
            var camino = Camino();
            double total = 0;
            for (int i = 0; i + 1 < camino.Count; i++) total += camino[i].DistanceTo(camino[i + 1]);
            return total;
        }

        /// <summary>
        /// Places the label at the segment's midpoint, moved along the negative normal by twice the
        /// band half-width, so it sits clear of the band.
        /// </summary>
        private PointL EtiquetaDeTramo((double, double) tramo)
        {
            double medio = (tramo.Item1 + tramo.Item2) / 2.0;
            Pt2 n = PerpEn(medio);
            double alcance = Alcance();
            Pt2 c = EnElEje(medio);
            return ToScreen(new Pt2(c.X - n.X * alcance * 2.0, c.Y - n.Y * alcance * 2.0));
        }

        /// <summary>
        /// Finds the segment end nearest the press across all segments. Vertical pixel offsets
        /// count only a quarter, so the test tolerates more vertical slack, and it accepts only a
        /// weighted distance under 8. It returns (-1, false) when nothing is close enough.
        /// </summary>
        private (int, bool) CorteCercano(PointL pantalla)
        {
            double mejor = 8.0;
            int tramo = -1;
            bool fin = false;
            for (int i = 0; i < Tramos.Count; i++)
            {
                foreach (bool extremo in new[] { false, true })
                {
                    PointL s = ToScreen(EnElEje(extremo ? Tramos[i].Item2 : Tramos[i].Item1));
                    double d = Math.Abs(s.X - pantalla.X) + Math.Abs(s.Y - pantalla.Y) * 0.25;
                    if (d < mejor)
                    {
                        mejor = d;
                        tramo = i;
                        fin = extremo;
                    }
                }
            }
            return (tramo, fin);
        }

        /// <summary>
        /// Builds a closed ribbon: the sub-path is offset by +alcance and by -alcance using
        /// per-vertex normals, and the reversed second side is appended so the outline runs out and
        /// back. It returns an empty geometry when there is no axis.
        /// </summary>
        private Geometry Banda(double desde, double hasta, double alcance)
        {
            var sub = SubCamino(desde, hasta);
            if (sub.Count < 2) return Geometry.Empty;
            var normales = NormalesDe(sub);
            var ida = new List<PointL>();
            var vuelta = new List<PointL>();
            for (int i = 0; i < sub.Count; i++)
            {
                ida.Add(ToScreen(new Pt2(sub[i].X + normales[i].X * alcance, sub[i].Y + normales[i].Y * alcance)));
                vuelta.Add(ToScreen(new Pt2(sub[i].X - normales[i].X * alcance, sub[i].Y - normales[i].Y * alcance)));
            }
            vuelta.Reverse();
            ida.AddRange(vuelta);
            var geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                ctx.BeginFigure(ida[0], true, true);
                ctx.PolyLineTo(ida.Skip(1).ToArray(), true, true);
            }
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Each vertex normal averages the normals of the segments on either side, so bands bend
        /// smoothly at corners. At a hairpin where the two cancel, it uses the incoming normal.
        /// </summary>
        private static List<Pt2> NormalesDe(IReadOnlyList<Pt2> puntos)
        {
            var res = new List<Pt2>();
            for (int i = 0; i < puntos.Count; i++)
            {
                Pt2? antes = i > 0 ? NormalDe(puntos[i - 1], puntos[i]) : (Pt2?)null;
                Pt2? despues = i + 1 < puntos.Count ? NormalDe(puntos[i], puntos[i + 1]) : (Pt2?)null;
                var suma = new Pt2((antes?.X ?? 0) + (despues?.X ?? 0), (antes?.Y ?? 0) + (despues?.Y ?? 0));
                res.Add(suma.Length >= 1e-9 ? suma.Normalized() : antes ?? despues ?? new Pt2(0, 1));
            }
            return res;
        }

        /// <summary>Tramos del eje que no caen en ninguna zona con barras.</summary>
        public List<(double, double)> TramosLibres()
        {
            // Sweeps over the flagged segments sorted by start, with a cursor at the end of the
            // coverage so far. For a 10 ft axis with flagged [2,4] and [3,6], the result is (0,2)
            // and (6,10); the overlap only pushes the cursor to 6.
            var libres = new List<(double, double)>();
            double total = LargoDelEje();
            if (total <= 0) return libres;
            var ocupados = new List<(double, double)>();
            for (int i = 0; i < Tramos.Count; i++)
                if (ZonasConBarras.Contains(i))
                    ocupados.Add((Math.Min(Tramos[i].Item1, Tramos[i].Item2), Math.Max(Tramos[i].Item1, Tramos[i].Item2)));
            ocupados.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            double cursor = 0;
            foreach (var (desde, hasta) in ocupados)
            {
                if (desde - cursor > MinTramo) libres.Add((cursor, desde));
                cursor = Math.Max(cursor, hasta);
            }
            if (total - cursor > MinTramo) libres.Add((cursor, total));
            return libres;
        }

        /// <summary>
        /// Drawing order: the shaded free gaps, then each segment in orange with a green overlay
        /// when flagged, a dashed cut line and marker at each end, and the length label. The
        /// pending first click is drawn last.
        /// </summary>
        private void DibujarCortes(DrawingContext dc)
        {
            if (Camino().Count < 2) return;
            // Nothing to draw unless there is a segment, a pending first click, or shading of the
            // free gaps.
            if (Tramos.Count == 0 && !_limiteAbierto.HasValue && !AlmaConBarras) return;
            double alcance = Alcance();
            var pen = new PenL(CutBrush, 1.6) { DashStyle = DashStyles.Dash };
            if (AlmaConBarras)
            {
                foreach (var (desde, hasta) in TramosLibres())
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(34, 30, 111, 217)), null, Banda(desde, hasta, alcance));
            }
            for (int i = 0; i < Tramos.Count; i++)
            {
                var (a, b) = Tramos[i];
                Geometry banda = Banda(a, b, alcance);
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(40, 232, 138, 26)), null, banda);
                if (ZonasConBarras.Contains(i))
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(48, 33, 139, 69)), null, banda);
                // The small circle marks the negative-normal end of each cut line, on the same
                // side as the label.
                foreach (double s in new[] { a, b })
                {
                    Pt2 c = EnElEje(s);
                    Pt2 n = PerpEn(s);
                    PointL p1 = ToScreen(new Pt2(c.X - n.X * alcance, c.Y - n.Y * alcance));
                    PointL p2 = ToScreen(new Pt2(c.X + n.X * alcance, c.Y + n.Y * alcance));
                    dc.DrawLine(pen, p1, p2);
                    dc.DrawEllipse(Brushes.White, new PenL(CutBrush, 1.6), p1, 3.5, 3.5);
                }
                // 30.48 converts feet to centimetres for the label.
                double largoCm = Math.Abs(b - a) * 30.48;
                Etiqueta(dc, largoCm.ToString("F0", CultureInfo.InvariantCulture) + " cm", EtiquetaDeTramo(Tramos[i]));
            }
            if (_limiteAbierto.HasValue)
            {
                Pt2 c = EnElEje(_limiteAbierto.Value);
                Pt2 n = PerpEn(_limiteAbierto.Value);
                PointL p1 = ToScreen(new Pt2(c.X - n.X * alcance, c.Y - n.Y * alcance));
                PointL p2 = ToScreen(new Pt2(c.X + n.X * alcance, c.Y + n.Y * alcance));
                dc.DrawLine(pen, p1, p2);
                dc.DrawEllipse(Brushes.White, new PenL(CutBrush, 1.6), p1, 3.5, 3.5);
            }
        }

        /// <summary>
        /// Draws the text centred on the point inside a white rounded box with 3 px horizontal and
        /// 2 px vertical padding, in the segment colour.
        /// </summary>
        private void Etiqueta(DrawingContext dc, string texto, PointL donde)
        {
            var ft = new FormattedText(texto, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 10.5, CutBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var caja = new Rect(donde.X - ft.Width / 2.0 - 3, donde.Y - ft.Height / 2.0 - 2, ft.Width + 6, ft.Height + 4);
            dc.DrawRoundedRectangle(Brushes.White, new PenL(CutBrush, 1.0), caja, 3, 3);
            dc.DrawText(ft, new PointL(caja.X + 3, caja.Y + 2));
        }

        /// <summary>
        /// Discards a pending first click so the next click starts a new segment.
        /// </summary>
        public void CerrarLimite()
        {
            if (!_limiteAbierto.HasValue) return;
            _limiteAbierto = null;
            InvalidateVisual();
        }
        #endregion
        #region Retrato del estado
        // Una foto de la geometria editable, tomada al empezar un trazo, no durante el arrastre.
        public void Recordar()
        {
            // Snapshots are taken once at the start of a gesture, not on every move. When there
            // are more than 40, the stack is rebuilt without its oldest entry before the push, so
            // it never holds more than 41.
            if (_historial.Count > 40)
            {
                // Se descarta el retrato mas antiguo, no el mas reciente.
                var retratos = _historial.ToArray();
                _historial.Clear();
                // ToArray lists the newest first, so pushing from the second-to-last back to index
                // 0 restores the order and leaves out the oldest.
                for (int i = retratos.Length - 2; i >= 0; i--) _historial.Push(retratos[i]);
            }
            _historial.Push(new Estado
            {
                Bars = new List<Pt2>(_bars),
                Tipos = new List<string>(BarTypeOf),
                Diametros = new List<double>(BarDiameterFtOf),
                Estribos = CustomStirrups.Select(g => new CanvasTie
                {
                    Bars = new List<int>(g.Bars),
                    Type = g.Type,
                    Holgura = g.Holgura,
                    HolguraLado = new List<double>(g.HolguraLado),
                    Nodos = new List<Pt2>(g.Nodos),
                    LadoIni = g.LadoIni,
                    LadoFin = g.LadoFin,
                    AnguloIni = g.AnguloIni,
                    AnguloFin = g.AnguloFin,
                    LargoIni = g.LargoIni,
                    LargoFin = g.LargoFin,
                }).ToList(),
                Ganchos = new List<Pt2>(HookDirs),
            });
        }

        /// <summary>
        /// Desecha el ultimo retrato, para un trazo que no llego a cambiar nada.
        /// </summary>
        public void OlvidarUltimo()
        {
            // Used when a press that took a snapshot ends without changing anything, so Ctrl+Z
            // does not step through no-op entries.
            if (_historial.Count > 0) _historial.Pop();
        }

        /// <summary>
        /// Vuelve un trazo atras. True si habia algo que deshacer.
        /// </summary>
        public bool Deshacer()
        {
            // Restores the bars, per-bar lists, stirrups and hook directions. Segments, zone
            // flags, HookLengthFt, EstriboElegido and node mode are left as they are. It raises no
            // event itself; the Ctrl+Z handler reports BarsMoved.
            if (_historial.Count == 0) return false;
            var e = _historial.Pop();
            // La lista vuelve como copia nueva: la proxima edicion no toca lo guardado.
            _bars = new List<Pt2>(e.Bars);
            BarTypeOf.Clear(); BarTypeOf.AddRange(e.Tipos);
            BarDiameterFtOf.Clear(); BarDiameterFtOf.AddRange(e.Diametros);
            // The snapshot's own tie objects become live again; this is safe because the snapshot
            // has just been popped.
            CustomStirrups.Clear(); CustomStirrups.AddRange(e.Estribos);
            _hookDirs = new(e.Ganchos);
            Selected.Clear();
            InvalidateVisual();
            return true;
        }
        #endregion
        #region Edicion
        /// <summary>
        /// Borra las seleccionadas, de atras hacia adelante, y renumera las barras de los estribos.
        /// </summary>
        public void BorrarSeleccionadas()
        {
            // Runs only when bars are selected and editing is enabled. One snapshot covers the
            // whole deletion.
            if (Selected.Count == 0 || !DragEnabled) return;
            Recordar();
            // Removing from the highest index down keeps the lower indices still to be removed
            // valid.
            var orden = Selected.OrderByDescending(i => i).ToList();
            foreach (int i in orden)
            {
                // The parallel lists may be shorter than the bar list, so each is trimmed only if
                // it reaches that index.
                if (i < 0 || i >= _bars.Count) continue;
                _bars.RemoveAt(i);
                if (i < BarTypeOf.Count) BarTypeOf.RemoveAt(i);
                if (i < BarDiameterFtOf.Count) BarDiameterFtOf.RemoveAt(i);
                if (i < _hookDirs.Count) _hookDirs.RemoveAt(i);
            }
            // Se quitan todos los estribos que tocaban alguna barra borrada.
            var quitados = new HashSet<int>(Selected);
            var vivos = new List<CanvasTie>();
            int viejo = 0, elegido = -1, nodo = -1;
            foreach (var g in CustomStirrups)
            {
                int i0 = viejo++;
                // A stirrup referencing any deleted bar is dropped whole rather than left with a
                // gap.
                if (g.Bars.Any(quitados.Contains)) continue;
                if (i0 == EstriboElegido) elegido = vivos.Count;
                if (i0 == _nodoEstribo) nodo = vivos.Count;
                vivos.Add(new CanvasTie
                {
                    Bars = g.Bars.Select(i => i - quitados.Count(q => q < i)).ToList(),
                    Type = g.Type, Holgura = g.Holgura,
                    HolguraLado = new List<double>(g.HolguraLado),
                    Nodos = new List<Pt2>(g.Nodos),
                    LadoIni = g.LadoIni, LadoFin = g.LadoFin,
                    AnguloIni = g.AnguloIni, AnguloFin = g.AnguloFin,
                    LargoIni = g.LargoIni, LargoFin = g.LargoFin,
                });
            }
            CustomStirrups.Clear();
            CustomStirrups.AddRange(vivos);
            EstriboElegido = elegido;
            if (nodo < 0) SalirDeNodos();
            else _nodoEstribo = nodo;
            Selected.Clear();
            InvalidateVisual();
            BarsMoved?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Checks in order: undo, leaving node mode, deleting the chosen node, deleting the
            // selected bars, then arrows.
            base.OnKeyDown(e);
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                if (Deshacer()) BarsMoved?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }
            // Escape sale del modo nodos; la edicion hecha se conserva.
            if (e.Key == Key.Escape && _nodoEstribo >= 0)
            {
                SalirDeNodos();
                e.Handled = true;
                return;
            }
            // While a node is chosen, Delete never reaches bar deletion, even when BorrarNodo
            // refuses and the key stays unhandled.
            if (e.Key == Key.Delete && _nodoEstribo >= 0 && _nodoElegido >= 0)
            {
                if (BorrarNodo()) e.Handled = true;
                return;
            }
            if (e.Key == Key.Delete)
            {
                BorrarSeleccionadas();
                e.Handled = true;
                return;
            }
            // Flechas: orientan los ganchos.
            Pt2 dir = e.Key switch
            {
                Key.Left => new Pt2(-1, 0), Key.Right => new Pt2(1, 0),
                Key.Up => new Pt2(0, 1), Key.Down => new Pt2(0, -1),
                _ => new Pt2(0, 0),
            };
            // Arrow keys give unit directions in world space, with Up as +Y, matching the Y-up
            // world.
            if (dir.X != 0 || dir.Y != 0)
            {
                // Sin barras seleccionadas la flecha orienta los ganchos del zuncho elegido;
                // con barras, los ganchos de esas barras.
                if (Selected.Count == 0 && ApuntarGanchoDeTie(dir)) e.Handled = true;
                else if (ApuntarGanchos(dir)) e.Handled = true;
            }
        }

        /// <summary>true si se borró; un estribo cerrado conserva al menos 3 nodos y un zuncho 2.</summary>
        private bool BorrarNodo()
        {
            // Removes the chosen node in node mode. It refuses when that would leave a closed
            // stirrup with fewer than three nodes or a tie with fewer than two, and takes no
            // snapshot in that case.
            if (_nodoEstribo < 0 || _nodoEstribo >= CustomStirrups.Count) return false;
            var grp = CustomStirrups[_nodoEstribo];
            int minimo = grp.IsTie ? 2 : 3;
            if (_nodoElegido < 0 || _nodoElegido >= grp.Nodos.Count || grp.Nodos.Count <= minimo) return false;
            Recordar();
            grp.Nodos.RemoveAt(_nodoElegido);
            // The chosen index is cleared because it now points at a different node, or past the
            // end.
            _nodoElegido = -1;
            InvalidateVisual();
            EstribosCambiados?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool ApuntarGanchos(Pt2 hacia)
        {
            // Bar hooks exist only in footing scope; elsewhere the arrows fall through unhandled.
            if (Scope != SectionScope.Footing) return false;
            if (!HookEditEnabled || Selected.Count == 0) return false;
            // Missing direction entries are filled with +X up to the bar count, so any selected
            // bar can receive a direction. Every selected bar gets the same direction.
            Recordar();
            while (_hookDirs.Count < Bars.Count) _hookDirs.Add(new Pt2(1, 0));
            foreach (int i in Selected)
                if (i >= 0 && i < _hookDirs.Count) _hookDirs[i] = hacia;
            InvalidateVisual();
            HooksChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        #endregion
        #region Barras — identificacion y ganchos
        private int HitBar(PointL p)
        {
            // Nearest bar centre within HitRadius pixels, measured on screen so picking does not
            // depend on zoom; -1 when none.
            int hit = -1;
            double best = HitRadius;
            for (int i = 0; i < Bars.Count; i++)
            {
                PointL s = ToScreen(Bars[i]);
                double d = Math.Sqrt((s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y));
                if (d < best) { best = d; hit = i; }
            }
            return hit;
        }

        /// <summary>
        /// Extremo del gancho de una barra, o la dirección por defecto cuando todavía no se orientó.
        /// </summary>
        private Pt2 HookTip(int i)
        {
            // An entry that is missing or zero-length counts as +X. The tip is bar + unit
            // direction * HookLengthFt, so with length 0.5 and direction (0,2) it lies 0.5 ft
            // above the bar.
            Pt2 dir = i < _hookDirs.Count ? _hookDirs[i] : new Pt2(1, 0);
            if (dir.Length < 1e-9) dir = new Pt2(1, 0);
            return Bars[i] + dir.Normalized() * HookLengthFt;
        }

        private int HitHook(PointL p)
        {
            // Only footing scope, with editing on, a positive shared length and some directions,
            // has hook tips to pick.
            if (Scope != SectionScope.Footing) return -1;
            if (!HookEditEnabled || HookLengthFt <= 1e-9 || _hookDirs.Count == 0) return -1;
            int hit = -1;
            double best = HitRadius;
            for (int i = 0; i < Bars.Count && i < _hookDirs.Count; i++)
            {
                PointL s = ToScreen(HookTip(i));
                double d = Math.Sqrt((s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y));
                if (d < best) { best = d; hit = i; }
            }
            return hit;
        }
        #endregion
        #region Input
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // With no bars and no axis mode, nothing reacts, including pan and stirrup picking.
            if (Bars.Count == 0 && Modo == ModoLienzo.Nada) return;
            PointL p = e.GetPosition(this);
            // Takes focus so that Ctrl+Z, Delete, Escape and the arrows reach OnKeyDown.
            Focus();

            // Modo cortes: agarrar el extremo de un corte existente o marcar uno nuevo.
            if (Modo == ModoLienzo.Limite && AxisFrom.HasValue)
            {
                var (tramo, fin) = CorteCercano(p);
                if (tramo >= 0)
                {
                    _cutIndex = tramo;
                    _cutFin = fin;
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }
                double? toca = Recorrido(ToWorld(p));
                if (toca.HasValue)
                {
                    // The first click only records a start, snapped to the nearest end if it falls
                    // in the outer fifth of the axis.
                    if (!_limiteAbierto.HasValue)
                    {
                        _limiteAbierto = PegarAlBorde(toca.Value);
                        InvalidateVisual();
                        e.Handled = true;
                        return;
                    }
                    // The second click is clamped but not snapped. On a 5 ft axis, a start of 0
                    // and a click at 2.3 add (0, 2.3); a click within MinTramo of the start adds
                    // nothing but still closes the pending click.
                    double a = _limiteAbierto.Value;
                    double b = Acotar(toca.Value, 0, LargoDelEje());
                    _limiteAbierto = null;
                    if (Math.Abs(b - a) > MinTramo)
                    {
                        Tramos.Add((a, b));
                        InvalidateVisual();
                        var t = Tramos[Tramos.Count - 1];
                        double largoCm = Math.Abs(t.Item2 - t.Item1) * 30.48;
                        CutEditRequested?.Invoke(this, (EtiquetaDeTramo(t), largoCm));
                        CutsChanged?.Invoke(this, EventArgs.Empty);
                    }
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
            }

            // Nucleo toggles the flag of the segment under the click. Alma toggles AlmaConBarras
            // only when the click lies outside every segment, and a click inside one is consumed
            // without a change.
            if ((Modo == ModoLienzo.Nucleo || Modo == ModoLienzo.Alma) && AxisFrom.HasValue)
            {
                double? toca = Recorrido(ToWorld(p));
                if (toca.HasValue)
                {
                    int z = ZonaEn(toca.Value);
                    if (Modo == ModoLienzo.Nucleo)
                    {
                        // HashSet.Add returns false when the index is already flagged, and the
                        // flag is then removed, so each click toggles it.
                        if (z >= 0 && !ZonasConBarras.Add(z)) ZonasConBarras.Remove(z);
                    }
                    else if (z < 0)
                    {
                        AlmaConBarras = !AlmaConBarras;
                        AlmaCambiada?.Invoke(this, EventArgs.Empty);
                    }
                    InvalidateVisual();
                    if (Modo == ModoLienzo.Nucleo) ZonaElegida?.Invoke(this, (z >= 0 && ZonasConBarras.Contains(z)) ? z : -1);
                    e.Handled = true;
                    return;
                }
            }

            // Ganchos de los zunchos antes que los estribos, que se traslapan con ellos.
            var (tie, tieFin) = GanchoDeTieCercano(p);
            if (tie >= 0)
            {
                // A snapshot is taken before any of the three branches; a drag with no movement
                // keeps it.
                Recordar();
                var grp = CustomStirrups[tie];
                // A double click removes that end's hook by storing -1.
                if (e.ClickCount == 2)
                {
                    // Doble click: el gancho de ese extremo se quita.
                    if (tieFin) grp.AnguloFin = -1;
                    else grp.AnguloIni = -1;
                }
                else if (AnguloDeGancho(grp, tieFin) < 0)
                {
                    // Un extremo sin gancho vuelve al gancho por defecto.
                    if (tieFin) grp.AnguloFin = 0;
                    else grp.AnguloIni = 0;
                }
                else
                {
                    _ganchoTie = tie;
                    _ganchoTieFin = tieFin;
                    _ganchoMovido = false;
                    CaptureMouse();
                    Cursor = Cursors.Cross;
                }
                // Selecting a tie clears the bar selection, so the arrows then aim this tie's
                // hooks.
                EstriboElegido = tie;
                Selected.Clear();
                InvalidateVisual();
                EstribosCambiados?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            // Gancho individual de una barra.
            int hook = HitHook(p);
            if (hook >= 0)
            {
                _hookIndex = hook;
                if (SelectionEnabled)
                {
                    bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                    if (!shift) Selected.Clear();
                    Selected.Add(hook);
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                }
                CaptureMouse();
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // Doble click fuera de las barras: inserta un nodo o entra al modo nodos.
            if (e.ClickCount == 2 && HitBar(p) < 0)
            {
                if (InsertarNodo(p) || AbrirNodos(p))
                {
                    e.Handled = true;
                    return;
                }
            }
            // En modo nodos el nodo se busca antes que la barra.
            if (_nodoEstribo >= 0)
            {
                int nd = NodoCercano(p);
                if (nd >= 0)
                {
                    Recordar();
                    _moved = false;
                    _nodoIndice = nd;
                    _nodoElegido = nd;
                    CaptureMouse();
                    Cursor = Cursors.SizeAll;
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
            }

            int idx = HitBar(p);
            if (idx < 0)
            {
                int ei = EstriboCercano(p);
                if (ei >= 0)
                {
                    var grp = CustomStirrups[ei];
                    // A stirrup with its own nodes is shaped by those nodes, so a press only
                    // selects it and starts no clearance drag.
                    if (grp.Nodos.Count >= 2)
                    {
                        // Un estribo con nodos propios solo se elige.
                        EstriboElegido = ei;
                        InvalidateVisual();
                        e.Handled = true;
                        return;
                    }
                    // Arrastre de la holgura del estribo; con Shift, solo del lado mas cercano.
                    Recordar();
                    _moved = false;
                    _tieIndex = ei;
                    EstriboElegido = ei;
                    _tiePaso = PasoDe(grp);
                    bool lado = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                    Pt2 wStart = ToWorld(p);
                    _tieLado = lado ? LadoCercano(wStart, _tiePaso) : -1;
                    _tieDistBase = _tieLado >= 0 ? DistanciaAlLado(wStart, _tiePaso, _tieLado) : DistanciaAlContorno(wStart, _tiePaso);
                    // A side with no stored value yet starts from zero.
                    _tieHolguraBase = _tieLado >= 0 ? (_tieLado < grp.HolguraLado.Count ? grp.HolguraLado[_tieLado] : 0) : grp.Holgura;
                    CaptureMouse();
                    Cursor = Cursors.SizeAll;
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
                // A press on empty canvas deselects the stirrup before choosing between resetting
                // the view and panning.
                if (EstriboElegido >= 0) { EstriboElegido = -1; InvalidateVisual(); }
                // Doble click sobre el lienzo vacío devuelve el encuadre.
                if (e.ClickCount == 2)
                {
                    ResetZoom();
                    return;
                }
                // Espacio vacío: panear arrastrando. No se marca el clic como atendido.
                _panFrom = p; _panning = true; _movioVista = false; CaptureMouse();
                Cursor = Cursors.SizeAll;
                return;
            }

            if (DragEnabled)
            {
                // A press that never moves discards this snapshot on release.
                Recordar();   // foto de antes del arrastre; se desecha si el clic no movio nada
                _duplicando = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                _dragIndex = idx;
                _moved = false;
                CaptureMouse();
            }
            e.Handled = true;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            // In segment mode, a right click near a segment end removes the whole segment. A right
            // click elsewhere does nothing, including the bar-type request.
            if (SegmentMode && AxisFrom.HasValue)
            {
                var (tramo, _) = CorteCercano(e.GetPosition(this));
                if (tramo >= 0)
                {
                    Tramos.RemoveAt(tramo);
                    var zonas = ZonasConBarras.Where(z => z != tramo).Select(z => z > tramo ? z - 1 : z).ToList();
                    ZonasConBarras.Clear();
                    ZonasConBarras.UnionWith(zonas);
                    InvalidateVisual();
                    CutsChanged?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                }
                return;
            }
            if (!DragEnabled) return;
            int idx = HitBar(e.GetPosition(this));
            if (idx < 0) return;
            BarTypeRequested?.Invoke(this, idx);
            e.Handled = true;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel notch scales by 1.15 in or out, clamped to 0.4 to 14; at a limit the
            // event is left unhandled.
            double nuevo = Acotar(_zoom * (e.Delta > 0 ? 1.15 : 1.0 / 1.15), 0.4, 14.0);
            if (Math.Abs(nuevo - _zoom) < 1e-9) return;
            PointL p = e.GetPosition(this);
            double f = nuevo / _zoom;
            // El punto bajo el cursor queda fijo al acercar o alejar.
            _pan = new Vector(p.X - (p.X - _pan.X) * f, p.Y - (p.Y - _pan.Y) * f);
            _zoom = nuevo;
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Returns to the fitted view: zoom 1 and no pan.
        /// </summary>
        public void ResetZoom()
        {
            _zoom = 1.0;
            _pan = new Vector(0, 0);
            InvalidateVisual();
        }
        #endregion
        #region Navegacion
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Moves are handled for whichever gesture the press started, checked in a fixed order,
            // and each branch returns so only one applies.
            base.OnMouseMove(e);
            if (_cutIndex >= 0)
            {
                double? toca = Recorrido(ToWorld(e.GetPosition(this)));
                if (toca.HasValue && _cutIndex < Tramos.Count)
                {
                    var t = Tramos[_cutIndex];
                    // Dragged ends are clamped but not snapped, and may cross the other end, which
                    // leaves a segment with end before start.
                    double a = Acotar(toca.Value, 0, LargoDelEje());
                    Tramos[_cutIndex] = _cutFin ? (t.Item1, a) : (a, t.Item2);
                }
                InvalidateVisual();
                return;
            }
            if (_ganchoTie >= 0)
            {
                ArrastrarGancho(e.GetPosition(this));
                return;
            }
            if (_nodoIndice >= 0 && _nodoEstribo >= 0 && _nodoEstribo < CustomStirrups.Count)
            {
                var nod = CustomStirrups[_nodoEstribo].Nodos;
                if (_nodoIndice < nod.Count)
                {
                    // Nodes follow the cursor freely, with no clamp to BarBounds.
                    nod[_nodoIndice] = ToWorld(e.GetPosition(this));
                    _moved = true;
                    InvalidateVisual();
                }
                return;
            }
            // Arrastre de la holgura del estribo: general, o solo del lado congelado con Shift.
            if (_tieIndex >= 0 && _tieIndex < CustomStirrups.Count && _tiePaso.Count >= 3)
            {
                var g = CustomStirrups[_tieIndex];
                Pt2 wMove = ToWorld(e.GetPosition(this));
                double distNow = _tieLado >= 0 ? DistanciaAlLado(wMove, _tiePaso, _tieLado) : DistanciaAlContorno(wMove, _tiePaso);
                // New clearance = base + (current distance - distance at press), kept between 0
                // and HolguraMaxFt. A base of 0.1 with distances 0.2 then 0.35 gives 0.25.
                double hol = Acotar(_tieHolguraBase + (distNow - _tieDistBase), 0, HolguraMaxFt);
                if (_tieLado >= 0)
                {
                    while (g.HolguraLado.Count < _tiePaso.Count) g.HolguraLado.Add(0);
                    g.HolguraLado[_tieLado] = hol;
                }
                else g.Holgura = hol;
                _moved = true;
                InvalidateVisual();
                return;
            }
            if (_panning)
            {
                PointL cur = e.GetPosition(this);
                if (cur != _panFrom) _movioVista = true;
                // Panning works in screen pixels, so it is independent of zoom.
                _pan += cur - _panFrom; _panFrom = cur; InvalidateVisual();
                return;
            }
            if (_hookIndex >= 0)
            {
                Pt2 toward = ToWorld(e.GetPosition(this));
                Pt2 dir = toward - Bars[_hookIndex];
                // Only the direction follows the cursor at first. The shared length changes once
                // the cursor is more than max(3 main diameters, 0.02 ft) away, capped at max(40
                // main diameters, 1 ft).
                if (dir.Length > 1e-6)
                {
                    while (_hookDirs.Count <= _hookIndex) _hookDirs.Add(new Pt2(1, 0));
                    _hookDirs[_hookIndex] = dir.Normalized();
                    // El arrastre también estira el gancho.
                    if (dir.Length > Math.Max(MainDiameterFt * 3, 0.02))
                        HookLengthFt = Math.Min(dir.Length, Math.Max(MainDiameterFt * 40, 1.0));
                    InvalidateVisual();
                }
                return;
            }
            if (_dragIndex < 0)
            {
                // El cursor anuncia lo que se puede agarrar.
                PointL h = e.GetPosition(this);
                // With no gesture active, the cursor shows the target: a cross over a bar hook
                // tip, a move cursor over a movable bar or a stirrup, and an arrow elsewhere.
                Cursor = HitHook(h) >= 0 ? Cursors.Cross
                    : (DragEnabled && HitBar(h) >= 0) || EstriboCercano(h) >= 0 ? Cursors.SizeAll
                    : Cursors.Arrow;
                return;
            }

            if (_duplicando)
            {
                // Con Shift la barra original se queda y se arrastra una copia.
                _duplicando = false;
                _bars.Add(_bars[_dragIndex]);
                if (BarTypeOf.Count > _dragIndex) BarTypeOf.Add(BarTypeOf[_dragIndex]);
                if (BarDiameterFtOf.Count > _dragIndex) BarDiameterFtOf.Add(BarDiameterFtOf[_dragIndex]);
                _dragIndex = _bars.Count - 1;
            }
            // The dragged bar follows the cursor, pulled back onto BarBounds when it leaves it.
            _bars[_dragIndex] = Clamp(ToWorld(e.GetPosition(this)));
            _moved = true;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Ends the gesture in the same order the move handler checks, releasing capture and
            // reporting the matching event.
            base.OnMouseLeftButtonUp(e);
            if (_cutIndex >= 0)
            {
                _cutIndex = -1;
                ReleaseMouseCapture();
                CutsChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (_ganchoTie >= 0)
            {
                _ganchoTie = -1;
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                // A tie hook press that never moved already reported on press, so it does not
                // report again.
                if (_ganchoMovido)
                    EstribosCambiados?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (_nodoIndice >= 0)
            {
                _nodoIndice = -1;
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                if (_moved) EstribosCambiados?.Invoke(this, EventArgs.Empty);
                else OlvidarUltimo();
                return;
            }
            if (_panning)
            {
                _panning = false;
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                // Un clic simple en el vacío limpia la selección.
                if (!_movioVista && SelectionEnabled && Selected.Count > 0)
                {
                    Selected.Clear();
                    InvalidateVisual();
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                }
                return;
            }
            if (_tieIndex >= 0)
            {
                _tieIndex = -1;
                _tieLado = -1;
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                if (_moved) EstribosCambiados?.Invoke(this, EventArgs.Empty);
                else OlvidarUltimo();
                return;
            }
            if (_hookIndex >= 0)
            {
                _hookIndex = -1;
                ReleaseMouseCapture();
                HooksChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (_dragIndex < 0)
            {
                return;
            }
            int who = _dragIndex;
            _dragIndex = -1;
            _duplicando = false;
            ReleaseMouseCapture();

            // A real drag reports BarsMoved and keeps its snapshot. A click instead discards the
            // snapshot and updates the selection.
            if (_moved)
            {
                BarsMoved?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Un clic que no movio nada no escribio nada — su retrato se desecha.
                OlvidarUltimo();
                if (!SelectionEnabled)
                {
                    return;
                }
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                if (shift)
                {
                    // Shift toggles the clicked bar. A plain click on the only selected bar
                    // deselects it; otherwise it becomes the only selection.
                    if (!Selected.Add(who)) Selected.Remove(who);
                }
                else
                {
                    bool was = Selected.Count == 1 && Selected.Contains(who);
                    Selected.Clear();
                    if (!was) Selected.Add(who);
                }
                InvalidateVisual();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture lost without a release (e.g. the window is deactivated mid-drag) ends the
            // gesture as the release would.
            if (_cutIndex >= 0 || _ganchoTie >= 0 || _nodoIndice >= 0 || _panning || _tieIndex >= 0 || _hookIndex >= 0 || _dragIndex >= 0)
                OnMouseLeftButtonUp(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left));
        }
        #endregion
        #region Transformaciones geometricas
        /// <summary>
        /// Maps a screen point (Y-down) back to a world point (Y-up), undoing zoom and pan first.
        /// </summary>
        /// <seealso cref="ToScreen"/>
        private Pt2 ToWorld(PointL s)
        {
            // Reverses ToScreen step by step. With pan.X 10, zoom 2, _offX 50 and scale 100,
            // screen x 250 gives 120 after unzooming and world x 0.7.
            double sx = (s.X - _pan.X) / _zoom;
            double sy = (s.Y - _pan.Y) / _zoom;
            return new Pt2((sx - _offX) / _scale, (_offY - sy) / _scale);
        }

        /// <summary>
        /// Keeps a dragged bar inside <see cref="BarBounds"/>: a point outside is pulled back to
        /// the nearest point on its boundary.
        /// </summary>
        private Pt2 Clamp(Pt2 p)
        {
            // Points inside the polygon, or within a 0.0001 tolerance of it, are returned as
            // given; others move to the closest point on the nearest edge.
            if (BarBounds.Count < 3) return p;
            var poly = new Poly2(BarBounds.ToList());
            if (poly.Contains(p, 0.0001)) return p;
            int i = poly.NearestEdgeIndex(p);
            return poly.Edges[i].ClosestPoint(p);
        }

        /// <summary>
        /// Maps a world point (Y-up) to a screen point (Y-down); zoom and pan apply after the fit.
        /// </summary>
        private PointL ToScreen(Pt2 p)
        {
            // Fit first, with Y flipped because world is Y-up and screen is Y-down, then zoom and
            // pan. World x 0.7 with the values above maps back to 250.
            double x = _offX + p.X * _scale;
            double y = _offY - p.Y * _scale;
            return new PointL(x * _zoom + _pan.X, y * _zoom + _pan.Y);
        }
        #endregion
        #region Render
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Filling the whole area with a transparent brush makes empty space hit-testable, so
            // presses on it reach the mouse handlers.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // Rendering stops here, leaving the fit from the previous pass, when the profile is
            // incomplete or the control is too small.
            if (Profile.Count < 3 || ActualWidth < 20 || ActualHeight < 20) return;

            // The footing belongs to the same section as the column: one combined fit.
            bool footingOn = Scope == SectionScope.Footing && Footing.Count >= 3;
            // Footing and extra profiles join the bounding box, so column and footing share one
            // scale.
            var all = (footingOn ? Profile.Concat(Footing) : Profile).ToList();
            foreach (var ep in ExtraProfiles) all.AddRange(ep);
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X);
            double minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            double gw = Math.Max(1e-6, maxX - minX), gh = Math.Max(1e-6, maxY - minY);
            // The tighter direction sets one uniform scale with a 24 px margin on each side. At
            // 448 by 348 px and a 4 by 2 ft box, min(100, 150) gives 100 px per ft.
            _scale = Math.Min((ActualWidth - 48) / gw, (ActualHeight - 48) / gh);
            _offX = (ActualWidth - gw * _scale) / 2.0 - minX * _scale;
            // _offY puts minY at the bottom of the centred box, so Y grows upward on screen.
            _offY = (ActualHeight + gh * _scale) / 2.0 + minY * _scale;

            if (footingOn)
            {
                dc.DrawGeometry(FootingFill, new PenL(FootingEdge, 1.4) { DashStyle = DashStyles.Dash }, GeometryOf(Footing));
            }
            // Los huecos se dibujan huecos (relleno evenodd).
            dc.DrawGeometry(ConcreteFill, new PenL(ConcreteEdge, 1.6),
                VoidLoops.Count == 0 ? GeometryOf(Profile) : GeometriaConHuecos(Profile, VoidLoops));
            foreach (var ep in ExtraProfiles)
                if (ep.Count >= 3) dc.DrawGeometry(ConcreteFill, new PenL(ConcreteEdge, 1.6), GeometryOf(ep));

            // The tube radius is one full stirrup diameter in pixels, but at least 2 px, so thin
            // steel stays visible when zoomed out.
            double stirRadiusPx = Math.Max(2.0, StirrupDiameterFt * _scale);
            double stirDiamPx = 2.0 * StirrupDiameterFt * _scale;
            Color stirColor = AceroRealista.Tono(StirrupBrush, 0.32);
            if (StirrupPath.Count >= 3)
            {
                AceroRealista.Tubo(dc, PantallaDe(StirrupPath), true, stirRadiusPx, stirColor, stirDiamPx);
                DrawStirrupHooks(dc, StirrupPath, stirRadiusPx, StirrupBrush);
            }
            foreach (var op in OpenPaths) { if (op.Count < 2) continue; AceroRealista.Tubo(dc, PantallaDe(op), false, stirRadiusPx, stirColor, stirDiamPx); }
            foreach (var lp in ExtraLoops) { if (lp.Count < 3) continue; AceroRealista.Tubo(dc, PantallaDe(lp), true, stirRadiusPx, stirColor, stirDiamPx); DrawStirrupHooks(dc, lp, stirRadiusPx, StirrupBrush); }
            for (int i = 0; i < CustomStirrups.Count; i++)
            {
                var grp = CustomStirrups[i];
                // Bar indices that are out of range are skipped, so stale ties still draw from the
                // bars that remain.
                var octPts = grp.Bars.Where(j => j >= 0 && j < Bars.Count).Select(j => Bars[j]).ToList();
                var octColor = TieVisuals.BrushOf(grp.Type);
                bool octEleg = i == EstriboElegido;
                Color octC = AceroRealista.Tono(octColor, octEleg ? 0.55 : 0.32);
                if (grp.IsTie)
                {
                    // A tie follows its own nodes once it has two; otherwise it runs through its
                    // bars in list order.
                    var caminoOct = grp.Nodos.Count >= 2 ? grp.Nodos : octPts;
                    if (caminoOct.Count < 2) continue;
                    if (octEleg) dc.DrawGeometry(null, HaloDe(octColor, stirRadiusPx), GeometriaAbierta(caminoOct));
                    AceroRealista.Tubo(dc, PantallaDe(caminoOct), false, stirRadiusPx, octC, stirDiamPx);
                    // Hook tip markers appear when the tie is selected or in node mode.
                    DrawTieEnds(dc, caminoOct, grp, octEleg || i == _nodoEstribo, stirRadiusPx, octColor);
                    if (i == _nodoEstribo) DibujarNodos(dc, caminoOct, octColor);
                }
                else
                {
                    // A closed stirrup uses its nodes or the outward-offset contour of its bars,
                    // and is skipped when neither gives three points.
                    var octPoly = LazoDe(grp);
                    if (octPoly.Count < 3) continue;
                    if (octEleg) dc.DrawGeometry(null, HaloDe(octColor, stirRadiusPx), GeometryOf(octPoly));
                    AceroRealista.Tubo(dc, PantallaDe(octPoly), true, stirRadiusPx, octC, stirDiamPx);
                    DrawStirrupHooks(dc, octPoly, stirRadiusPx, octColor);
                    if (i == _nodoEstribo) DibujarNodos(dc, octPoly, octColor);
                    else if (octEleg)
                        foreach (var op in octPoly)
                            dc.DrawEllipse(Brushes.White, new PenL(octColor, 1.6), ToScreen(op), 3.0, 3.0);
                }
            }
            // Bands, dimensions and bar hooks are drawn over the steel, and the bars last so they
            // stay on top and clickable.
            DibujarCortes(dc);
            if (ShowDimensions) DrawDimensions(dc);
            DrawBarHooks(dc);
            // The default radius is half the main diameter in pixels, at least 4 px. Each bar's
            // own diameter overrides it when positive.
            double barRadiusPx = MainDiameterFt > 1e-9 ? Math.Max(4.0, MainDiameterFt * _scale / 2.0) : BarRadius;
            for (int bi = 0; bi < Bars.Count; bi++)
            {
                PointL s = ToScreen(Bars[bi]);
                bool sel = Selected.Contains(bi);
                bool drag = bi == _dragIndex;
                double di = BarDiameterFtOf.Count > bi ? BarDiameterFtOf[bi] : 0;
                double r = di > 1e-9 ? Math.Max(4.0, di * _scale / 2.0) : barRadiusPx;
                // Selected bars get a ring 3 px out, and the bar being dragged 4 px out.
                if (sel || drag)
                    dc.DrawEllipse(null, new PenL(BarSelectedBrush, 2),
                        s, r + (drag ? 4 : 3), r + (drag ? 4 : 3));
                AceroRealista.Seccion(dc, s, r, AceroRealista.Tono(sel || drag ? BarSelectedBrush : BarBrush, sel || drag ? 0.55 : 0.32));
            }
        }

        /// <summary>
        /// Traduce una polilínea del mundo a puntos de pantalla.
        /// </summary>
        private List<PointL> PantallaDe(IReadOnlyList<Pt2> poly)
        {
            var pts = new List<PointL>(poly.Count);
            foreach (var q in poly) pts.Add(ToScreen(q));
            return pts;
        }

        private static PenL HaloDe(Brush brush, double px)
        {
            // Cloning keeps the shared brush's opacity unchanged for other drawings.
            var tinte = brush.Clone();
            tinte.Opacity = 0.35;
            return new PenL(tinte, px + 6) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        }

        private void DrawStirrupHooks(DrawingContext dc, IReadOnlyList<Pt2> loop, double px, Brush brush)
        {
            // Draws the hook pair at vertex 0: two legs of 6 stirrup diameters, at least 0.05 ft.
            // The bisector is the sum of the unit vectors to both neighbours, so it points into
            // the corner's angle.
            if (loop.Count < 3) return;
            Pt2 esquina = loop[0];
            double largo = Math.Max(StirrupDiameterFt * 6, 0.05);
            Pt2 haciaAtras = (loop[loop.Count - 1] - esquina).Normalized();
            Pt2 haciaAdelante = (loop[1] - esquina).Normalized();
            Pt2 bisectriz = haciaAtras + haciaAdelante;
            // On a straight run the two unit vectors cancel, and the perpendicular of the forward
            // side is used instead.
            if (bisectriz.Length < 1e-9) bisectriz = haciaAdelante.PerpCcw();
            bisectriz = bisectriz.Normalized();
            Color color = AceroRealista.Tono(brush, 0.32);
            foreach (var lado in new[] { haciaAtras, haciaAdelante })
            {
                // Each leg leans mostly along the bisector (weight 0.91) and slightly toward its
                // own side (0.42), so the two legs splay apart.
                Pt2 dir = (lado * 0.42 + bisectriz * 0.91).Normalized();
                AceroRealista.Barra(dc, ToScreen(esquina), ToScreen(esquina + dir * largo), px, color, false);
            }
        }

        private void DrawBarHooks(DrawingContext dc)
        {
            if (Scope != SectionScope.Footing) return;
            if (HookLengthFt <= 1e-9 || _hookDirs.Count == 0) return;
            // Each hook is drawn as a bar plus two arrowhead strokes opening ±0.5 rad back from
            // the tip, with a tip circle that is filled for the hook being dragged.
            double grosor = Math.Max(3.5, MainDiameterFt * _scale * 1.4);
            var pen = new PenL(HookBrush, grosor) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            for (int i = 0; i < Bars.Count && i < _hookDirs.Count; i++)
            {
                PointL desde = ToScreen(Bars[i]);
                PointL punta = ToScreen(HookTip(i));
                AceroRealista.Barra(dc, desde, punta, Math.Max(2.4, MainDiameterFt * _scale), AceroRealista.Tono(HookBrush, 0.32), true);
                double ang = Math.Atan2(punta.Y - desde.Y, punta.X - desde.X);
                double flecha = Math.Max(6.0, grosor * 2.2);
                foreach (double abre in new[] { -0.5, 0.5 })
                    dc.DrawLine(pen, punta, new PointL(punta.X - flecha * Math.Cos(ang + abre), punta.Y - flecha * Math.Sin(ang + abre)));
                bool activo = i == _hookIndex;
                double r = 4.4;
                dc.DrawEllipse(activo ? HookBrush : Brushes.White, new PenL(HookBrush, 1.6), punta, r, r);
            }
        }

        /// <summary>Cotas en milimetros entre barras consecutivas.</summary>
        private void DrawDimensions(DrawingContext dc)
        {
            // Measures each bar to the next in list order, wrapping the last back to the first.
            // 304.8 converts feet to millimetres, and gaps under 1 mm are skipped.
            if (Bars.Count < 2) return;
            var pen = new PenL(DimensionBrush, 1.0) { DashStyle = DashStyles.Dot };
            for (int i = 0; i < Bars.Count; i++)
            {
                Pt2 a = Bars[i];
                Pt2 b = Bars[(i + 1) % Bars.Count];
                double mm = a.DistanceTo(b) * 304.8;
                if (mm < 1) continue;
                PointL sa = ToScreen(a);
                PointL sb = ToScreen(b);
                dc.DrawLine(pen, sa, sb);
                var medio = new PointL((sa.X + sb.X) / 2.0, (sa.Y + sb.Y) / 2.0);
                var ft = new FormattedText(Math.Round(mm).ToString("F0", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9.5, DimensionBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                var caja = new Rect(medio.X - ft.Width / 2.0 - 2, medio.Y - ft.Height / 2.0 - 1, ft.Width + 4, ft.Height + 2);
                dc.DrawRectangle(Brushes.White, null, caja);
                dc.DrawText(ft, new PointL(caja.X + 2, caja.Y + 1));
            }
        }

        /// <summary>
        /// Open, unfilled polyline used for the halo of a selected tie. It needs at least one
        /// point; callers pass two or more.
        /// </summary>
        private StreamGeometry GeometriaAbierta(IReadOnlyList<Pt2> poly)
        {
            var geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                ctx.BeginFigure(ToScreen(poly[0]), false, false);
                for (int i = 1; i < poly.Count; i++) ctx.LineTo(ToScreen(poly[i]), true, false);
            }
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Even-odd filling makes every inner figure a hole regardless of its winding. Holes with
        /// fewer than three points are left out.
        /// </summary>
        private StreamGeometry GeometriaConHuecos(IReadOnlyList<Pt2> contorno, List<List<Pt2>> huecos)
        {
            var geo = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (StreamGeometryContext ctx = geo.Open())
            {
                Figura(ctx, contorno);
                foreach (var h in huecos)
                    if (h.Count >= 3) Figura(ctx, h);
            }
            geo.Freeze();
            return geo;
        }

        private void Figura(StreamGeometryContext ctx, IReadOnlyList<Pt2> poly)
        {
            // The figure is filled and closed; the segments are stroked but not smooth-joined.
            ctx.BeginFigure(ToScreen(poly[0]), true, true);
            for (int i = 1; i < poly.Count; i++) ctx.LineTo(ToScreen(poly[i]), true, false);
        }

        /// <summary>
        /// Closed, filled outline in screen coordinates. It reads poly[0], so callers pass three or
        /// more points.
        /// </summary>
        private StreamGeometry GeometryOf(IReadOnlyList<Pt2> poly)
        {
            var geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                ctx.BeginFigure(ToScreen(poly[0]), true, true);
                for (int i = 1; i < poly.Count; i++) ctx.LineTo(ToScreen(poly[i]), true, false);
            }
            geo.Freeze();
            return geo;
        }
        #endregion
        #region Nodos del estribo
        public void SalirDeNodos()
        {
            // Leaves node mode and keeps every node edit.
            if (_nodoEstribo < 0) return;
            _nodoEstribo = -1;
            _nodoIndice = -1;
            _nodoElegido = -1;
            InvalidateVisual();
        }

        private void DibujarNodos(DrawingContext dc, IReadOnlyList<Pt2> nodos, Brush brush)
        {
            for (int i = 0; i < nodos.Count; i++)
            {
                PointL s = ToScreen(nodos[i]);
                // Nodes are 9 px squares; the chosen node is filled with the selection colour.
                dc.DrawRectangle(i == _nodoElegido ? BarSelectedBrush : Brushes.White, new PenL(brush, 1.8), new Rect(s.X - 4.5, s.Y - 4.5, 9, 9));
            }
        }

        /// <summary>Nodo del grupo bajo el cursor (midiendo en pixeles, no en pies).</summary>
        private int NodoCercano(PointL pantalla)
        {
            // Returns the first node within 8 screen pixels in list order, not necessarily the
            // nearest.
            if (_nodoEstribo < 0 || _nodoEstribo >= CustomStirrups.Count) return -1;
            var nodos = CustomStirrups[_nodoEstribo].Nodos;
            for (int i = 0; i < nodos.Count; i++)
                if ((ToScreen(nodos[i]) - pantalla).Length < 8) return i;
            return -1;
        }

        /// <summary>Lazos automaticos: el estribo principal y los lazos extra.</summary>
        private List<List<Pt2>> LazosAutomaticos()
        {
            // Copies of the automatic stirrup and the extra loops that have at least three points,
            // in that order.
            var res = new List<List<Pt2>>();
            if (StirrupPath.Count >= 3) res.Add(StirrupPath.ToList());
            foreach (var lp in ExtraLoops)
                if (lp.Count >= 3) res.Add(lp.ToList());
            return res;
        }

        private bool InsertarNodo(PointL pantalla)
        {
            // Projects the press onto every side of the stirrup in node mode and inserts a node
            // after the start of the nearest side, if it is within 8 screen pixels. The new node
            // becomes the chosen one.
            if (_nodoEstribo < 0 || _nodoEstribo >= CustomStirrups.Count) return false;
            var nodos = CustomStirrups[_nodoEstribo].Nodos;
            if (nodos.Count < 2) return false;
            Pt2 w = ToWorld(pantalla);
            double escala = _scale * _zoom;
            int mejorLado = -1;
            double mejorD = double.MaxValue;
            Pt2 mejorP = w;
            // Un zuncho es abierto: no tiene el lado que cierra el lazo.
            int lados = CustomStirrups[_nodoEstribo].IsTie ? nodos.Count - 1 : nodos.Count;
            for (int i = 0; i < lados; i++)
            {
                Pt2 q = ProyectarEnSegmento(w, nodos[i], nodos[(i + 1) % nodos.Count]);
                double d = Math.Sqrt((q.X - w.X) * (q.X - w.X) + (q.Y - w.Y) * (q.Y - w.Y));
                if (d < mejorD)
                {
                    mejorD = d;
                    mejorLado = i;
                    mejorP = q;
                }
            }
            if (mejorLado < 0 || mejorD * escala > 8) return false;
            Recordar();
            nodos.Insert(mejorLado + 1, mejorP);
            _nodoElegido = mejorLado + 1;
            InvalidateVisual();
            EstribosCambiados?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Closest point to p on segment a-b, clamped to the ends. A zero-length segment returns a.
        /// </summary>
        private static Pt2 ProyectarEnSegmento(Pt2 p, Pt2 a, Pt2 b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double l2 = dx * dx + dy * dy;
            if (l2 < 1e-12) return a;
            double t = Acotar(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
            return new Pt2(a.X + dx * t, a.Y + dy * t);
        }

        /// <summary>
        /// Entra al modo nodos del estribo bajo el cursor. Si el cursor cae sobre un lazo
        /// automatico, los lazos automaticos pasan a ser estribos sueltos editables.
        /// </summary>
        private bool AbrirNodos(PointL pantalla)
        {
            // A press on an existing stirrup opens node mode for it, first seeding its nodes from
            // the derived path or loop when there are not enough yet.
            int ei = EstriboCercano(pantalla);
            if (ei >= 0)
            {
                Recordar();
                var grp = CustomStirrups[ei];
                if (grp.IsTie)
                {
                    if (grp.Nodos.Count < 2) grp.Nodos = CaminoDe(grp);
                }
                else if (grp.Nodos.Count < 3) grp.Nodos = LazoDe(grp);
                _nodoEstribo = ei;
                _nodoElegido = -1;
                EstriboElegido = ei;
                InvalidateVisual();
                return true;
            }
            // Otherwise the nearest automatic loop within 8 screen pixels is chosen. Every
            // automatic loop is then added as a closed stirrup, and node mode opens on the one
            // that was clicked.
            var lazos = LazosAutomaticos();
            if (lazos.Count == 0) return false;
            Pt2 w = ToWorld(pantalla);
            double escala = _scale * _zoom;
            int mejor = -1;
            double mejorD = double.MaxValue;
            for (int i = 0; i < lazos.Count; i++)
            {
                double d = DistanciaAlContorno(w, lazos[i]);
                if (d < mejorD)
                {
                    mejorD = d;
                    mejor = i;
                }
            }
            if (mejor < 0 || mejorD * escala > 8) return false;
            Recordar();
            // The new stirrups are appended, so the clicked loop's index is the old count plus its
            // position in the list. StirrupPath and ExtraLoops are not cleared here.
            int primero = CustomStirrups.Count;
            foreach (var lazo in lazos)
                CustomStirrups.Add(new CanvasTie { Type = RalnoVan.Models.TieType.ClosedStirrup, Nodos = lazo });
            _nodoEstribo = primero + mejor;
            _nodoElegido = -1;
            EstriboElegido = _nodoEstribo;
            EstribosSueltos?.Invoke(this, EventArgs.Empty);
            EstribosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
            return true;
        }

        /// <summary>Contorno que pasa por las barras del grupo.</summary>
        private List<Pt2> PasoDe(CanvasTie grp)
        {
            // Fewer than three valid bars gives an empty contour; otherwise the contour comes from
            // StirrupThrough.
            var pts = grp.Bars.Where(i => i >= 0 && i < Bars.Count).Select(i => Bars[i]).ToList();
            return pts.Count < 3 ? new List<Pt2>() : IrregularColumnGeometry.StirrupThrough(pts);
        }

        /// <summary>Separacion de cada lado respecto a los centros de las barras.</summary>
        private double[] HolgurasDe(CanvasTie grp, int lados)
        {
            // Per-side distance from bar centres: half the main diameter + half the stirrup
            // diameter + general clearance + that side's clearance. With 0.08, 0.03, 0.05 and 0.02
            // that is 0.04 + 0.015 + 0.05 + 0.02 = 0.125 ft.
            double base0 = MainDiameterFt / 2.0 + StirrupDiameterFt / 2.0;
            var res = new double[lados];
            for (int i = 0; i < lados; i++)
                res[i] = base0 + Math.Max(0, grp.Holgura) + (i < grp.HolguraLado.Count ? Math.Max(0, grp.HolguraLado[i]) : 0);
            return res;
        }

        private List<Pt2> CaminoDe(CanvasTie grp)
        {
            // Returns a copy of the nodes, or the bars in list order when there are fewer than two
            // nodes, so callers can read it without touching the tie.
            if (grp.Nodos.Count >= 2) return new List<Pt2>(grp.Nodos);
            return grp.Bars.Where(i => i >= 0 && i < Bars.Count).Select(i => Bars[i]).ToList();
        }

        /// <summary>Distancia del punto al camino abierto — la seleccion de un zuncho.</summary>
        private static double DistanciaAlCamino(Pt2 p, IReadOnlyList<Pt2> camino)
        {
            // Minimum over all segments of an open path. A path with fewer than two points returns
            // double.MaxValue, which no threshold accepts.
            double min = double.MaxValue;
            for (int i = 0; i + 1 < camino.Count; i++)
            {
                Pt2 q = ProyectarEnSegmento(p, camino[i], camino[i + 1]);
                double d = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
                if (d < min) min = d;
            }
            return min;
        }

        /// <summary>Lazo del estribo: sus nodos propios, o el contorno de sus barras desplazado hacia afuera.</summary>
        private List<Pt2> LazoDe(CanvasTie grp)
        {
            // Nodes come first. Then the bar contour is offset outward side by side, then it is
            // wrapped at the largest clearance, and finally the bare contour is used if both fail.
            if (grp.Nodos.Count >= 3) return new List<Pt2>(grp.Nodos);
            var paso = PasoDe(grp);
            if (paso.Count < 3) return new List<Pt2>();
            double[] holguras = HolgurasDe(grp, paso.Count);
            var desplazado = IrregularColumnGeometry.OffsetOutward(paso, holguras);
            if (desplazado != null && desplazado.Count >= 3) return desplazado;
            var envuelto = IrregularColumnGeometry.WrapAround(paso, holguras.Max());
            return envuelto.Count >= 3 ? envuelto : paso;
        }

        private static double DistanciaAlContorno(Pt2 p, IReadOnlyList<Pt2> poly)
        {
            double min = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                Pt2 a = poly[i];
                Pt2 d = poly[(i + 1) % poly.Count] - a;
                double l2 = d.X * d.X + d.Y * d.Y;
                double t = l2 < 1e-12 ? 0 : Acotar(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / l2, 0, 1);
                min = Math.Min(min, p.DistanceTo(new Pt2(a.X + d.X * t, a.Y + d.Y * t)));
            }
            return min;
        }

        /// <summary>Distancia de un punto a un lado concreto del contorno.</summary>
        private static double DistanciaAlLado(Pt2 p, IReadOnlyList<Pt2> poly, int lado)
        {
            // An out-of-range side gives 0. Side i runs from vertex i to the next, wrapping at the
            // end.
            if (lado < 0 || lado >= poly.Count) return 0;
            Pt2 a = poly[lado];
            Pt2 d = poly[(lado + 1) % poly.Count] - a;
            double l2 = d.X * d.X + d.Y * d.Y;
            double t = l2 < 1e-12 ? 0 : Acotar(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / l2, 0, 1);
            return p.DistanceTo(new Pt2(a.X + d.X * t, a.Y + d.Y * t));
        }

        /// <summary>Lado del contorno mas cercano al punto.</summary>
        private static int LadoCercano(Pt2 p, IReadOnlyList<Pt2> poly)
        {
            // Index of the side nearest p; -1 only for an empty contour.
            int mejor = -1;
            double mejorD = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                double d = DistanciaAlLado(p, poly, i);
                if (d < mejorD)
                {
                    mejorD = d;
                    mejor = i;
                }
            }
            return mejor;
        }

        /// <summary>Busca el estribo mas cercano al cursor, del ultimo dibujado al primero.</summary>
        private int EstriboCercano(PointL pantalla)
        {
            // Searches from the last stirrup back, so the one drawn on top wins, and accepts paths
            // within 7 screen pixels.
            Pt2 w = ToWorld(pantalla);
            double escala = _scale * _zoom;
            if (escala <= 0) return -1;
            for (int i = CustomStirrups.Count - 1; i >= 0; i--)
            {
                if (CustomStirrups[i].IsTie)
                {
                    var camino = CaminoDe(CustomStirrups[i]);
                    if (camino.Count >= 2 && DistanciaAlCamino(w, camino) * escala < 7) return i;
                }
                else
                {
                    var lazo = LazoDe(CustomStirrups[i]);
                    if (lazo.Count < 3) continue;
                    if (DistanciaAlContorno(w, lazo) * escala < 7) return i;
                }
            }
            return -1;
        }
        #endregion
        #region Ganchos — angulo y largo
        /// <summary>
        /// Default reach of 6 stirrup diameters, at least LargoGanchoMin, used only to test which
        /// side of an end lies inside the profile.
        /// </summary>
        private double LargoDeGancho() => Math.Max(StirrupDiameterFt * 6, LargoGanchoMin);

        /// <summary>
        /// Largo del gancho de un extremo — el propio si se dio uno, o el por defecto del
        /// ángulo (12d para 90°, 8d en otro caso), nunca debajo de <see cref="LargoGanchoMin"/>.
        /// </summary>
        private double LargoDeGancho(CanvasTie grp, bool fin)
        {
            // With a stirrup diameter of 0.03 ft and no stored length, a 90° hook is 12 * 0.03 =
            // 0.36 ft and a 135° hook is 8 * 0.03 = 0.24 ft.
            double propio = fin ? grp.LargoFin : grp.LargoIni;
            if (propio > 1e-6) return propio;
            double veces = AnguloDeGancho(grp, fin) == 90 ? 12 : 8;
            return Math.Max(StirrupDiameterFt * veces, LargoGanchoMin);
        }

        /// <summary>
        /// Lado (+1/-1) por donde sale el gancho de un extremo; por defecto, hacia dentro de la silueta.
        /// </summary>
        private int LadoDeGancho(IReadOnlyList<Pt2> camino, CanvasTie grp, bool fin)
        {
            int propio = fin ? grp.LadoFin : grp.LadoIni;
            // A stored side wins. Otherwise points at the default reach on both sides of the end
            // are tested against the profile; if exactly one is inside, that side is used, and in
            // every other case +1.
            if (propio != 0) return propio;
            Pt2 extremo = fin ? camino[camino.Count - 1] : camino[0];
            Pt2 dir = fin ? camino[camino.Count - 2] - camino[camino.Count - 1] : camino[1] - camino[0];
            // The direction runs from the end point back along its own segment, so the same
            // perpendicular rule works for both ends.
            if (dir.Length < 1e-9) return 1;
            Pt2 perp = dir.Normalized().PerpCcw();
            double largo = LargoDeGancho();
            if (Profile.Count >= 3)
            {
                bool izq = IrregularColumnGeometry.Dentro(Profile, extremo + perp * largo);
                bool der = IrregularColumnGeometry.Dentro(Profile, new Pt2(extremo.X - perp.X * largo, extremo.Y - perp.Y * largo));
                if (izq != der) return izq ? 1 : -1;
            }
            return 1;
        }

        public static int AnguloDeGancho(CanvasTie grp, bool fin)
        {
            // A non-zero stored code wins, including -1 for no hook. Otherwise the angle follows
            // the tie type, as on CanvasTie.Type.
            int propio = fin ? grp.AnguloFin : grp.AnguloIni;
            if (propio != 0) return propio;
            bool es135 = fin
                ? grp.Type == RalnoVan.Models.TieType.Tie135_135
                : grp.Type != RalnoVan.Models.TieType.Tie90_90;
            return es135 ? 135 : 90;
        }

        /// <summary>
        /// Punto donde queda la punta del gancho — perpendicular a 90°, o inclinado a 135°.
        /// </summary>
        private Pt2 PuntaDeGancho(IReadOnlyList<Pt2> camino, CanvasTie grp, bool fin)
        {
            // With no hook, the tip is the end point itself. Otherwise it points sideways for 90°;
            // for 135° it points halfway between sideways and back along the tie, using 0.707 for
            // both 45° components.
            Pt2 extremo = fin ? camino[camino.Count - 1] : camino[0];
            int angulo = AnguloDeGancho(grp, fin);
            if (angulo < 0) return extremo;
            Pt2 dir = fin ? camino[camino.Count - 2] - camino[camino.Count - 1] : camino[1] - camino[0];
            if (dir.Length < 1e-9) return extremo;
            dir = dir.Normalized();
            Pt2 perp = dir.PerpCcw();
            int lado = LadoDeGancho(camino, grp, fin);
            var lateral = new Pt2(perp.X * lado, perp.Y * lado);
            Pt2 sale = angulo == 135
                ? new Pt2(dir.X * 0.707 + lateral.X * 0.707, dir.Y * 0.707 + lateral.Y * 0.707).Normalized()
                : lateral;
            return extremo + sale * LargoDeGancho(grp, fin);
        }

        private void DrawTieEnds(DrawingContext dc, IReadOnlyList<Pt2> camino, CanvasTie grp, bool elegido, double px, Brush brush)
        {
            // Draws the hook leg at each end unless it has zero length, and a tip marker for the
            // hook when highlighted.
            if (camino.Count < 2) return;
            Color color = AceroRealista.Tono(brush, 0.32);
            foreach (bool fin in new[] { false, true })
            {
                Pt2 extremo = fin ? camino[camino.Count - 1] : camino[0];
                Pt2 punta = PuntaDeGancho(camino, grp, fin);
                if (extremo.DistanceTo(punta) > 1e-9) AceroRealista.Barra(dc, ToScreen(extremo), ToScreen(punta), px, color, false);
                if (elegido) dc.DrawEllipse(Brushes.White, new PenL(brush, 1.6), ToScreen(punta), 3.6, 3.6);
            }
        }

        /// <summary>
        /// Closed stirrups report 0. Ties report the resolved angle, where -1 means no hook.
        /// </summary>
        public int AnguloEfectivo(CanvasTie grp, bool fin) => grp.IsTie ? AnguloDeGancho(grp, fin) : 0;

        /// <summary>
        /// Reports the stored length, not the resolved one, so 0 still means default.
        /// </summary>
        public double LargoEfectivo(CanvasTie grp, bool fin) => grp.IsTie ? (fin ? grp.LargoFin : grp.LargoIni) : 0;

        public int LadoEfectivo(CanvasTie grp, bool fin)
        {
            // Side as the hook is drawn: the stored side, or the inside-the-profile default. 0 for
            // stirrups and paths too short to have ends.
            if (!grp.IsTie) return 0;
            var camino = CaminoDe(grp);
            return camino.Count < 2 ? 0 : LadoDeGancho(camino, grp, fin);
        }

        /// <summary>Arrastra la punta del gancho de un zuncho: fija su lado, su angulo y su largo.</summary>
        private bool ArrastrarGancho(PointL pantalla)
        {
            // Turns the cursor position into a stored side, angle and length for the dragged end.
            // Every move overwrites all three.
            if (_ganchoTie < 0 || _ganchoTie >= CustomStirrups.Count) return false;
            var grp = CustomStirrups[_ganchoTie];
            var camino = CaminoDe(grp);
            if (camino.Count < 2) return false;
            Pt2 extremo = _ganchoTieFin ? camino[camino.Count - 1] : camino[0];
            Pt2 dir = _ganchoTieFin ? camino[camino.Count - 2] - camino[camino.Count - 1] : camino[1] - camino[0];
            if (dir.Length < 1e-9) return false;
            dir = dir.Normalized();
            Pt2 hacia = ToWorld(pantalla) - extremo;
            if (hacia.Length < 1e-9) return false;
            // Length in feet is clamped between max(3 stirrup diameters, 0.02) and max(24 stirrup
            // diameters, 0.24); with 0.03 ft that is 0.09 to 0.72 ft.
            double largo = Acotar(hacia.Length, Math.Max(StirrupDiameterFt * 3, 0.02), Math.Max(StirrupDiameterFt * 24, 0.24));
            hacia = hacia.Normalized();
            // The side is the sign of the cursor direction on the left perpendicular of the path
            // direction.
            int lado = dir.PerpCcw().Dot(hacia) >= 0 ? 1 : -1;
            // A cosine above 0.35 with the path direction, meaning the cursor is within about
            // 69.5° of it, gives a 135° hook; anything else gives 90°.
            int angulo = dir.Dot(hacia) > 0.35 ? 135 : 90;
            if (_ganchoTieFin)
            {
                grp.LadoFin = lado;
                grp.AnguloFin = angulo;
                grp.LargoFin = largo;
            }
            else
            {
                grp.LadoIni = lado;
                grp.AnguloIni = angulo;
                grp.LargoIni = largo;
            }
            _ganchoMovido = true;
            InvalidateVisual();
            return true;
        }

        private (int, bool) GanchoDeTieCercano(PointL pantalla)
        {
            // Searches from the last tie back and checks the start before the end, returning the
            // first tip within 8 screen pixels.
            for (int i = CustomStirrups.Count - 1; i >= 0; i--)
            {
                var grp = CustomStirrups[i];
                if (!grp.IsTie) continue;
                var camino = CaminoDe(grp);
                if (camino.Count < 2) continue;
                foreach (bool fin in new[] { false, true })
                    if ((ToScreen(PuntaDeGancho(camino, grp, fin)) - pantalla).Length < 8) return (i, fin);
            }
            return (-1, false);
        }

        /// <summary>Orienta los dos ganchos del zuncho elegido hacia la direccion de la flecha.</summary>
        private bool ApuntarGanchoDeTie(Pt2 hacia)
        {
            // Changes only the side of each hook, keeping angle and length: each end takes the
            // side whose perpendicular faces the arrow. One snapshot covers both ends.
            if (EstriboElegido < 0 || EstriboElegido >= CustomStirrups.Count) return false;
            var grp = CustomStirrups[EstriboElegido];
            if (!grp.IsTie) return false;
            var camino = CaminoDe(grp);
            if (camino.Count < 2) return false;
            Recordar();
            foreach (bool fin in new[] { false, true })
            {
                Pt2 dir = fin ? camino[camino.Count - 2] - camino[camino.Count - 1] : camino[1] - camino[0];
                if (dir.Length < 1e-9) continue;
                Pt2 perp = dir.Normalized().PerpCcw();
                int lado = perp.X * hacia.X + perp.Y * hacia.Y >= 0 ? 1 : -1;
                if (fin) grp.LadoFin = lado;
                else grp.LadoIni = lado;
            }
            InvalidateVisual();
            EstribosCambiados?.Invoke(this, EventArgs.Empty);
            return true;
        }
        #endregion
    }
}
