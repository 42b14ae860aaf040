/*
 * A WPF plan-view editor that draws footings, walls and columns through a world-to-screen viewport
 * and runs CAD-style gestures as a small state machine held in _arrastre. A mouse press picks a
 * gesture through Empezar, moves feed Arrastrar, and the release commits it. Each gesture edits a
 * copy taken at the start, and that copy goes to the view model (ProbarGeometria, Mover,
 * RedimensionarZapata, GirarSeleccion). The view model judges it inside an
 * IniciarCambio…TerminarCambio/CancelarCambio bracket. Rotation is a modal state that keeps
 * keyboard entry, and the dimension labels drawn on each frame double as hit boxes for an inline
 * TextBox editor hosted as the only visual child.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalnoVan.Helpers.ColumnPlacer;
using RalnoVan.UI.ViewModels;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Lienzo de edición de columnas sobre zapatas ya colocadas.
    /// Estilo CAD: marcadores de estado, puntos de control, cotas, rejilla y atajos.
    /// </summary>
    public sealed class SmartColumnCanvas : FrameworkElement
    {
        /// <summary>
        /// Hit tolerance in screen pixels for handles, vertices, edges and the footing rotation
        /// handle, so picking feels the same at any zoom.
        /// </summary>
        private const double TolPx = 8.0;

        /// <summary>Radio de imán a las aristas y vértices ajenos (px en pantalla).</summary>
        private const double ImanPx = 10.0;

        /// <summary>Separación del puntero sobre el extremo donde despega el asa de giro.</summary>
        private const double DistGiroPx = 24.0;

        /// <summary>Un grado en radianes.</summary>
        private const double Grado = Math.PI / 180.0;

        /// <summary>
        /// Every conversion between screen points and world feet goes through this viewport, by way
        /// of P and M.
        /// </summary>
        private readonly CadViewport _vista = new CadViewport();
        /// <summary>
        /// Rebuilt on every OnRender, so it holds the screen hit boxes of the labels from the last
        /// frame. Double-click, the hover cursor and the editor's placement all read it.
        /// </summary>
        private readonly List<Cota> _cotas = new List<Cota>();
        private SmartColumnViewModel _vm;
        /// <summary>
        /// When false, the next render fits all footings into view and sets it back to true.
        /// Ajustar, the F key and a new DataContext clear it.
        /// </summary>
        private bool _ajustado;
        private FootingItemViewModel _zapataHover;
        /// <summary>
        /// The column that would be added under the pointer, and whether the view model accepted
        /// it. Sobrevolar recomputes both on each hover.
        /// </summary>
        private ColumnaDiseno _propuesta;
        private bool _propuestaValida;

        /// <summary>
        /// The gesture now in progress. Nada means idle, and most input handlers branch on it
        /// first.
        /// </summary>
        private Arrastre _arrastre = Arrastre.Nada;
        /// <summary>
        /// Screen point where the gesture began. While panning it is moved on every step, so each
        /// Pan call gets only the latest increment.
        /// </summary>
        private Point _inicio;
        private Pt2 _inicioMundo;
        /// <summary>
        /// _columna is the live column being edited, and _original is a copy made at press time.
        /// Every move rebuilds the edit from _original, so changes never stack up step by step.
        /// </summary>
        private ColumnaDiseno _columna;
        private ColumnaDiseno _original;
        /// <summary>
        /// World centres of all selected columns keyed by Id, taken at press time for group moves.
        /// </summary>
        private Dictionary<Guid, Pt2> _origenes;
        /// <summary>
        /// Column just added by clicking the proposal. A double-click on it centres it in its
        /// footing, and any later single click forgets it.
        /// </summary>
        private ColumnaDiseno _recienColocada;
        /// <summary>
        /// Index of the handle, side or vertex being dragged. Its meaning depends on the gesture.
        /// </summary>
        private int _indice;
        /// <summary>
        /// Becomes true once the pointer has travelled 3 px. Until then the press counts as a click
        /// and no change is opened.
        /// </summary>
        private bool _movido;
        /// <summary>
        /// Set when Agregar has already opened the undo step. It stops the first move from calling
        /// IniciarCambio again, and it makes a cancel roll the addition back.
        /// </summary>
        private bool _yaGuardado;
        private Point _ventanaFin;
        private bool _ventanaAditiva;

        /// <summary>
        /// World point of the current snap target, drawn as a small orange square. Null when
        /// nothing snapped.
        /// </summary>
        private Pt2? _iman;

        /// <summary>
        /// Rotation state: the pivot, the reference angle (null until the pointer is far enough
        /// from the pivot), the running delta in radians, and the angle of the main item.
        /// _giroTexto holds typed degrees, and while it is non-empty it overrides the mouse.
        /// </summary>
        private Pt2 _giroPivote;
        private double? _giroRef;
        private double _giroDelta;
        private double _giroAnguloBase;
        private string _giroTexto = string.Empty;
        /// <summary>
        /// Long-axis angles of the footings that hold the selected columns, passed to GiroImantado
        /// for snapping.
        /// </summary>
        private List<double> _giroEjes = new List<double>();
        /// <summary>
        /// Unrotated copies of the selected columns by Id. Each update rotates these by the whole
        /// delta, which keeps rounding from building up.
        /// </summary>
        private Dictionary<Guid, ColumnaDiseno> _giroOriginales =
            new Dictionary<Guid, ColumnaDiseno>();
        /// <summary>
        /// Pending rotation of each selected footing at the start, keyed by footing id.
        /// </summary>
        private Dictionary<long, double> _giroIniciales = new Dictionary<long, double>();
        private bool _giroZapatas;
        /// <summary>
        /// True once a left press belongs to this rotation, so only its release confirms. A handle
        /// press starts it true. The R key starts it false, so one more click is needed to confirm.
        /// </summary>
        private bool _giroBotonAbajo;

        private readonly TextBox _editor;
        private readonly Border _editorCaja;
        private Cota _cotaEditada;

        /// <summary>Un centímetro en unidades internas de Revit (ft).</summary>
        private static readonly double UnCm = 1.0 / 30.48;

        // --------------------------------------------------------------- pinceles
        private static readonly Brush Fondo = Congelar(Color.FromRgb(250, 251, 252));
        private static readonly Pen Rejilla = Pluma(Color.FromRgb(237, 240, 243), 1, false);

        private static readonly Brush ZapataRelleno = Congelar(Color.FromRgb(236, 239, 243));
        private static readonly Brush ZapataHover = Congelar(Color.FromRgb(227, 242, 253));
        private static readonly Brush ZapataPendiente = Congelar(Color.FromRgb(255, 243, 224));
        private static readonly Pen ZapataBorde = Pluma(Color.FromRgb(120, 144, 156), 1.3, false);

        private static readonly Pen Seleccion = Pluma(Color.FromRgb(30, 136, 229), 2.2, false);
        private static readonly Pen PropuestaZapata = Pluma(Color.FromRgb(30, 136, 229), 1.5, true);

        private static readonly Brush MarcadaRelleno = Congelar(Color.FromArgb(200, 255, 183, 77));
        private static readonly Pen MarcadaBorde = Pluma(Color.FromRgb(230, 81, 0), 1.3, false);
        private static readonly Brush ColocadaRelleno = Congelar(Color.FromArgb(200, 129, 199, 132));
        private static readonly Pen ColocadaBorde = Pluma(Color.FromRgb(46, 125, 50), 1.3, false);
        private static readonly Brush FallidaRelleno = Congelar(Color.FromArgb(200, 229, 115, 115));
        private static readonly Pen FallidaBorde = Pluma(Color.FromRgb(198, 40, 40), 1.3, false);
        private static readonly Brush ExistenteRelleno = Congelar(Color.FromArgb(210, 176, 190, 197));
        private static readonly Pen ExistenteBorde = Pluma(Color.FromRgb(84, 110, 122), 1.3, false);
        private static readonly Brush ModificadaRelleno = Congelar(Color.FromArgb(200, 144, 202, 249));
        private static readonly Pen ModificadaBorde = Pluma(Color.FromRgb(21, 101, 192), 1.4, false);

        private static readonly Brush ValidaRelleno = Congelar(Color.FromArgb(95, 76, 175, 80));
        private static readonly Pen ValidaBorde = Pluma(Color.FromRgb(46, 125, 50), 1.2, true);
        private static readonly Brush InvalidaRelleno = Congelar(Color.FromArgb(95, 244, 67, 54));
        private static readonly Pen InvalidaBorde = Pluma(Color.FromRgb(198, 40, 40), 1.2, true);

        private static readonly Brush MuroRelleno = Congelar(Color.FromArgb(120, 188, 170, 164));
        private static readonly Brush MuroEstructuralRelleno = Congelar(Color.FromArgb(150, 141, 110, 99));
        private static readonly Pen MuroBorde = Pluma(Color.FromRgb(109, 76, 65), 1.0, false);

        private static readonly Pen AsaPluma = Pluma(Color.FromRgb(30, 136, 229), 1.6, false);
        private static readonly Brush AsaSuave = Congelar(Color.FromArgb(170, 187, 222, 251));

        private static readonly Brush CotaTexto = Congelar(Color.FromRgb(21, 101, 192));
        private static readonly Brush CotaFondo = Congelar(Color.FromArgb(240, 255, 255, 255));
        private static readonly Pen CotaBorde = Pluma(Color.FromRgb(187, 222, 251), 1.0, false);

        private static readonly Brush Etiqueta = Congelar(Color.FromRgb(84, 110, 122));
        private static readonly Brush TextoColumna = Congelar(Color.FromRgb(38, 50, 56));

        private static readonly Brush VentanaRelleno = Congelar(Color.FromArgb(40, 30, 136, 229));
        private static readonly Pen VentanaBorde = Pluma(Color.FromRgb(30, 136, 229), 1.0, false);
        private static readonly Brush CruceRelleno = Congelar(Color.FromArgb(40, 67, 160, 71));
        private static readonly Pen CruceBorde = Pluma(Color.FromRgb(46, 125, 50), 1.0, true);

        private static readonly Pen GiroGuia = Pluma(Color.FromRgb(144, 164, 174), 1.0, true);
        private static readonly Pen GiroPluma = Pluma(Color.FromRgb(30, 136, 229), 1.6, false);
        private static readonly Brush ImanRelleno = Congelar(Color.FromRgb(255, 111, 0));

        public SmartColumnCanvas()
        {
            // Focusable so the canvas can take keyboard focus for the shortcuts. ClipToBounds
            // keeps geometry outside the viewport from spilling over neighbours.
            Focusable = true;
            ClipToBounds = true;

            _editor = new TextBox
            {
                MinWidth = 56,
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                TextAlignment = TextAlignment.Right,
                Padding = new Thickness(2, 1, 2, 1)
            };
            // Return applies the typed value and Escape discards it. Marking the key handled keeps
            // it from reaching the canvas shortcuts.
            _editor.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Return) { CerrarEditor(true); e.Handled = true; }
                else if (e.Key == Key.Escape) { CerrarEditor(false); e.Handled = true; }
            };
            // Losing focus applies the value. CerrarEditor clears _cotaEditada first, so the focus
            // change it causes itself does not apply twice.
            _editor.LostKeyboardFocus += (_, __) => CerrarEditor(true);

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(_editor);
            panel.Children.Add(new TextBlock
            {
                Text = "cm",
                FontSize = 11,
                Foreground = Etiqueta,
                Margin = new Thickness(2, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Hidden until a label is double-clicked. AddVisualChild, together with the
            // VisualChildrenCount and GetVisualChild overrides, makes it the single child.
            _editorCaja = new Border
            {
                Child = panel,
                Background = Brushes.White,
                BorderBrush = Seleccion.Brush,
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(5),
                Visibility = Visibility.Collapsed
            };
            AddVisualChild(_editorCaja);

            // Moves the CanvasInvalidated subscription from the old view model to the new one and
            // asks for a fresh fit.
            DataContextChanged += (_, e) =>
            {
                if (_vm != null) _vm.CanvasInvalidated -= Refrescar;
                _vm = e.NewValue as SmartColumnViewModel;
                if (_vm != null) _vm.CanvasInvalidated += Refrescar;
                _ajustado = false;
                InvalidateVisual();
            };
        }

        public void Ajustar() { _ajustado = false; InvalidateVisual(); }

        /// <summary>Zoom con centro en el medio del lienzo (botones +/-).</summary>
        public void Zoom(double factor)
        {
            // The editor box sits over a label at fixed screen coordinates, so any zoom applies
            // and closes it first.
            CerrarEditor(true);
            _vista.ZoomAt(new Pt2(ActualWidth / 2, ActualHeight / 2), factor);
            InvalidateVisual();
        }

        private void Refrescar(object sender, EventArgs e)
        {
            var vm = _vm;
            // The view model may raise its event off the UI thread. The call is re-posted to the
            // control's dispatcher and this invocation stops.
            if (!Dispatcher.CheckAccess())
            {
                // El VM puede avisar desde otro hilo: hay que volver al hilo del control.
                Dispatcher.BeginInvoke((Action)(() => Refrescar(sender, e)));
                return;
            }
            // While idle and hovered, Sobrevolar rebuilds the proposal and cursor for the new data
            // and invalidates the view itself.
            if (vm != null && _arrastre == Arrastre.Nada && IsMouseOver)
            {
                // Con el ratón encima se recalculan la propuesta y el cursor.
                Sobrevolar(Mouse.GetPosition(this));
                return;
            }
            InvalidateVisual();
        }

        // ------------------------------------------------------------- render

        protected override void OnRender(DrawingContext dc)
        {
            // The background is painted even when there is nothing else to draw.
            dc.DrawRectangle(Fondo, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_vm == null || ActualWidth < 2 || ActualHeight < 2) return;

            // The viewport learns the current size on every frame, before any fit or coordinate
            // conversion.
            _vista.SetCanvasSize(ActualWidth, ActualHeight);
            if (!_ajustado && _vm.Footings.Count > 0)
            {
                // Fits the footing outlines with a 40 px margin. It waits until at least one
                // footing exists.
                _vista.FitAll(_vm.Footings.Select(f => f.Data.Outline), 40);
                _ajustado = true;
            }

            DibujarRejilla(dc);
            // Cleared before any label is drawn, because DibujarCota adds each label's box as it
            // paints it.
            _cotas.Clear();

            // Paint order sets the layers: footings, then walls, then columns, then overlays such
            // as the proposal, selection, handles, window, rotation dial and snap marker.
            foreach (FootingItemViewModel zapata in _vm.Footings) DibujarZapata(dc, zapata);

            if (_vm.MostrarMuros && _vm.Muros != null) DibujarMuros(dc, _vm.Muros);

            foreach (FootingItemViewModel zapata in _vm.Footings)
                foreach (ColumnaDiseno col in zapata.Columnas)
                    DibujarColumna(dc, col);

            if (_vm.IsColumnMode)
            {
                // Propuesta bajo el cursor: verde si entra, roja si no.
                if (_propuesta != null && _arrastre == Arrastre.Nada)
                    Poligono(dc, _propuestaValida ? ValidaRelleno : InvalidaRelleno,
                        _propuestaValida ? ValidaBorde : InvalidaBorde, _propuesta.ContornoMundo());

                foreach (ColumnaDiseno col in _vm.Seleccion)
                    Poligono(dc, null, Seleccion, col.ContornoMundo());

                // Mientras se gira no se muestran las asas.
                if (_vm.Seleccion.Count == 1 && _vm.Seleccionada != null && _arrastre != Arrastre.Girar)
                    DibujarSeleccion(dc, _vm.Seleccionada);
            }
            else
            {
                // Selected footings are outlined with their proposed shape when one is pending.
                foreach (FootingItemViewModel z in _vm.ZapatasSeleccionadas)
                    Poligono(dc, null, Seleccion, z.ContornoPropuesto() ?? z.Data.Outline.Vertices.ToList());

                FootingItemViewModel editada = _vm.EditingFooting;
                if (editada != null && _arrastre != Arrastre.Girar) DibujarEdicionZapata(dc, editada);
            }

            if (_arrastre == Arrastre.Ventana) DibujarVentana(dc);
            if (_arrastre == Arrastre.Girar) DibujarGiro(dc);

            if (_iman.HasValue)
            {
                Point im = P(_iman.Value);
                dc.DrawRectangle(ImanRelleno, null, new Rect(im.X - 3.5, im.Y - 3.5, 7, 7));
            }
        }

        /// <summary>
        /// The step starts at 100 cm, doubles until it spans at least 24 px and halves while it
        /// exceeds 120 px. With 100 cm drawn as 10 px, it goes 200 cm → 20 px, then 400 cm → 40 px,
        /// and stops there.
        /// </summary>
        private void DibujarRejilla(DrawingContext dc)
        {
            // Salto de paso para que la rejilla no se haga pegajosa al hacer zoom.
            double paso = 100 * UnCm;
            while (_vista.LengthToScreen(paso) < DistGiroPx) paso *= 2;
            while (_vista.LengthToScreen(paso) > 120) paso /= 2;

            // Screen Y grows downward while world Y grows upward. The bottom-left corner therefore
            // gives the world minimum and the top-right the maximum.
            Pt2 min = _vista.ScreenToWorld(new Pt2(0, ActualHeight));
            Pt2 max = _vista.ScreenToWorld(new Pt2(ActualWidth, 0));

            // Starting from a floor multiple of the step keeps lines fixed to world positions
            // while panning.
            for (double x = Math.Floor(min.X / paso) * paso; x <= max.X; x += paso)
            {
                double sx = _vista.WorldToScreen(new Pt2(x, 0)).X;
                dc.DrawLine(Rejilla, new Point(sx, 0), new Point(sx, ActualHeight));
            }
            for (double y = Math.Floor(min.Y / paso) * paso; y <= max.Y; y += paso)
            {
                double sy = _vista.WorldToScreen(new Pt2(0, y)).Y;
                dc.DrawLine(Rejilla, new Point(0, sy), new Point(ActualWidth, sy));
            }
        }

        private void DibujarZapata(DrawingContext dc, FootingItemViewModel zapata)
        {
            // Pending changes take priority over hover for the fill colour.
            Brush relleno = zapata.TieneCambios ? ZapataPendiente
                : ReferenceEquals(zapata, _zapataHover) ? ZapataHover : ZapataRelleno;
            Poligono(dc, relleno, ZapataBorde, zapata.Data.Outline.Vertices);

            List<Pt2> propuesta = zapata.ContornoPropuesto();
            if (propuesta != null) Poligono(dc, null, PropuestaZapata, propuesta);

            FootingData data = zapata.Data;
            // The type name is drawn only when the shorter side spans at least 70 px. Its text
            // sits 4 px above the midpoint of the local −Y side.
            if (_vista.LengthToScreen(Math.Min(data.LengthFt, data.WidthFt)) < 70) return;

            FormattedText texto = Texto(data.TypeName, 10, Etiqueta, true);
            Point donde = P(data.ToWorld(new Pt2(0, -data.WidthFt / 2)));
            dc.DrawText(texto, new Point(donde.X - texto.Width / 2, donde.Y - texto.Height - 4));
        }

        private void DibujarMuros(DrawingContext dc, IReadOnlyList<MuroPlanta> muros)
        {
            foreach (MuroPlanta muro in muros)
                foreach (List<Pt2> anillo in muro.Contornos)
                    Poligono(dc, muro.Estructural ? MuroEstructuralRelleno : MuroRelleno, MuroBorde, anillo);
        }

        private void DibujarColumna(DrawingContext dc, ColumnaDiseno columna)
        {
            (Brush relleno, Pen borde) = columna.Estado switch
            {
                EstadoColumna.Marcada => (MarcadaRelleno, MarcadaBorde),
                EstadoColumna.Colocada => (ColocadaRelleno, ColocadaBorde),
                EstadoColumna.Fallida => (FallidaRelleno, FallidaBorde),
                EstadoColumna.Modificada => (ModificadaRelleno, ModificadaBorde),
                _ => (ExistenteRelleno, ExistenteBorde)
            };

            List<Pt2> contorno = columna.ContornoMundo();
            Poligono(dc, relleno, borde, contorno);

            // Sólo si cabe: mostrar el nombre sobre una columna mínima es ruido.
            double wPx = _vista.LengthToScreen(contorno.Max(p => p.X) - contorno.Min(p => p.X));
            double hPx = _vista.LengthToScreen(contorno.Max(p => p.Y) - contorno.Min(p => p.Y));
            if (Math.Min(wPx, hPx) < 18 || string.IsNullOrEmpty(columna.Nombre)) return;

            FormattedText texto = Texto(columna.Nombre, 9.5, TextoColumna, true);
            if (texto.Width > wPx + 8) return;
            Point centro = P(PlantaColumnas.Centroide(contorno));
            dc.DrawText(texto, new Point(centro.X - texto.Width / 2, centro.Y - texto.Height / 2));
        }

        private void DibujarSeleccion(DrawingContext dc, ColumnaDiseno columna)
        {
            // Labels are drawn before the handles so their hit boxes are registered in this frame.
            DibujarCotasColumna(dc, columna);

            foreach (Asa asa in Asas(columna))
            {
                Point p = P(asa.Mundo);
                switch (asa.Tipo)
                {
                    case TipoAsa.Lado:
                        dc.DrawRectangle(Brushes.White, AsaPluma, new Rect(p.X - 4, p.Y - 4, 8, 8));
                        break;
                    case TipoAsa.Insertar:
                        dc.DrawEllipse(AsaSuave, AsaPluma, p, 3, 3);
                        break;
                    case TipoAsa.Giro:
                        // The rotation handle is joined by a line to the top of the column's
                        // outline.
                        dc.DrawLine(AsaPluma, P(TopeColumna(columna)), p);
                        dc.DrawEllipse(AsaSuave, AsaPluma, p, 5.5, 5.5);
                        break;
                    default:
                        dc.DrawEllipse(Brushes.White, AsaPluma, p, 4.5, 4.5);
                        break;
                }
            }
        }

        /// <summary>
        /// Each label gets an index: rectangles use 0 for width and 1 for height, circles 0, and
        /// irregular outlines use the edge number, which later selects _vm.Lados[k].
        /// </summary>
        private void DibujarCotasColumna(DrawingContext dc, ColumnaDiseno columna)
        {
            switch (columna.Forma)
            {
                case FormaColumna.Rectangular:
                    List<Pt2> c = columna.ContornoMundo();
                    // Width is labelled on edge 0–1 and pushed out along −EjeV. Height is labelled
                    // on edge 1–2 and pushed out along EjeU.
                    DibujarCota(dc, Medio(c[0], c[1]), -columna.EjeV, Cm(columna.B), TipoCota.Ancho, 0);
                    DibujarCota(dc, Medio(c[1], c[2]), columna.EjeU, Cm(columna.H), TipoCota.Peralte, 1);
                    break;
                case FormaColumna.Circular:
                    // The radius label sits at local (0, −R) and is pushed further along −EjeV.
                    DibujarCota(dc, columna.AMundo(new Pt2(0, -columna.Radio)),
                        -columna.EjeV, "R " + Cm(columna.Radio), TipoCota.Radio, 0);
                    break;
                default:
                    List<Pt2> contorno = columna.ContornoMundo();
                    // The perpendicular (d.Y, −d.X) of each unit edge direction d is flipped by
                    // the winding sign from SignedArea. That puts every label on the same side of
                    // the outline.
                    double sentido = Poly2.SignedArea(contorno) >= 0 ? 1 : -1;
                    for (int k = 0; k < contorno.Count; k++)
                    {
                        Pt2 p1 = contorno[k];
                        Pt2 p2 = contorno[(k + 1) % contorno.Count];
                        Pt2 normal = (p2 - p1).Normalized();
                        DibujarCota(dc, Medio(p1, p2), new Pt2(normal.Y, -normal.X) * sentido,
                            Cm(p1.DistanceTo(p2)), TipoCota.Lado, k);
                    }
                    break;
            }
        }

        private void DibujarEdicionZapata(DrawingContext dc, FootingItemViewModel zapata)
        {
            // The rotation handle and its stem appear only when one footing is selected. The stem
            // starts 55% of the way from the centre to the handle.
            if (_vm.ZapatasSeleccionadas.Count == 1)
            {
                Pt2 g = AsaGiroZapata(zapata);
                Point c0 = P(zapata.CentroPropuesto());
                Point gp = P(g);
                dc.DrawLine(AsaPluma, c0 + (gp - c0) * 0.55, gp);
                dc.DrawEllipse(AsaSuave, AsaPluma, gp, 5.5, 5.5);
            }

            // Rotated footings, and footings with no rectangle or not resizable, get no side
            // handles or size labels.
            if (zapata.TieneGiro) return;

            List<Pt2> rect = RectanguloZapata(zapata);
            if (rect == null || !_vm.ZapataRedimensionable) return;

            for (int k = 0; k < 4; k++)
            {
                Point m = P(MedioLadoZapata(rect, k));
                dc.DrawRectangle(Brushes.White, AsaPluma, new Rect(m.X - 4.5, m.Y - 4.5, 9, 9));
            }

            // The length label sits on edge 0–1 pushed along −DirShort, and the width label on
            // edge 1–2 pushed along DirLong. Both show the view model's centimetre values.
            DibujarCota(dc, Medio(rect[0], rect[1]), -zapata.Data.DirShort,
                Fmt(_vm.LargoZapataCm), TipoCota.LargoZapata, 0);
            DibujarCota(dc, Medio(rect[1], rect[2]), zapata.Data.DirLong,
                Fmt(_vm.AnchoZapataCm), TipoCota.AnchoZapata, 1);
        }

        private void DibujarVentana(DrawingContext dc)
        {
            Rect r = new Rect(_inicio, _ventanaFin);
            // A drag to the left is a crossing window, shown green and dashed. A drag to the right
            // is an enclosing window, shown blue and solid.
            bool cruce = _ventanaFin.X < _inicio.X;
            dc.DrawRectangle(cruce ? CruceRelleno : VentanaRelleno,
                cruce ? CruceBorde : VentanaBorde, r);
        }

        /// <summary>
        /// Giratorio al estilo de un software de CAD. El valor exacto entra escribiendo:
        /// ese es el modo preciso (grados), el giratorio es el rápido.
        /// </summary>
        private void DibujarGiro(DrawingContext dc)
        {
            Point pivote = P(_giroPivote);
            // Both arms are 58 px long. The dashed arm marks the reference angle, or the item's
            // own angle before a reference exists. The solid arm shows reference plus delta.
            double aBase = _giroRef ?? _giroAnguloBase;
            Point mano0 = pivote + Direccion(aBase) * 58;
            Point mano1 = pivote + Direccion(aBase + _giroDelta) * 58;

            dc.DrawLine(GiroGuia, pivote, mano0);
            dc.DrawLine(GiroPluma, pivote, mano1);
            dc.DrawEllipse(Brushes.White, GiroPluma, pivote, 3, 3);

            if (Math.Abs(_giroDelta) > 1e-6)
            {
                var arco = new StreamGeometry();
                using (StreamGeometryContext ctx = arco.Open())
                {
                    ctx.BeginFigure(pivote + Direccion(aBase) * 34.8, false, false);
                    // The arc has a 34.8 px radius. The large-arc flag is set past 180°, and a
                    // positive delta sweeps counterclockwise on screen.
                    ctx.ArcTo(pivote + Direccion(aBase + _giroDelta) * 34.8, new Size(34.8, 34.8), 0,
                        Math.Abs(_giroDelta) > Math.PI, _giroDelta > 0 ? System.Windows.Media.SweepDirection.Counterclockwise : System.Windows.Media.SweepDirection.Clockwise, true, false);
                }
                arco.Freeze();
                dc.DrawGeometry(null, GiroPluma, arco);
            }

            // Typed text is shown with a caret mark. Otherwise the delta is shown in signed
            // degrees with at most one decimal, so 0.5236 rad reads "+30°" and zero reads "0°".
            string texto = _giroTexto.Length > 0
                ? _giroTexto + "°▏"
                : (_giroDelta / Grado).ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture) + "°";
            FormattedText ft = Texto(texto, 11, CotaTexto, true);
            Point f0 = mano1 + Direccion(aBase + _giroDelta) * 14;
            var caja = new Rect(f0.X - ft.Width / 2 - 4, f0.Y - ft.Height / 2 - 1, ft.Width + 8, ft.Height + 2);
            dc.DrawRoundedRectangle(CotaFondo, CotaBorde, caja, 3, 3);
            dc.DrawText(ft, new Point(caja.X + 4, caja.Y + 1));
        }

        /// <summary>
        /// World angle to a screen unit vector. The sine is negated because screen Y points down.
        /// </summary>
        private static Vector Direccion(double anguloMundo) => new Vector(Math.Cos(anguloMundo), -Math.Sin(anguloMundo));

        private void DibujarCota(DrawingContext dc, Pt2 mundo, Pt2 afuera, string texto, TipoCota tipo, int indice)
        {
            Point centro = P(mundo);
            // The world outward direction is flipped into screen space and the label is moved 14
            // px along it. A zero vector leaves it on the anchor.
            Vector dir = new Vector(afuera.X, -afuera.Y);
            if (dir.Length > 1e-9) { dir.Normalize(); centro += dir * 14; }

            FormattedText ft = Texto(texto, 10, CotaTexto, true);
            var caja = new Rect(centro.X - ft.Width / 2 - 4, centro.Y - ft.Height / 2 - 1,
                ft.Width + 8, ft.Height + 2);
            dc.DrawRoundedRectangle(CotaFondo, CotaBorde, caja, 3, 3);
            dc.DrawText(ft, new Point(caja.X + 4, caja.Y + 1));
            // Records the padded box in screen coordinates with its type and index, for
            // double-click editing and the I-beam cursor.
            _cotas.Add(new Cota { Tipo = tipo, Indice = indice, Zona = caja });
        }

        private void Poligono(DrawingContext dc, Brush relleno, Pen borde, IReadOnlyList<Pt2> puntos)
        {
            // Fewer than two points draws nothing. The figure is always closed, and it is filled
            // only when a brush is given.
            if (puntos.Count < 2) return;
            var geom = new StreamGeometry();
            using (StreamGeometryContext ctx = geom.Open())
            {
                ctx.BeginFigure(P(puntos[0]), relleno != null, true);
                ctx.PolyLineTo(puntos.Skip(1).Select(P).ToList(), true, true);
            }
            geom.Freeze();
            dc.DrawGeometry(relleno, borde, geom);
        }

        // ------------------------------------------------------------- mouse / teclado

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            CerrarEditor(true);
            Point p = e.GetPosition(this);
            // Each notch zooms by 1.15 about the cursor, so the world point under it stays put.
            _vista.ZoomAt(new Pt2(p.X, p.Y), e.Delta > 0 ? 1.15 : 1 / 1.15);
            e.Handled = true;
            // During rotation the pivot's screen distance changes with zoom, so the angle is
            // recomputed at once.
            if (_arrastre == Arrastre.Girar) ActualizarGiro(p);
            InvalidateVisual();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus here is what lets the canvas shortcuts receive keys after a click.
            Focus();
            if (_vm == null) return;

            Point p = e.GetPosition(this);

            // While rotating, a left press arms confirmation on release. Any other button cancels
            // the rotation and restores the items.
            if (_arrastre == Arrastre.Girar)
            {
                if (e.ChangedButton == MouseButton.Left) _giroBotonAbajo = true; else CancelarArrastre();
                e.Handled = true;
                return;
            }

            // Middle and right buttons always pan, whatever lies under the pointer.
            if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Right)
            {
                CerrarEditor(true);
                Empezar(Arrastre.Pan, p);
                e.Handled = true;
                return;
            }
            if (e.ChangedButton != MouseButton.Left) return;

            CerrarEditor(true);
            // A second click of a double-click takes the double-click path only. It does not start
            // a new drag.
            if (e.ClickCount == 2) { DobleClic(p); }
            else
            {
                _recienColocada = null;
                // While the view model is busy, a single click does nothing.
                if (_vm.IsColumnMode && !_vm.IsBusy) ClicColumna(p);
                else if (!_vm.IsBusy) ClicZapata(p);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Modifiers are read live from the keyboard rather than from the event.
        /// </summary>
        private static bool Ctrl => (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        private static bool Shift => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        /// <summary>
        /// Checks run in priority order: Shift window, handle of the single selection, column under
        /// the pointer, the valid proposal, then an empty-area window.
        /// </summary>
        private void ClicColumna(Point p)
        {
            // Shift arma la ventana aditiva ANTES de mirar si hay algo bajo el ratón:
            // si no, una ventana que empieza encima de una columna sería un arrastre
            // de esa columna.
            if (Shift) { EmpezarVentana(p, true); return; }

            // Las asas de la columna seleccionada tienen prioridad.
            if (_vm.Seleccion.Count == 1 && _vm.Seleccionada is { } sel && AsaEn(sel, p) is { } asa)
            {
                // The rotation handle starts the modal rotation. Every other handle starts an edit
                // drag on a copy of the selection.
                if (asa.Tipo == TipoAsa.Giro) { EmpezarGiroColumnas(p, false); return; }

                _columna = sel;
                _original = sel.Copia();
                _indice = asa.Indice;
                Empezar(asa.Tipo switch
                {
                    TipoAsa.Lado => Arrastre.Lado,
                    TipoAsa.Radio => Arrastre.Radio,
                    TipoAsa.Insertar => Arrastre.Insertar,
                    _ => Arrastre.Vertice
                }, p);
                return;
            }

            Pt2 mundo = M(p);
            ColumnaDiseno tocada = ColumnaEn(mundo);

            if (tocada != null)
            {
                // Ctrl toggles membership without starting a drag.
                if (Ctrl) { _vm.AlternarSeleccion(tocada); return; }
                // Clicking a column that is already selected keeps the whole selection, so the
                // group drags together.
                if (!_vm.EstaSeleccionada(tocada)) _vm.Seleccionar(tocada);

                _columna = tocada;
                _original = tocada.Copia();
                _origenes = _vm.Seleccion.ToDictionary(c => c.Id, c => c.Centro);
                Empezar(Arrastre.Mover, p);
                return;
            }

            FootingItemViewModel destino = ZapataEn(mundo);

            // Clic sobre la sugerida: se agrega y empieza a arrastrarse.
            if (!Ctrl && destino != null && _propuesta != null && _propuestaValida
                && _propuesta.ZapataId == destino.Id)
            {
                // The proposal becomes a real column through Agregar and moves straight into a
                // single-column drag. No new proposal is shown until the next hover.
                ColumnaDiseno prenda = _propuesta;
                _propuesta = null;
                _vm.Agregar(destino, prenda);
                _recienColocada = prenda;
                _columna = prenda;
                _original = prenda.Copia();
                _origenes = new Dictionary<Guid, Pt2> { [prenda.Id] = prenda.Centro };
                Empezar(Arrastre.Mover, p);
                _yaGuardado = true;      // lo hizo Agregar
                return;
            }

            // Clic en vacío: ventana de selección.
            EmpezarVentana(p, Ctrl);
        }

        /// <summary>
        /// Checks run in priority order: rotation handle, side handle of the footing being edited,
        /// footing under the pointer, then a window.
        /// </summary>
        private void ClicZapata(Point p)
        {
            // El asa de giro de la zapata en edición gira sin tecla.
            if (_vm.EditingFooting != null && _vm.ZapatasSeleccionadas.Count == 1
                && (P(AsaGiroZapata(_vm.EditingFooting)) - p).Length <= TolPx)
            {
                EmpezarGiroZapatas(p, false);
                return;
            }

            FootingItemViewModel edit = _vm.EditingFooting;
            if (edit != null && !edit.TieneGiro && _vm.ZapataRedimensionable
                && LadoZapataEn(edit, p) is var cual && cual >= 0)
            {
                _indice = cual;
                Empezar(Arrastre.LadoZapata, p);
                return;
            }

            // Shift skips footing hit-testing so a window can start on top of a footing. Ctrl or
            // Shift makes that window additive.
            FootingItemViewModel tocada = !Shift ? ZapataEn(M(p)) : null;
            if (tocada != null) _vm.SeleccionarZapata(tocada, Ctrl);
            else EmpezarVentana(p, Ctrl || Shift);
        }

        private void DobleClic(Point p)
        {
            // Where labels overlap, the last one drawn wins.
            if (_cotas.LastOrDefault(c => c.Zona.Contains(p)) is { } cota) { AbrirEditor(cota); return; }
            if (!_vm.IsColumnMode || _vm.IsBusy) return;

            Pt2 mundo = M(p);

            // Doble clic sobre la recién colocada: se centra en su zapata.
            if (_recienColocada != null && ColumnaEn(mundo) == _recienColocada)
            {
                _vm.CentrarEnZapata(_recienColocada);
                _recienColocada = null;
                return;
            }

            // Vértices: doble clic sobre uno borra ESE vértice (si quedan por lo menos 3);
            // y sobre una arista abre un vértice EN ESE SITIO.
            if (_vm.Seleccion.Count == 1 && _vm.Seleccionada is { } defsel)
            {
                Pt2 dentro = defsel.ALocal(mundo);

                // Vertex removal is tried before edge insertion, so a double-click on a corner of
                // an irregular column removes it. Removal needs more than three vertices to
                // remain.
                if (defsel.Forma == FormaColumna.Irregular && VerticeEn(defsel, p) is var apuntado && apuntado >= 0
                    && defsel.Perfil.Count > 3)
                {
                    ColumnaDiseno copia = defsel.Copia();
                    copia.Perfil.RemoveAt(apuntado);
                    AplicarDeUnaVez(defsel, copia);
                    return;
                }

                if (defsel.Forma != FormaColumna.Circular && LadoEn(defsel, p) is var lado && lado >= 0)
                {
                    ColumnaDiseno copia = defsel.Copia();
                    // Pasa a irregular para admitir el vértice nuevo.
                    copia.HacerIrregular();
                    // The new vertex goes after the edge's start vertex, at the clicked local
                    // point rounded to 1 cm.
                    copia.Perfil.Insert(lado + 1, Redondear(dentro));
                    AplicarDeUnaVez(defsel, copia);
                    return;
                }
            }

            // Doble clic en una zapata fuera de las columnas: agrega una columna centrada.
            if (ColumnaEn(mundo) == null && ZapataEn(mundo) is { } zapata
                && _vm.Centrada(zapata) is { } copiada)
                _vm.Agregar(zapata, copiada);
        }

        /// <summary>Aplica un cambio de una vez: si no es válido, se descarta.</summary>
        private void AplicarDeUnaVez(ColumnaDiseno columna, ColumnaDiseno cambio)
        {
            // A whole undo step is opened and then closed, so a rejected geometry leaves nothing
            // behind.
            _vm.IniciarCambio();
            if (_vm.ProbarGeometria(columna, cambio)) _vm.TerminarCambio(columna);
            else _vm.CancelarCambio();
        }

        private void Empezar(Arrastre tipo, Point p)
        {
            _arrastre = tipo;
            _inicio = p;
            _inicioMundo = M(p);
            _movido = false;
            // Capturing the mouse keeps moves and the release coming even when the pointer leaves
            // the canvas.
            CaptureMouse();
        }

        private void EmpezarVentana(Point p, bool aditiva)
        {
            _ventanaAditiva = aditiva;
            _ventanaFin = p;
            Empezar(Arrastre.Ventana, p);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_vm == null) return;

            Point p = e.GetPosition(this);

            switch (_arrastre)
            {
                case Arrastre.Nada:
                    Sobrevolar(p);
                    break;

                case Arrastre.Girar:
                    ActualizarGiro(p);
                    break;

                case Arrastre.Ventana:
                    _ventanaFin = p;
                    // A window counts as dragged after 3 px. TerminarVentana treats anything
                    // smaller as a click.
                    if ((p - _inicio).Length >= 3) _movido = true;
                    InvalidateVisual();
                    break;

                default:
                    // Other gestures ignore the first 3 px. The first real move opens the change,
                    // except for panning, footing sides and a column Agregar already recorded.
                    if (!_movido && (p - _inicio).Length < 3) return;
                    if (!_movido
                        && _arrastre != Arrastre.Pan
                        && _arrastre != Arrastre.LadoZapata
                        && !_yaGuardado)
                        _vm.IniciarCambio();
                    _movido = true;
                    Arrastrar(p);
                    break;
            }
        }

        private void Arrastrar(Point p)
        {
            Pt2 mundo = M(p);

            switch (_arrastre)
            {
                case Arrastre.Pan:
                    // Pans by the step since the last move, then makes this point the new base.
                    _vista.Pan(p.X - _inicio.X, p.Y - _inicio.Y);
                    _inicio = p;
                    InvalidateVisual();
                    break;

                case Arrastre.Mover:
                    MoverArrastrando(mundo);
                    break;

                case Arrastre.Lado:
                    // The side follows the snapped pointer. ProbarGeometria decides whether the
                    // view model takes the new shape, and its result is not needed here.
                    _vm.ProbarGeometria(_columna, CambioLado(Imantar(mundo, _columna, out _)));
                    break;

                case Arrastre.Insertar:
                case Arrastre.Vertice:
                    // On the first move only, the midpoint handle inserts a real vertex into
                    // _original after edge _indice. The gesture then becomes an ordinary vertex
                    // drag of that vertex.
                    if (_arrastre == Arrastre.Insertar)
                    {
                        // Inserta un vértice nuevo tras la arista y pasa a arrastrarlo.
                        _original.HacerIrregular();
                        _original.Perfil.Insert(_indice + 1, Redondear(_original.ALocal(mundo)));
                        _indice++;
                        _arrastre = Arrastre.Vertice;
                    }
                    ColumnaDiseno copia = _original.Copia();
                    copia.HacerIrregular();
                    Pt2 punto = Imantar(mundo, _columna, out bool imantado);
                    // A snapped point is kept exact, and a free point is rounded to 1 cm in local
                    // coordinates. Rectangles become irregular once a corner is dragged.
                    copia.Perfil[_indice] = imantado ? copia.ALocal(punto) : Redondear(copia.ALocal(punto));
                    _vm.ProbarGeometria(_columna, copia);
                    break;

                case Arrastre.Radio:
                    ColumnaDiseno copiaR = _original.Copia();
                    Pt2 punto2 = Imantar(mundo, _columna, out bool imantado2);
                    double r = copiaR.ALocal(punto2).Length;
                    // The radius is the pointer's distance from the centre, never below 5 cm, and
                    // rounded to 1 cm unless snapped.
                    copiaR.Radio = Math.Max(5 * UnCm, imantado2 ? r : RedondearCm(r));
                    _vm.ProbarGeometria(_columna, copiaR);
                    break;

                case Arrastre.LadoZapata:
                    FootingItemViewModel z = _vm.EditingFooting;
                    if (z == null) break;
                    FootingData d = z.Data;
                    Pt2 local = d.ToLocal(mundo);
                    // New size measured from the fixed opposite side. Side 0 is +X, 2 is −X, 1 is
                    // +Y and 3 is −Y, matching MedioLadoZapata.
                    double disponible = _indice switch
                    {
                        0 => local.X + d.LengthFt / 2,
                        2 => d.LengthFt / 2 - local.X,
                        1 => local.Y + d.WidthFt / 2,
                        _ => d.WidthFt / 2 - local.Y
                    };
                    // Rounded to 5 cm and never below 10 cm. With length 2 ft and the pointer at
                    // local X 0.9 ft on side 0, 1.9 ft ≈ 57.9 cm becomes 60 cm.
                    _vm.RedimensionarZapata(z, _indice, Math.Max(ImanPx * UnCm, Math.Round(disponible / (5 * UnCm)) * (5 * UnCm)));
                    break;
            }
        }

        private void MoverArrastrando(Pt2 mundo)
        {
            // The offset is always measured from the press point, so each move recomputes from the
            // start rather than stepping on.
            Pt2 delta = mundo - _inicioMundo;

            if (_vm.Seleccion.Count > 1)
            {
                // Varias: se mueven juntas a paso de 1 cm.
                if (_origenes == null) return;
                // Group moves snap the offset to 1 cm steps and apply it to each recorded centre.
                // They do not use the magnet.
                _vm.MoverSeleccion(new Pt2(RedondearCm(delta.X), RedondearCm(delta.Y)), _origenes);
                return;
            }

            // A single column is tried at its new centre. If any of its corners lands near a
            // target, it is shifted exactly by that correction. Otherwise its centre is rounded to
            // the absolute 1 cm grid.
            var npc = _original.Centro + delta;
            ColumnaDiseno probador = _original.Copia();
            probador.Centro = npc;
            Pt2? corrector = ImantarContorno(probador, _columna);
            _vm.Mover(_columna, corrector.HasValue ? npc + corrector.Value : Redondear(npc));
        }

        /// <summary>Copia de la original con el lado arrastrado hasta el punto, a paso de 1 cm.</summary>
        private ColumnaDiseno CambioLado(Pt2 mundo)
        {
            ColumnaDiseno respaldo = _original;
            ColumnaDiseno copia = respaldo.Copia();
            Pt2 local = respaldo.ALocal(mundo);
            double minimo = 5 * UnCm;

            // Index 1 is the +X local side, 3 the −X side, 2 the +Y side, and anything else the −Y
            // side. The opposite side stays fixed, and the centre moves half the change. With B =
            // 40 cm and the pointer at local X = 30 cm, B becomes 50 cm and the centre moves +5
            // cm.
            switch (_indice)
            {
                case 1:
                    // The 5 cm minimum is applied before rounding to whole centimetres.
                    double b = RedondearCm(Math.Max(minimo, local.X + respaldo.B / 2));
                    copia.B = b;
                    copia.Centro = respaldo.AMundo(new Pt2((b - respaldo.B) / 2, 0));
                    return copia;
                case 3:
                    double ancho = RedondearCm(Math.Max(minimo, respaldo.B / 2 - local.X));
                    copia.B = ancho;
                    copia.Centro = respaldo.AMundo(new Pt2(-(ancho - respaldo.B) / 2, 0));
                    return copia;
                case 2:
                    double h = RedondearCm(Math.Max(minimo, local.Y + respaldo.H / 2));
                    copia.H = h;
                    copia.Centro = respaldo.AMundo(new Pt2(0, (h - respaldo.H) / 2));
                    return copia;
                default:
                    double peralte = RedondearCm(Math.Max(minimo, respaldo.H / 2 - local.Y));
                    copia.H = peralte;
                    copia.Centro = respaldo.AMundo(new Pt2(0, -(peralte - respaldo.H) / 2));
                    return copia;
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (_arrastre == Arrastre.Nada) return;

            // While rotating, only the left release of an armed press confirms. Other releases
            // keep the rotation and the capture.
            if (_arrastre == Arrastre.Girar)
            {
                if (e.ChangedButton == MouseButton.Left && _giroBotonAbajo) ConfirmarGiro();
                return;
            }

            // The gesture kind is saved before the state is reset, so the right commit can be
            // chosen afterwards.
            Arrastre termino = _arrastre;
            _arrastre = Arrastre.Nada;
            ReleaseMouseCapture();
            _iman = null;

            if (termino == Arrastre.Ventana) { TerminarVentana(); }
            else if (_movido && _columna != null
                     && termino is Arrastre.Lado or Arrastre.Vertice or Arrastre.Radio or Arrastre.Insertar)
                _vm?.TerminarCambio(_columna);
            else if (_movido && termino == Arrastre.Mover)
                _vm?.TerminarMovimiento();

            _columna = null;
            _original = null;
            _origenes = null;
            _yaGuardado = false;
            // Refreshes the cursor and proposal for wherever the pointer now is.
            Sobrevolar(e.GetPosition(this));
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture lost without a release (e.g. the window is deactivated mid-drag) cancels the
            // gesture, as Escape does.
            if (_arrastre != Arrastre.Nada) CancelarArrastre();
        }

        private void TerminarVentana()
        {
            var r = new Rect(_inicio, _ventanaFin);

            // A click, or a box under 3 px both ways, clears the selection, unless the window was
            // additive.
            if (!_movido || (r.Width < 3 && r.Height < 3))
            {
                // Con Ctrl/Shift un clic suelto no deselecciona.
                if (_ventanaAditiva) return;
                if (_vm.IsColumnMode) _vm.Seleccionar(null);
                else _vm.SeleccionarZapata(null, false);
                return;
            }

            // De derecha a izquierda cruza; de izquierda a derecha encierra entera.
            bool cruce = _ventanaFin.X < _inicio.X;

            if (_vm.IsColumnMode)
            {
                // The test runs on screen-space outlines, so the rectangle and the polygons share
                // one coordinate system.
                List<ColumnaDiseno> adentro = _vm.Footings
                    .SelectMany(z => z.Columnas)
                    .Where(c => Toca(r, c.ContornoMundo().Select(P).ToList(), cruce))
                    .ToList();
                _vm.SeleccionarVarias(adentro, _ventanaAditiva);
            }
            else
            {
                List<FootingItemViewModel> adentro = _vm.Footings
                    .Where(z => Toca(r, z.Data.Outline.Vertices.Select(P).ToList(), cruce))
                    .ToList();
                _vm.SeleccionarZapatas(adentro, _ventanaAditiva);
            }
        }

        /// <summary>
        /// An enclosing window needs every vertex inside. A crossing window needs one vertex
        /// inside, a rectangle corner inside the polygon, or an edge that crosses one of the
        /// rectangle's sides.
        /// </summary>
        private static bool Toca(Rect rect, List<Point> poligono, bool cruce)
        {
            if (poligono.Count == 0) return false;
            if (!cruce) return poligono.All(rect.Contains);

            // Cruce: alcanza con tocarla, como en CAD.
            if (poligono.Any(rect.Contains)) return true;

            var rc = new[] { rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft };
            var mundo = poligono.Select(q => new Pt2(q.X, q.Y)).ToList();

            if (rc.Any(q => PlantaColumnas.Dentro(mundo, new Pt2(q.X, q.Y)))) return true;

            for (int k = 0; k < poligono.Count; k++)
            {
                var a = new Pt2(poligono[k].X, poligono[k].Y);
                var b = new Pt2(poligono[(k + 1) % poligono.Count].X, poligono[(k + 1) % poligono.Count].Y);
                for (int j = 0; j < 4; j++)
                    if (Poly2.SegmentsProperlyCross(a, b, new Pt2(rc[j].X, rc[j].Y), new Pt2(rc[(j + 1) % 4].X, rc[(j + 1) % 4].Y)))
                        return true;
            }
            return false;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Hover state survives leaving the canvas mid-drag, because captured moves keep
            // updating it.
            if (_arrastre != Arrastre.Nada) return;
            _zapataHover = null;
            _propuesta = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Sobrevuelo: elige el cursor según lo que hay bajo el puntero y, en modo
        /// columnas, calcula la propuesta sobre la zapata y si sería válida.
        /// </summary>
        private void Sobrevolar(Point p)
        {
            Pt2 mundo = M(p);
            _zapataHover = ZapataEn(mundo);
            _propuesta = null;

            Cursor cursor = Cursors.Arrow;

            // Cursor priority in column mode: handle, then label, then column, then a proposal
            // over a footing. The cursor is a cross when the proposal fits and a no-entry sign
            // when it does not.
            if (_vm.IsColumnMode)
            {
                if (_vm.Seleccion.Count == 1 && _vm.Seleccionada is { } sel && AsaEn(sel, p) is { } asa)
                    cursor = asa.Tipo switch
                    {
                        TipoAsa.Lado => Cursors.SizeAll,
                        TipoAsa.Giro => Cursors.Hand,
                        _ => Cursors.Hand
                    };
                else if (_cotas.Any(c => c.Zona.Contains(p))) cursor = Cursors.IBeam;
                else if (ColumnaEn(mundo) != null) cursor = Cursors.SizeAll;
                else if (_zapataHover != null && !_vm.IsBusy)
                {
                    _propuesta = _vm.Propuesta(_zapataHover, mundo);
                    _propuestaValida = _propuesta != null && _vm.EsValida(_zapataHover, _propuesta);
                    cursor = _propuestaValida ? Cursors.Cross : Cursors.No;
                }
            }
            else
            {
                // In footing mode the same order is rotation handle, side handle, label, then
                // footing.
                if (_vm.EditingFooting != null && _vm.ZapatasSeleccionadas.Count == 1
                    && (P(AsaGiroZapata(_vm.EditingFooting)) - p).Length <= TolPx)
                    cursor = Cursors.Hand;
                else if (_vm.EditingFooting != null && !_vm.EditingFooting.TieneGiro && _vm.ZapataRedimensionable
                         && LadoZapataEn(_vm.EditingFooting, p) >= 0)
                    cursor = Cursors.SizeAll;
                else if (_cotas.Any(c => c.Zona.Contains(p))) cursor = Cursors.IBeam;
                else if (_zapataHover != null) cursor = Cursors.Hand;
            }

            Cursor = cursor;
            InvalidateVisual();
        }

        /// <summary>Atajos al estilo CAD, validados por detrás: una orden que no vale no se aplica.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys typed into the editor must not also trigger canvas shortcuts.
            if (_vm == null || _editorCaja.IsKeyboardFocusWithin) return;

            // During rotation every key goes to the angle entry and is marked handled.
            if (_arrastre == Arrastre.Girar)
            {
                TeclaDeGiro(e.Key);
                e.Handled = true;
                return;
            }

            bool ctrl = Ctrl, shift = Shift;

            switch (e.Key)
            {
                // R rotates around the pointer's start position, and when nothing is selected it
                // selects the item under the pointer first.
                case Key.R when !ctrl:
                    if (_vm.IsColumnMode) EmpezarGiroColumnas(Mouse.GetPosition(this), true);
                    else EmpezarGiroZapatas(Mouse.GetPosition(this), true);
                    break;

                case Key.Space:
                    if (_vm.IsColumnMode) _vm.Girar90();
                    else GirarZapatas90();
                    Sobrevolar(Mouse.GetPosition(this));
                    break;

                case Key.Delete or Key.Back when _vm.IsColumnMode:
                    _vm.Borrar();
                    break;

                case Key.Left or Key.Up or Key.Right or Key.Down when _vm.IsColumnMode && _vm.HaySeleccion:
                    MoverConFlechas(e.Key, shift);
                    break;

                case Key.Z when ctrl:
                    _vm.Deshacer();
                    break;

                case Key.A when ctrl:
                    _vm.SeleccionarTodo();
                    break;

                case Key.F when !ctrl:
                    Ajustar();
                    break;

                case Key.Escape:
                    if (_arrastre != Arrastre.Nada) CancelarArrastre();
                    else if (_vm.IsColumnMode) _vm.Seleccionar(null);
                    else _vm.SeleccionarZapata(null, false);
                    break;

                default:
                    // Keys not listed are left unhandled so they can bubble.
                    return;
            }
            e.Handled = true;
        }

        private void MoverConFlechas(Key tecla, bool shift)
        {
            // Up is +Y in world coordinates, which is up on screen.
            double paso = (shift ? 10 : 1) * UnCm;           // 10 cm, o 1 cm fino
            Pt2 delta = tecla switch
            {
                Key.Left => new Pt2(-paso, 0),
                Key.Right => new Pt2(paso, 0),
                Key.Up => new Pt2(0, paso),
                _ => new Pt2(0, -paso)
            };

            // Each key press is its own undo step, and a rejected move is cancelled.
            _vm.IniciarCambio();
            bool movio = _vm.Seleccion.Count == 1
                ? _vm.Mover(_vm.Seleccion[0], _vm.Seleccion[0].Centro + delta)
                : _vm.MoverSeleccion(delta, _vm.Seleccion.ToDictionary(c => c.Id, c => c.Centro));

            if (movio) _vm.TerminarMovimiento(); else _vm.CancelarCambio();
        }

        // -------------------------------------------------------------- giro

        /// <summary>R o asa de giro: gira las columnas seleccionadas alrededor de su centro.</summary>
        private void EmpezarGiroColumnas(Point raton, bool porTecla)
        {
            // With nothing selected, the column under the pointer is selected.
            if (_vm.Seleccion.Count == 0 && ColumnaEn(M(raton)) is { } tocada) _vm.Seleccionar(tocada);
            if (_vm.Seleccion.Count == 0 || _vm.IsBusy) return;

            // El pivote es el centro de la figura que forman las elegidas (el de una,
            // si hay solo una).
            List<Pt2> pts = _vm.Seleccion.SelectMany(c => c.ContornoMundo()).ToList();
            // Two columns spanning x 0–3 ft and y 0–1 ft rotate about (1.5, 0.5), the centre of
            // their combined bounding box.
            _giroPivote = _vm.Seleccion.Count == 1
                ? _vm.Seleccion[0].Centro
                : new Pt2((pts.Min(q => q.X) + pts.Max(q => q.X)) / 2, (pts.Min(q => q.Y) + pts.Max(q => q.Y)) / 2);

            ColumnaDiseno principal = _vm.Seleccionada ?? _vm.Seleccion[0];
            _giroAnguloBase = principal.AnguloRad;
            _giroEjes = _vm.Footings
                .Where(z => _vm.Seleccion.Any(c => c.ZapataId == z.Id))
                .Select(z => z.Data.DirLong.Angle).ToList();
            // Copies are taken and IniciarCambio is called before the first update, so Escape can
            // restore the originals.
            _giroOriginales = _vm.Seleccion.ToDictionary(c => c.Id, c => c.Copia());
            _giroZapatas = false;

            _vm.IniciarCambio();
            EmpezarGiro(raton, porTecla);
        }

        /// <summary>R o asa de giro con zapatas seleccionadas: las gira alrededor de su centro.</summary>
        private void EmpezarGiroZapatas(Point raton, bool porTecla)
        {
            if (_vm.ZapatasSeleccionadas.Count == 0 && ZapataEn(M(raton)) is { } tocada)
                _vm.SeleccionarZapata(tocada, false);
            if (_vm.ZapatasSeleccionadas.Count == 0 || _vm.IsBusy) return;

            IReadOnlyList<FootingItemViewModel> zapatas = _vm.ZapatasSeleccionadas;
            List<Pt2> pts = zapatas.SelectMany(z => z.Data.Outline.Vertices).ToList();
            // With several footings, the pivot is the centre of the bounding box of their current
            // outlines, not of the proposed outlines.
            _giroPivote = zapatas.Count == 1 ? zapatas[0].CentroPropuesto()
                : new Pt2((pts.Min(q => q.X) + pts.Max(q => q.X)) / 2, (pts.Min(q => q.Y) + pts.Max(q => q.Y)) / 2);
            // Ángulo base: el de la zapata en edición, o el de la primera.
            _giroAnguloBase = (_vm.EditingFooting ?? zapatas[0]).AnguloRad;
            // Footing rotation has no axes to snap to.
            _giroEjes = new List<double>();
            _giroIniciales = zapatas.ToDictionary(z => z.Id, z => z.GiroPendienteRad);
            _giroZapatas = true;

            _vm.IniciarGiroZapatas();
            EmpezarGiro(raton, porTecla);
        }

        private void EmpezarGiro(Point raton, bool porTecla)
        {
            _arrastre = Arrastre.Girar;
            _giroDelta = 0;
            _giroTexto = string.Empty;
            _giroBotonAbajo = !porTecla;
            Pt2 v = M(raton) - _giroPivote;
            // The reference is taken at once if the pointer is at least 10 px from the pivot.
            // Otherwise it waits for the first move far enough out.
            _giroRef = _vista.LengthToScreen(v.Length) >= ImanPx ? v.Angle : (double?)null;
            _inicio = raton;
            CaptureMouse();
            InvalidateVisual();
        }

        private void ActualizarGiro(Point p)
        {
            Pt2 v = M(p) - _giroPivote;
            // Muy cerca del pivote el ángulo es inestable: se espera a alejarse.
            if (_vista.LengthToScreen(v.Length) < ImanPx) return;

            if (_giroRef == null)
            {
                _giroRef = v.Angle;
                InvalidateVisual();
                return;
            }
            // Once digits have been typed, pointer motion no longer changes the angle.
            if (_giroTexto.Length > 0) return;

            // The raw sweep is normalised, then GiroImantado may pull it to a snapped angle. Shift
            // is passed through to it.
            double receta = ColocacionEnZapata.Normalizar(v.Angle - _giroRef.Value);
            _giroDelta = ColocacionEnZapata.GiroImantado(_giroAnguloBase, receta, _giroEjes, Shift);
            AplicarGiro();
        }

        private void AplicarGiro()
        {
            // Both paths rotate from the state saved at the start by the whole delta.
            if (_giroZapatas) _vm.GirarZapatas(_giroDelta, _giroIniciales);
            else _vm.GirarSeleccion(_giroDelta, _giroOriginales);
            InvalidateVisual();
        }

        private void TeclaDeGiro(Key tecla)
        {
            switch (tecla)
            {
                // Space adds 90° and drops typed text. Backspace trims one character, minus
                // toggles a leading sign, the decimal keys add a single point, and digits from
                // either row append. Other keys are ignored.
                case Key.Escape: CancelarArrastre(); return;
                case Key.Enter: ConfirmarGiro(); return;
                case Key.Space:
                    _giroTexto = string.Empty;
                    _giroDelta = ColocacionEnZapata.Normalizar(_giroDelta + Math.PI / 2);
                    AplicarGiro();
                    return;
                case Key.Back:
                    if (_giroTexto.Length > 0) _giroTexto = _giroTexto.Substring(0, _giroTexto.Length - 1);
                    break;
                case Key.Subtract or Key.OemMinus:
                    _giroTexto = _giroTexto.StartsWith("-", StringComparison.Ordinal) ? _giroTexto.Substring(1) : "-" + _giroTexto;
                    break;
                case Key.Decimal or Key.OemComma or Key.OemPeriod:
                    if (!_giroTexto.Contains('.')) _giroTexto += ".";
                    break;
                default:
                    int digito = tecla is >= Key.D0 and <= Key.D9 ? tecla - Key.D0
                        : tecla is >= Key.NumPad0 and <= Key.NumPad9 ? tecla - Key.NumPad0 : -1;
                    if (digito < 0) return;
                    _giroTexto += digito.ToString(CultureInfo.InvariantCulture);
                    break;
            }

            // Only text that parses changes the angle. "-" alone just redraws, and "-12.5" sets
            // −12.5°. After the text is erased, the last angle stays until the mouse moves again.
            if (double.TryParse(_giroTexto, NumberStyles.Float, CultureInfo.InvariantCulture, out double g))
            {
                _giroDelta = g * Grado;
                AplicarGiro();
            }
            else InvalidateVisual();
        }

        private void ConfirmarGiro()
        {
            _arrastre = Arrastre.Nada;
            ReleaseMouseCapture();
            // Closes the undo step opened at the start of the rotation.
            if (_giroZapatas) _vm?.TerminarGiroZapatas(); else _vm?.TerminarGiro();
            _giroTexto = string.Empty;
            _giroBotonAbajo = false;
            Sobrevolar(Mouse.GetPosition(this));
        }

        private void GirarZapatas90()
        {
            // One closed undo step that adds 90° to each selected footing's pending rotation.
            if (_vm.ZapatasSeleccionadas.Count == 0) return;
            _vm.IniciarGiroZapatas();
            _vm.GirarZapatas(Math.PI / 2, _vm.ZapatasSeleccionadas.ToDictionary(z => z.Id, z => z.GiroPendienteRad));
            _vm.TerminarGiroZapatas();
        }

        private void CancelarArrastre()
        {
            // A change needs cancelling after any rotation, after moved drags other than pan,
            // footing sides or windows, and after a moved drag of a just-added column.
            bool reano = _arrastre == Arrastre.Girar
                || (_movido && (_arrastre is not (Arrastre.Pan or Arrastre.LadoZapata or Arrastre.Ventana) || _yaGuardado));
            _arrastre = Arrastre.Nada;
            ReleaseMouseCapture();
            if (reano) _vm?.CancelarCambio();
            _columna = null;
            _original = null;
            _origenes = null;
            _yaGuardado = false;
            _giroTexto = string.Empty;
            _iman = null;
            InvalidateVisual();
        }

        // ----------------------------------------------------------- imán

        /// <summary>
        /// Imán de punto (estilo AutoCAD): gana el vértice MÁS CERCANO al puntero dentro
        /// de un radio FIJO en píxeles de pantalla; si no hay ninguno, el punto más
        /// cercano de una arista, con un radio algo menor.
        /// </summary>
        private Pt2 Imantar(Pt2 mundo, ColumnaDiseno excluir, out bool imantado)
        {
            // The snap radius is fixed in pixels and converted to feet. At 50 px/ft that is 0.2
            // ft.
            double radio = ImanPx / Math.Max(_vista.Scale, 1e-9);
            Pt2? mejor = null;
            double mejorD = radio;

            foreach (Pt2 objetivo in PuntosObjetivo(excluir))
            {
                double d = objetivo.DistanceTo(mundo);
                if (d < mejorD) { mejorD = d; mejor = objetivo; }
            }

            // Edges are tried only when no vertex is in range, using 80% of the radius.
            if (mejor == null)
            {
                mejorD = radio * 0.8;
                foreach ((Pt2 A, Pt2 B) in SegmentosObjetivo(excluir))
                {
                    Pt2 objetivo = MasCercano(A, B, mundo);
                    double d = objetivo.DistanceTo(mundo);
                    if (d < mejorD) { mejorD = d; mejor = objetivo; }
                }
            }

            _iman = mejor;
            imantado = mejor.HasValue;
            // Returns the target when snapped, and otherwise the input point unchanged.
            return mejor ?? mundo;
        }

        /// <summary>
        /// Imán de contorno: busca la corrección más chica que lleva ALGÚN vértice
        /// o esquina de la columna que se arrastra hasta un vértice/esquina del
        /// objetivo (zapata, columna vecina o muro); si no hay, hasta una arista.
        /// Los objetivos sólo aportan puntos: nunca se acomodan ni se mueven.
        /// </summary>
        private Pt2? ImantarContorno(ColumnaDiseno movida, ColumnaDiseno excluir)
        {
            double radio = ImanPx / Math.Max(_vista.Scale, 1e-9);
            List<Pt2> contorno = movida.ContornoMundo();
            Pt2? mejor = null;
            Pt2? iman = null;
            double mejorD = radio;

            // Every corner of the moved outline is tried against every target point. The closest
            // pair gives the correction, target minus corner.
            foreach (Pt2 punto in contorno)
                foreach (Pt2 objetivo in PuntosObjetivo(excluir))
                {
                    double d = objetivo.DistanceTo(punto);
                    if (d >= mejorD) continue;
                    mejorD = d;
                    mejor = objetivo - punto;
                    iman = objetivo;
                }

            if (mejor == null)
            {
                mejorD = radio * 0.8;
                List<(Pt2 A, Pt2 B)> segmentos = SegmentosObjetivo(excluir).ToList();
                foreach (Pt2 punto in contorno)
                    foreach ((Pt2 A, Pt2 B) in segmentos)
                    {
                        Pt2 objetivo = MasCercano(A, B, punto);
                        double d = objetivo.DistanceTo(punto);
                        if (d >= mejorD) continue;
                        mejorD = d;
                        mejor = objetivo - punto;
                        iman = objetivo;
                    }
            }

            _iman = iman;
            return mejor;
        }

        /// <summary>
        /// Puntos que pueden atraer la columna: vértices de zapatas, de columnas
        /// no seleccionadas y de muros visibles.
        /// </summary>
        private IEnumerable<Pt2> PuntosObjetivo(ColumnaDiseno excluir)
        {
            foreach (FootingItemViewModel zapata in _vm.Footings)
            {
                foreach (Pt2 v in zapata.Data.Outline.Vertices) yield return v;
                // The column being edited and all selected columns are left out, so a moving group
                // never snaps to itself.
                foreach (ColumnaDiseno c in zapata.Columnas.Where(c => c != excluir && !_vm.EstaSeleccionada(c)))
                    foreach (Pt2 v in c.ContornoMundo()) yield return v;
            }
            if (_vm.MostrarMuros && _vm.Muros != null)
                foreach (MuroPlanta muro in _vm.Muros)
                    foreach (List<Pt2> contorno in muro.Contornos)
                        foreach (Pt2 v in contorno) yield return v;
        }

        /// <summary>Aristas que pueden atraer la columna por un costado limpio.</summary>
        private IEnumerable<(Pt2 A, Pt2 B)> SegmentosObjetivo(ColumnaDiseno excluir)
        {
            foreach (FootingItemViewModel zapata in _vm.Footings)
            {
                foreach (Edge2 e in zapata.Data.Outline.Edges) yield return (e.A, e.B);
                foreach (ColumnaDiseno c in zapata.Columnas.Where(c => c != excluir && !_vm.EstaSeleccionada(c)))
                {
                    List<Pt2> contorno = c.ContornoMundo();
                    for (int i = 0; i < contorno.Count; i++)
                        yield return (contorno[i], contorno[(i + 1) % contorno.Count]);
                }
            }
            if (_vm.MostrarMuros && _vm.Muros != null)
                foreach (MuroPlanta muro in _vm.Muros)
                    foreach (List<Pt2> contorno in muro.Contornos)
                        for (int i = 0; i < contorno.Count; i++)
                            yield return (contorno[i], contorno[(i + 1) % contorno.Count]);
        }

        private static Pt2 MasCercano(Pt2 a, Pt2 b, Pt2 p)
        {
            Pt2 ab = b - a;
            double den = ab.Dot(ab);
            // A zero-length segment returns its start point.
            if (den < 1e-12) return a;
            // The projection is clamped to the segment. For a = (0,0), b = (2,0) and p = (3,1), t
            // = 1.5 clamps to 1, giving (2,0).
            double t = Math.Max(0, Math.Min(1, (p - a).Dot(ab) / den));
            return a + ab * t;
        }

        // ------------------------------------------------------- edición de medidas

        /// <summary>
        /// Doble clic sobre una cota: abre un cuadro de edición encima de ella,
        /// con el valor actual seleccionado.
        /// </summary>
        private void AbrirEditor(Cota cota)
        {
            double valor = cota.Tipo switch
            {
                TipoCota.Ancho => _vm.AnchoCm,
                TipoCota.Peralte => _vm.PeralteCm,
                TipoCota.Radio => _vm.RadioCm,
                TipoCota.Lado => cota.Indice < _vm.Lados.Count ? _vm.Lados[cota.Indice].LargoCm : 0,
                TipoCota.LargoZapata => _vm.LargoZapataCm,
                _ => _vm.AnchoZapataCm
            };

            // A label without a positive value, or a side index past the list, does not open the
            // editor.
            if (valor <= 0) return;

            _cotaEditada = cota;
            _editor.Text = Fmt(valor);
            // The shown text is kept, so closing the box untouched leaves the value unrounded.
            _editor.Tag = _editor.Text;
            _editorCaja.Visibility = Visibility.Visible;
            // Re-measure and re-arrange so ArrangeOverride moves the box over the label.
            InvalidateMeasure();
            InvalidateArrange();
            // Focus is posted at Input priority so it runs after the box has become visible.
            Dispatcher.BeginInvoke(new Action(() => { _editor.Focus(); _editor.SelectAll(); }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>Escape sale sin aplicar; se usa también al cerrar por otra razón.</summary>
        private void CerrarEditor(bool aplicar)
        {
            Cota cota = _cotaEditada;
            if (cota == null) return;
            // Cleared first, so re-entry from the focus change below returns at once.
            _cotaEditada = null;
            _editorCaja.Visibility = Visibility.Collapsed;

            // A comma is accepted as the decimal separator. Non-numeric, zero or negative entries
            // are dropped silently.
            if (aplicar && _vm != null && !Equals(_editor.Tag, _editor.Text)
                && double.TryParse(_editor.Text.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double valor) && valor > 0)
            {
                switch (cota.Tipo)
                {
                    case TipoCota.Ancho: _vm.AnchoCm = valor; break;
                    case TipoCota.Peralte: _vm.PeralteCm = valor; break;
                    case TipoCota.Radio: _vm.RadioCm = valor; break;
                    case TipoCota.Lado:
                        if (cota.Indice < _vm.Lados.Count) _vm.Lados[cota.Indice].LargoCm = valor;
                        break;
                    case TipoCota.LargoZapata: _vm.PonerMedidaZapata(true, valor); break;
                    case TipoCota.AnchoZapata: _vm.PonerMedidaZapata(false, valor); break;
                }
            }

            // El lienzo tiene que volver a tener el teclado, y el panel a refrescarse.
            Focus();
            InvalidateVisual();
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return _editorCaja;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Measured at its natural size, and the canvas reports its own size as usual.
            _editorCaja.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Rect zona = _cotaEditada?.Zona ?? Rect.Empty;
            Size ds = _editorCaja.DesiredSize;
            // Centred on the label's box, or placed at the origin while no label is being edited.
            Point donde = zona.IsEmpty ? new Point(0, 0)
                : new Point(zona.X + zona.Width / 2 - ds.Width / 2, zona.Y + zona.Height / 2 - ds.Height / 2);
            _editorCaja.Arrange(new Rect(donde, ds));
            return finalSize;
        }

        // --------------------------------------------------------- asas

        private Pt2 TopeColumna(ColumnaDiseno columna)
        {
            // Point on the local Y axis level with the highest vertex, so the stem rises from the
            // top of any shape.
            double arriba = columna.ContornoLocal().Max(q => q.Y);
            return columna.AMundo(new Pt2(0, arriba));
        }

        /// <summary>
        /// Offset 24 px beyond the top along EjeV, turned into feet so the gap stays constant on
        /// screen.
        /// </summary>
        private Pt2 AsaGiroColumna(ColumnaDiseno columna) =>
            TopeColumna(columna) + columna.EjeV * (DistGiroPx / Math.Max(_vista.Scale, 1e-9));

        private Pt2 AsaGiroZapata(FootingItemViewModel zapata)
        {
            Pt2 centro = zapata.CentroPropuesto();
            // The outward direction is perpendicular to the footing's angle, and the handle sits
            // 24 px past the farthest outline point in that direction.
            var salida = new Pt2(Math.Cos(zapata.AnguloRad), Math.Sin(zapata.AnguloRad)).PerpCcw();
            List<Pt2> contorno = zapata.ContornoPropuesto() ?? zapata.Data.Outline.Vertices.ToList();
            // El asa queda a una distancia fija en pantalla por encima del contorno.
            double alto = contorno.Max(q => (q - centro).Dot(salida));
            return centro + salida * (alto + DistGiroPx / Math.Max(_vista.Scale, 1e-9));
        }

        /// <summary>
        /// List order matters: AsaEn keeps the first of equally distant handles, and the rotation
        /// handle is always last.
        /// </summary>
        private List<Asa> Asas(ColumnaDiseno columna)
        {
            var asas = new List<Asa>();
            List<Pt2> v = columna.ContornoMundo();

            switch (columna.Forma)
            {
                case FormaColumna.Circular:
                    asas.Add(new Asa { Tipo = TipoAsa.Radio, Mundo = columna.AMundo(new Pt2(columna.Radio, 0)) });
                    break;

                case FormaColumna.Rectangular:
                    for (int k = 0; k < 4; k++)
                    {
                        asas.Add(new Asa { Tipo = TipoAsa.Lado, Indice = k, Mundo = Medio(v[k], v[(k + 1) % 4]) });
                        asas.Add(new Asa { Tipo = TipoAsa.Vertice, Indice = k, Mundo = v[k] });
                    }
                    break;

                default:
                    for (int k = 0; k < v.Count; k++)
                    {
                        asas.Add(new Asa { Tipo = TipoAsa.Vertice, Indice = k, Mundo = v[k] });
                        asas.Add(new Asa { Tipo = TipoAsa.Insertar, Indice = k, Mundo = Medio(v[k], v[(k + 1) % v.Count]) });
                    }
                    break;
            }

            asas.Add(new Asa { Tipo = TipoAsa.Giro, Mundo = AsaGiroColumna(columna) });
            return asas;
        }

        private Asa AsaEn(ColumnaDiseno columna, Point p)
        {
            Asa mejor = null;
            double mejorDist = TolPx;
            foreach (Asa a in Asas(columna))
            {
                double d = (P(a.Mundo) - p).Length;
                // With 1.5 px added to side and insert handles, a vertex 5 px away beats a
                // midpoint 4 px away.
                if (a.Tipo is TipoAsa.Lado or TipoAsa.Insertar) d += 1.5;   // los vértices mandan en el empate
                if (d < mejorDist)
                {
                    mejorDist = d;
                    mejor = a;
                }
            }
            return mejor;
        }

        private int VerticeEn(ColumnaDiseno columna, Point p)
        {
            List<Pt2> v = columna.ContornoMundo();
            for (int k = 0; k < v.Count; k++)
                if ((P(v[k]) - p).Length <= TolPx) return k;
            return -1;
        }

        private int LadoEn(ColumnaDiseno columna, Point p)
        {
            List<Pt2> v = columna.ContornoMundo();
            for (int k = 0; k < v.Count; k++)
                if (DistanciaASegmento(p, P(v[k]), P(v[(k + 1) % v.Count])) <= TolPx) return k;
            return -1;
        }

        private int LadoZapataEn(FootingItemViewModel zapata, Point p)
        {
            List<Pt2> rect = RectanguloZapata(zapata);
            if (rect == null) return -1;

            for (int k = 0; k < 4; k++)
                if ((P(MedioLadoZapata(rect, k)) - p).Length <= TolPx + 1) return k;
            return -1;
        }

        private ColumnaDiseno ColumnaEn(Pt2 mundo)
        {
            // De arriba (último agregado) hacia abajo, como el orden de pintado.
            foreach (FootingItemViewModel zapata in _vm.Footings)
            {
                // Columns are searched last to first within each footing, but the first footing
                // whose column contains the point wins across footings. Outlines with fewer than
                // three points are skipped.
                for (int k = zapata.Columnas.Count - 1; k >= 0; k--)
                {
                    List<Pt2> v = zapata.Columnas[k].ContornoMundo();
                    if (v.Count >= 3 && PlantaColumnas.Dentro(v, mundo)) return zapata.Columnas[k];
                }
            }
            return null;
        }

        private FootingItemViewModel ZapataEn(Pt2 mundo) =>
            _vm?.Footings.FirstOrDefault(f => f.Data.Outline.Contains(mundo, 0.0001));

        // --------------------------------------------------------- geometría de la zapata

        /// <summary>
        /// Rectángulo de la zapata para dibujar y manipular: el propuesto si lo hay;
        /// si no, el de la zapata cuando es rectangular.
        /// </summary>
        private static List<Pt2> RectanguloZapata(FootingItemViewModel zapata)
        {
            if (zapata.RectanguloPropuesto is { } propuesto)
                return propuesto.Vertices.ToList();

            FootingData data = zapata.Data;
            if (!data.IsRectangular) return null;

            // Corners come in the order −L−S, +L−S, +L+S, −L+S from the centre, where L and S are
            // the half-length and half-width vectors.
            Pt2 l = data.DirLong * (data.LengthFt / 2);
            Pt2 s = data.DirShort * (data.WidthFt / 2);
            return new List<Pt2>
            {
                data.Center - l - s,
                data.Center + l - s,
                data.Center + l + s,
                data.Center - l + s
            };
        }

        /// <summary>
        /// Side 0 is edge 1–2 (+long end), 1 is edge 2–3 (+short), 2 is edge 3–0 (−long), and 3 is
        /// edge 0–1 (−short).
        /// </summary>
        private static Pt2 MedioLadoZapata(List<Pt2> rect, int lado) => lado switch
        {
            0 => Medio(rect[1], rect[2]),
            1 => Medio(rect[2], rect[3]),
            2 => Medio(rect[3], rect[0]),
            _ => Medio(rect[0], rect[1])
        };

        private static double DistanciaASegmento(Point p, Point a, Point b)
        {
            Vector ab = b - a;
            double den = ab.LengthSquared;
            if (den < 1e-9) return (p - a).Length;
            double t = Math.Max(0, Math.Min(1, Vector.Multiply(p - a, ab) / den));
            return (p - (a + ab * t)).Length;
        }

        // ---------------------------------------------------------------- utilidades

        private Point P(Pt2 mundo) { Pt2 s = _vista.WorldToScreen(mundo); return new Point(s.X, s.Y); }
        private Pt2 M(Point pantalla) => _vista.ScreenToWorld(new Pt2(pantalla.X, pantalla.Y));
        private static Pt2 Medio(Pt2 a, Pt2 b) => (a + b) * 0.5;

        /// <summary>
        /// Rounds feet to the nearest whole centimetre. For example, 0.1 ft = 3.048 cm becomes 3
        /// cm.
        /// </summary>
        private static double RedondearCm(double ft) => Math.Round(ft / UnCm) * UnCm;
        private static Pt2 Redondear(Pt2 p) => new Pt2(RedondearCm(p.X), RedondearCm(p.Y));
        private static string Cm(double ft) => Fmt(ft / UnCm);
        /// <summary>
        /// One decimal at most with the invariant culture, so 40.0 shows as "40" and 12.345 as
        /// "12.3".
        /// </summary>
        private static string Fmt(double cm) => Math.Round(cm, 1).ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Passes the control's DPI so text stays sharp on scaled displays.
        /// </summary>
        private FormattedText Texto(string texto, double tamano, Brush pincel, bool negrita = false) =>
            new FormattedText(texto, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                    negrita ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                tamano, pincel, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>Pincel sólido congelado, para compartirlo entre dibujos.</summary>
        private static Brush Congelar(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static Pen Pluma(Color color, double grosor, bool discontinua = false)
        {
            var pen = new Pen(Congelar(color), grosor);
            // The dash pattern is 4 on and 3 off, in multiples of the pen width.
            if (discontinua) pen.DashStyle = new DashStyle(new double[] { 4.0, 3.0 }, 0);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Gesture kinds, handle kinds and label kinds. A label's index picks the rectangle side,
        /// polygon edge or footing side it edits.
        /// </summary>
        private enum Arrastre { Nada, Pan, Mover, Lado, Vertice, Radio, Insertar, LadoZapata, Ventana, Girar }
        private enum TipoAsa { Lado, Vertice, Radio, Insertar, Giro }
        private enum TipoCota { Ancho, Peralte, Radio, Lado, LargoZapata, AnchoZapata }

        private sealed class Asa { public TipoAsa Tipo; public int Indice; public Pt2 Mundo; }
        private sealed class Cota { public TipoCota Tipo; public int Indice; public Rect Zona; }
    }
}
