/*
 * Renders an editable wall cross-section on a WPF canvas and turns mouse gestures into edits of
 * the assigned SeccionPerfil. Redibujar is the only drawing path. It clears every child and
 * rebuilds the grid, the wall baseline, the outline and one handle per point, so it runs after
 * every accepted edit and on every resize. Handles and canvas-level overrides call the model's
 * Mover, AlternarSuave, Borrar and Insertar, and each accepted edit redraws and raises Cambiada. A
 * drag lasts from Iniciar to Soltar, and _arrastrando holds the dragged index in between.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelmeBex.Models.PerfilMuro;

namespace MelmeBex.UI.Controls
{
    /// <summary>
    /// Editor visual de la sección transversal del muro: canvas modificable
    /// arrastrando vértices. Arrastrar un punto lo mueve (Shift = ajuste a 1/20),
    /// doble clic alterna suavizado (círculo ⇄ cuadrado), clic derecho lo borra,
    /// doble clic fuera de un punto inserta uno en el lado más cercano.
    /// </summary>
    public sealed class SeccionCanvas : Canvas
    {
        /// <summary>
        /// Half the handle size in pixels, so each handle is a 9×9 shape centred on its vertex.
        /// </summary>
        private const double RadioTirador = 4.5;
        private const double ToleranciaPunto = 0.055; // unidades de modelo, para seleccionar un punto existente
        /// <summary>
        /// Pixel margin kept on every side; the model area is the control size minus twice this
        /// value.
        /// </summary>
        private const double MargenPx = 16;

        /// <summary>
        /// Index into Seccion.Puntos of the point being dragged, or -1 when no drag is active.
        /// </summary>
        private int _arrastrando = -1;
        private SeccionPerfil? _seccion;

        public SeccionCanvas()
        {
            ClipToBounds = true;
            // A transparent background, unlike a null one, is hit-testable, so clicks on empty
            // areas still reach the mouse overrides below.
            Background = Brushes.Transparent;
            // Required so that the Focus call in Iniciar can take keyboard focus.
            Focusable = true;
            // Pixel positions depend on ActualWidth and ActualHeight, so every resize rebuilds the
            // drawing.
            SizeChanged += (s, e) => Redibujar();
        }

        /// <summary>Se dispara cuando la forma cambia por edición del usuario (no por asignación de código).</summary>
        public event EventHandler? Cambiada;

        public SeccionPerfil? Seccion
        {
            get => _seccion;
            // Assigning a section redraws it but never raises Cambiada.
            set { _seccion = value; Redibujar(); }
        }

        /// <summary>Repinta todo. Las coordenadas de modelo van a píxeles con Y invertida y
        /// origen (0,0) = centro del borde inferior del área útil con margen.</summary>
        public void Redibujar()
        {
            Children.Clear();
            // Children are cleared first, so a missing section or a tiny control leaves an empty
            // surface. For example, a width of 30 px gives w = -2, and the next check returns.
            if (_seccion == null || ActualWidth < 8 || ActualHeight < 8) return;
            double w = ActualWidth - 2 * MargenPx, h = ActualHeight - 2 * MargenPx;
            if (w <= 1 || h <= 1) return;

            // Theme brushes are looked up by key and fall back to fixed colours when the resource
            // is absent.
            var color = (Brush?)TryFindResource("MacOSBlue") ?? Brushes.DodgerBlue;
            var colorSuave = (Brush?)TryFindResource("MacOSBlueSoft")
                             ?? new SolidColorBrush(Color.FromArgb(40, 10, 132, 255));
            var texto = (Brush?)TryFindResource("MacOSTextSecondary") ?? Brushes.Gray;

            // Rejilla de referencia.
            DibujarRejilla(w, h);

            // Muro: traza de referencia y tramado en la base.
            DibujarMuro(w, h, texto);

            // Geometría real (silueta si hay suavizado).
            bool conSuavizado = _seccion.Puntos.Any(p => p.Suave);
            // When any point is smoothed, the outline comes from Silueta(10); otherwise the raw
            // points are joined by straight segments.
            var geom = conSuavizado ? _seccion.Silueta(10) : _seccion.Puntos;
            // The first point becomes StartPoint and the rest become LineSegments; IsClosed joins
            // the last point back to the first.
            var fig = new PathFigure { IsClosed = true, IsFilled = true };
            for (int i = 0; i < geom.Count; i++)
            {
                var pt = APantalla(geom[i], w, h);
                if (i == 0) fig.StartPoint = pt;
                else fig.Segments.Add(new LineSegment(pt, true));
            }
            var pc = new PathGeometry();
            pc.Figures.Add(fig);
            // The shape is not hit-testable, so clicks pass through the fill to the handles and
            // the canvas.
            Children.Add(new System.Windows.Shapes.Path
            {
                Data = pc,
                Fill = colorSuave,
                Stroke = color,
                StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false
            });

            // Vértices editables (cuadrado = recto, círculo = suavizado). Orden canónico:
            // el índice de cada tirador corresponde al índice de _seccion.Puntos.
            for (int idx = 0; idx < _seccion.Puntos.Count; idx++)
            {
                // The for variable is shared by all iterations; copying it gives each lambda its
                // own index rather than the final count.
                int i = idx; // cierre estable para los handlers
                var pt = APantalla(_seccion.Puntos[idx], w, h);
                System.Windows.Shapes.Shape tirador = _seccion.Puntos[idx].Suave
                    ? (System.Windows.Shapes.Shape)new System.Windows.Shapes.Ellipse()
                    : new System.Windows.Shapes.Rectangle();
                tirador.Width = tirador.Height = 2 * RadioTirador;
                tirador.Fill = Brushes.White;
                tirador.Stroke = color;
                tirador.StrokeThickness = 1.6;
                tirador.Cursor = Cursors.SizeAll;
                // Offset by the radius so the handle is centred on the vertex.
                SetLeft(tirador, pt.X - RadioTirador);
                SetTop(tirador, pt.Y - RadioTirador);
                tirador.MouseLeftButtonDown += (s, e) =>
                {
                    // A second click in quick succession toggles smoothing instead of starting a
                    // drag.
                    if (e.ClickCount == 2) Alternar(i);
                    else Iniciar(i, e);
                    // Marking the event handled stops the routed event before ancestor handlers
                    // act on it.
                    e.Handled = true;
                };
                tirador.MouseRightButtonDown += (s, e) => { Quitar(i); e.Handled = true; };
                Children.Add(tirador);
            }
        }

        private void DibujarRejilla(double w, double h)
        {
            var lineaFina = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128));
            // Nine vertical lines split the width into eighths; u = 4 is model x = 0 and is drawn
            // thicker.
            for (double u = 0; u <= 8; u++)
            {
                double x = MargenPx + w * u / 8.0;
                Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = x, Y1 = MargenPx, X2 = x, Y2 = MargenPx + h,
                    Stroke = lineaFina, StrokeThickness = u == 4 ? 1.0 : 0.5,
                    IsHitTestVisible = false
                });
            }
            // Seven horizontal lines split the height into sixths.
            for (double v = 0; v <= 6; v++)
            {
                double y = MargenPx + h * v / 6.0;
                Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = MargenPx, Y1 = y, X2 = MargenPx + w, Y2 = y,
                    Stroke = lineaFina, StrokeThickness = 0.5,
                    IsHitTestVisible = false
                });
            }
        }

        private void DibujarMuro(double w, double h, Brush texto)
        {
            // Traza horizontal de referencia en y = 0.
            double y0 = MargenPx + h; // y=0 en modelo → borde inferior del área útil
            // The baseline starts 8 px from the left edge and runs 8 px past the right margin.
            Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 8, Y1 = y0, X2 = MargenPx + w + 8, Y2 = y0,
                Stroke = texto, StrokeThickness = 1.4, IsHitTestVisible = false
            });
            // Tramado ligero de relleno para indicar "muro de hormigón".
            for (double x = 10; x < MargenPx + w + 8; x += 7)
            {
                // Short diagonal strokes every 7 px hang 5 px below the baseline.
                Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = x, Y1 = y0, X2 = x + 5, Y2 = y0 + 5,
                    Stroke = texto, StrokeThickness = 0.7, IsHitTestVisible = false
                });
            }
        }

        /// <summary>
        /// Model x runs from -0.5 to 0.5 across the width, and y runs from 0 to 1 up the height.
        /// For example, w = 200, h = 100 and the point (0.25, 0.5) give (16 + 0.75·200, 16 +
        /// 0.5·100) = (166, 66).
        /// </summary>
        private Point APantalla(PuntoSeccion p, double w, double h)
        {
            // Y modelo positiva viene "hacia arriba" → invertir en pantalla.
            return new Point(MargenPx + (p.X + 0.5) * w, MargenPx + (1 - p.Y) * h);
        }

        /// <summary>
        /// Inverse of APantalla, computed from the current size. It returns false with zeros when
        /// the usable area is 1 px or less, and callers then skip the edit. Clicks inside the
        /// margin give values outside the drawn range.
        /// </summary>
        private bool AModelo(Point p, out double x, out double y)
        {
            double w = ActualWidth - 2 * MargenPx, h = ActualHeight - 2 * MargenPx;
            x = y = 0;
            if (w <= 1 || h <= 1) return false;
            x = (p.X - MargenPx) / w - 0.5;
            y = 1 - (p.Y - MargenPx) / h;
            return true;
        }

        private void Iniciar(int indice, MouseButtonEventArgs e)
        {
            _arrastrando = indice;
            // The canvas takes the capture, not the handle, because every Redibujar during the
            // drag destroys and recreates the handles.
            CaptureMouse();
            Focus();
        }

        private void Alternar(int indice)
        {
            if (_seccion == null) return;
            // A false result means the model did not change, so nothing is redrawn or notified.
            if (!_seccion.AlternarSuave(indice)) return;
            Redibujar();
            Cambiada?.Invoke(this, EventArgs.Empty);
        }

        private void Quitar(int indice)
        {
            if (_seccion == null) return;
            if (!_seccion.Borrar(indice)) return;
            Redibujar();
            Cambiada?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_arrastrando < 0 || _seccion == null) return;
            // If the button was released without a button-up reaching the canvas, the drag ends
            // here.
            if (e.LeftButton != MouseButtonState.Pressed) { Soltar(); return; }

            if (!AModelo(e.GetPosition(this), out double x, out double y)) return;
            bool alinear = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            // Shift rounds to the nearest 0.05. For example, x = 0.137 gives round(2.74) = 3,
            // which becomes 0.15.
            if (alinear) { x = Math.Round(x * 20) / 20.0; y = Math.Round(y * 20) / 20.0; }

            // Every move commits the position, redraws and raises Cambiada, so listeners see the
            // intermediate states of a drag.
            _seccion.Mover(_arrastrando, x, y);
            Redibujar();
            Cambiada?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Acts only during a drag; other left-button releases are left unhandled.
            if (_arrastrando < 0) return;
            Soltar();
            e.Handled = true;
        }

        // Doble clic sobre el muro (fuera de un tirador) → insertar punto en el lado más cercano.
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A double click that reaches the canvas inserts a point into the side chosen by
            // LadoMasCercano. The event is marked handled even when nothing is inserted.
            if (e.ClickCount == 2 && _seccion != null && AModelo(e.GetPosition(this), out double x, out double y))
            {
                int lado = _seccion.LadoMasCercano(x, y);
                if (_seccion.Insertar(lado, x, y))
                {
                    Redibujar();
                    Cambiada?.Invoke(this, EventArgs.Empty);
                }
            }
            e.Handled = true;
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            // Borrado por tolerancia también desde el área (clic derecho sobre el punto).
            if (_seccion != null && AModelo(e.GetPosition(this), out double x, out double y))
            {
                // The tolerance is in model units, not pixels; a negative index means no point was
                // close enough.
                int cerca = _seccion.MasCercano(x, y, ToleranciaPunto);
                if (cerca >= 0) Quitar(cerca);
            }
            e.Handled = true;
        }

        private void Soltar()
        {
            // Clearing the index makes later mouse moves return early.
            _arrastrando = -1;
            ReleaseMouseCapture();
        }
    }
}
