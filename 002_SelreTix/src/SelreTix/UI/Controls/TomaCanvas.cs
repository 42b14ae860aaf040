/*
 * Draws a scaled plan of one room and lets the user pick, drag, delete and re-type its sockets.
 * Pintar stores a Layout2 and asks for a redraw. OnRender then fits the room outline to the
 * control (Encuadrar), which sets the scale and offsets that AlLienzo and AlModelo use to convert
 * between model and screen coordinates. Mouse and key handlers find the socket under the pointer
 * with Localizar and change the shared Layout2 through WallPlanner. They raise Cambiando before
 * each change and Cambiado after it. At most one overlay editor is open at a time, held in
 * _editor: a TextBox for the height or a ComboBox for the type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App.Layout;
using CompletenessCheck;
using Electrical.Catalog;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfCanvas = System.Windows.Controls.Canvas;
using Zone = App.Layout.Zone;
using Outlet = App.Layout.Outlet;

namespace SelreTix.UI.Controls
{
    /// <summary>
    /// Resumen visual del plano de enchufes. Pintado directo sobre el lienzo: contorno del
    /// recinto, muros, vanos, muebles y tomas. El clic selecciona una toma y la arrastra por el
    /// muro; el clic derecho edita su altura y el doble clic derecho cambia su tipo.
    /// </summary>
    public sealed class TomaCanvas : WpfCanvas
    {
        /// <summary>
        /// Screen margin in pixels kept on each side of the plan; Encuadrar subtracts 36, twice
        /// this, from each dimension, and DibujarEscala starts the scale bar at this x.
        /// </summary>
        private const double MARGEN = 18.0;

        /// <summary>
        /// Half the side of a socket square in pixels; DibujarToma draws squares of 9.2 px, twice
        /// this value, centred on the socket.
        /// </summary>
        private const double LADO_TOMA = 4.6;

        /// <summary>
        /// Pixel radius within which Localizar accepts a socket as hit; it uses 11.0 directly as
        /// its starting best distance.
        /// </summary>
        private const double RADIO_AGARRE = 11.0;

        /// <summary>
        /// Pixels the pointer must travel on one axis before a press counts as a drag; OnMouseMove
        /// compares against 3.0.
        /// </summary>
        private const double UMBRAL_ARRASTRE = 3.0;

        private readonly System.Windows.Media.Pen _mueble;

        private readonly System.Windows.Media.Pen _meson;

        private readonly System.Windows.Media.Pen _tomaBorde;

        private readonly System.Windows.Media.Pen _falloBorde;

        private readonly System.Windows.Media.Pen _seleccion;

        private readonly System.Windows.Media.Pen _cota;

        private readonly System.Windows.Media.Pen _columna;

        private readonly System.Windows.Media.Pen _ocupado;

        private readonly System.Windows.Media.Pen _muroCara;

        private readonly System.Windows.Media.Pen _vanoBorde;

        /// <summary>
        /// Brushes are frozen once and shared by every instance of the canvas.
        /// </summary>
        private static readonly System.Windows.Media.Brush Muro = Congelar("#8A5A00", 1.0);

        private static readonly System.Windows.Media.Brush Relleno = Congelar("#E8A317", 0.08);

        private static readonly System.Windows.Media.Brush Mueble = Congelar("#8E8E93", 0.28);

        private static readonly System.Windows.Media.Brush MuebleBorde = Congelar("#6B6B70", 0.8);

        private static readonly System.Windows.Media.Brush Meson = Congelar("#34C759", 0.24);

        private static readonly System.Windows.Media.Brush MesonBorde = Congelar("#1E8E3E", 0.9);

        private static readonly System.Windows.Media.Brush Toma = Congelar("#E8A317", 1.0);

        private static readonly System.Windows.Media.Brush TomaBorde = Congelar("#8A5A00", 1.0);

        private static readonly System.Windows.Media.Brush TomaTv = Congelar("#5E5CE6", 1.0);

        private static readonly System.Windows.Media.Brush TomaMeson = Congelar("#1E8E3E", 1.0);

        private static readonly System.Windows.Media.Brush TomaLavatorio = Congelar("#0A84C4", 1.0);

        private static readonly System.Windows.Media.Brush Fallo = Congelar("#E8352A", 1.0);

        private static readonly System.Windows.Media.Brush Cota = Congelar("#8E8E93", 1.0);

        private static readonly System.Windows.Media.Brush Seleccion = Congelar("#007AFF", 1.0);

        private static readonly System.Windows.Media.Brush Etiqueta = Congelar("#FFFFFF", 0.92);

        private static readonly System.Windows.Media.Brush Columna = Congelar("#6B6B70", 0.55);

        private static readonly System.Windows.Media.Brush ColumnaBorde = Congelar("#3A3A3C", 0.95);

        private static readonly System.Windows.Media.Brush Ocupado = Congelar("#6B6B70", 0.95);

        private static readonly System.Windows.Media.Brush MuroRelleno = Congelar("#8A5A00", 0.30);

        private static readonly System.Windows.Media.Brush VanoRelleno = Congelar("#FFFFFF", 0.95);

        /// <summary>
        /// Type list offered by the type editor; AbrirFamilia does nothing while it is empty.
        /// </summary>
        public IReadOnlyList<FamilyTypeEntry> Tipos { get; set; } = Array.Empty<FamilyTypeEntry>();

        /// <summary>
        /// El tipo que usan las tomas que no dicen otro.
        /// </summary>
        public long TipoPorDefecto { get; set; }

        /// <summary>
        /// Layout being shown and edited in place by WallPlanner; null means nothing is drawn and
        /// clicks are ignored.
        /// </summary>
        private Layout2 _datos;

        /// <summary>
        /// Pixels per model unit, together with the two offsets below; Encuadrar recomputes them,
        /// and AlLienzo/AlModelo rely on their last values.
        /// </summary>
        private double _escala = 1.0;

        private double _despX;

        private double _despY;

        /// <summary>
        /// Index into _datos.Tomas of the selected socket, or -1 for none.
        /// </summary>
        private int _elegida = -1;

        /// <summary>
        /// True between a left press on a socket and its release; _movio records whether the drag
        /// threshold was crossed in that time.
        /// </summary>
        private bool _arrastrando;

        private bool _movio;

        /// <summary>
        /// Screen point of the left press, used to measure the drag threshold.
        /// </summary>
        private Point _pulsado;

        /// <summary>
        /// Overlay editor currently in the canvas children (height TextBox or type ComboBox), or
        /// null; CerrarEditor clears it.
        /// </summary>
        private FrameworkElement _editor;

        private bool _alturas;

        /// <summary>
        /// Muestra la altura de cada grupo sobre su toma.
        /// </summary>
        public bool VerAlturas
        {
            get
            {
                return _alturas;
            }
            set
            {
                // Labels are painted in OnRender, so changing this only needs a redraw.
                _alturas = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Una toma va a cambiar.
        /// </summary>
        public event EventHandler Cambiando;

        /// <summary>
        /// Una toma ha cambiado.
        /// </summary>
        public event EventHandler Cambiado;

        /// <summary>
        /// Ctrl+Z: se pide deshacer el ultimo cambio.
        /// </summary>
        public event EventHandler DeshacerPedido;

        /// <summary>
        /// Se edito la altura de una toma; lleva su indice.
        /// </summary>
        public event EventHandler<int> AlturaEditada;

        /// <summary>
        /// The transparent (non-null) background makes the whole area hit-testable, so clicks on
        /// empty space still arrive; Focusable lets OnKeyDown receive keys.
        /// </summary>
        public TomaCanvas()
        {
            ClipToBounds = true;
            Background = WpfBrushes.Transparent;
            SnapsToDevicePixels = true;
            Focusable = true;
            FocusVisualStyle = null;
            Cursor = System.Windows.Input.Cursors.Cross;
            _mueble = Congelar(new System.Windows.Media.Pen(MuebleBorde, 1.0));
            _meson = Congelar(new System.Windows.Media.Pen(MesonBorde, 1.2));
            _tomaBorde = Congelar(new System.Windows.Media.Pen(TomaBorde, 1.2));
            _falloBorde = Congelar(new System.Windows.Media.Pen(Fallo, 1.6));
            _seleccion = Congelar(new System.Windows.Media.Pen(Seleccion, 1.8));
            _cota = Congelar(new System.Windows.Media.Pen(Cota, 1.0));
            _columna = Congelar(new System.Windows.Media.Pen(ColumnaBorde, 1.2));
            _ocupado = Congelar(new System.Windows.Media.Pen(Ocupado, 2.6));
            _muroCara = Congelar(new System.Windows.Media.Pen(Muro, 1.1));
            _vanoBorde = Congelar(new System.Windows.Media.Pen(Muro, 0.9));
            // Scale and offsets depend on the control size, so any resize must trigger a redraw
            // that calls Encuadrar again.
            base.SizeChanged += delegate
            {
                InvalidateVisual();
            };
        }

        /// <summary>
        /// Accepts a new layout, keeping the selection only while its index is still within the new
        /// socket list, and closes any open editor because it belongs to the previous data.
        /// </summary>
        public void Pintar(Layout2 datos)
        {
            _datos = datos;
            if (datos == null || _elegida >= datos.Tomas.Count)
            {
                _elegida = -1;
            }
            CerrarEditor();
            InvalidateVisual();
        }

        /// <summary>
        /// Fits the room outline inside the control minus the margins, keeping the aspect ratio,
        /// and centres it. Example: a 436×336 px control and an 8×4 room give min(400/8, 300/4) =
        /// 50 px per unit, despX = (436−400)/2 = 18 and despY = (336−200)/2 = 68. Returns false
        /// when there is no outline, the control is 36 px or less in either direction, or the scale
        /// is not positive and finite.
        /// </summary>
        private bool Encuadrar()
        {
            Footprint contorno = _datos?.Contorno;
            if (contorno == null)
            {
                return false;
            }
            if (base.ActualWidth <= 36.0 || base.ActualHeight <= 36.0)
            {
                return false;
            }
            // Width and height are floored at 1E-6 so a degenerate outline does not divide by
            // zero.
            double ancho = Math.Max(contorno.Ancho, 1E-6);
            double alto = Math.Max(contorno.Alto, 1E-6);
            _escala = Math.Min((base.ActualWidth - 36.0) / ancho, (base.ActualHeight - 36.0) / alto);
            if (_escala <= 0.0)
            {
                return false;
            }
            if (double.IsInfinity(_escala))
            {
                return false;
            }
            _despX = (base.ActualWidth - ancho * _escala) / 2.0;
            _despY = (base.ActualHeight - alto * _escala) / 2.0;
            return true;
        }

        /// <summary>
        /// Model to screen: X grows right from the outline's MinX, and Y is flipped so the
        /// outline's MaxY lands on the top offset. With the example scale, a point at MinX+2 maps
        /// to x = 18 + 2·50 = 118.
        /// </summary>
        private Point AlLienzo(Point2D p)
        {
            Footprint contorno = _datos.Contorno;
            return new Point(_despX + (p.X - contorno.MinX) * _escala, _despY + (contorno.MaxY - p.Y) * _escala);
        }

        /// <summary>
        /// Exact inverse of AlLienzo, used to turn a drag position back into model coordinates.
        /// </summary>
        private Point2D AlModelo(Point p)
        {
            Footprint contorno = _datos.Contorno;
            return new Point2D(contorno.MinX + (p.X - _despX) / _escala, contorno.MaxY - (p.Y - _despY) / _escala);
        }

        /// <summary>
        /// Paints in layers, so later steps cover earlier ones: room fill with its holes cut out by
        /// the even-odd rule, walls and openings, other solids, blocked wall stretches, sockets,
        /// then the scale bar. Nothing is drawn when the outline is missing or cannot be fitted.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            base.OnRender(dc);
            Layout2 datos = _datos;
            Footprint contorno = datos?.Contorno;
            if (contorno == null)
            {
                return;
            }
            if (!Encuadrar())
            {
                return;
            }
            System.Windows.Media.StreamGeometry streamGeometry = Figura(contorno.Exterior);
            if (streamGeometry == null)
            {
                return;
            }
            GeometryGroup geometryGroup = new GeometryGroup
            {
                FillRule = System.Windows.Media.FillRule.EvenOdd
            };
            geometryGroup.Children.Add(streamGeometry);
            foreach (List<Point2D> hueco in contorno.Huecos)
            {
                System.Windows.Media.StreamGeometry streamGeometry2 = Figura(hueco);
                if (streamGeometry2 != null)
                {
                    geometryGroup.Children.Add(streamGeometry2);
                }
            }
            geometryGroup.Freeze();
            dc.DrawGeometry(Relleno, null, geometryGroup);
            // Walls and openings go first so that furniture, columns and counters drawn in the
            // second pass sit on top of them.
            DibujarSolidos(dc, datos, muros: true);
            DibujarSolidos(dc, datos, muros: false);
            DibujarOcupado(dc, datos);
            for (int i = 0; i < datos.Tomas.Count; i++)
            {
                DibujarToma(dc, datos, i);
            }
            DibujarEscala(dc);
        }

        /// <summary>
        /// Draws the drawable solids of one group: with muros true only walls and openings,
        /// otherwise everything else. Solids whose screen bounds miss the control are skipped.
        /// </summary>
        private void DibujarSolidos(System.Windows.Media.DrawingContext dc, Layout2 d, bool muros)
        {
            System.Windows.Rect bounds = new System.Windows.Rect(0.0, 0.0, base.ActualWidth, base.ActualHeight);
            foreach (Solid2 solido in d.Solidos)
            {
                if (!solido.Dibujable)
                {
                    continue;
                }
                bool esMuroOVano = solido.Clase == SolidClass.Muro || solido.Clase == SolidClass.Vano;
                if (esMuroOVano != muros)
                {
                    continue;
                }
                GeometryGroup geometryGroup = Contorno(solido.Exterior, solido.Huecos);
                if (geometryGroup == null)
                {
                    continue;
                }
                if (geometryGroup.Bounds.IntersectsWith(bounds))
                {
                    // Counters get their own fill and outline only in a kitchen; in any other room
                    // type they are drawn like furniture.
                    bool esMeson = d.Tipo == RoomKind.Cocina && solido.Clase == SolidClass.Meson;
                    System.Windows.Media.Brush brush;
                    switch (solido.Clase)
                    {
                    case SolidClass.Muro:
                        brush = MuroRelleno;
                        break;
                    case SolidClass.Vano:
                        brush = VanoRelleno;
                        break;
                    case SolidClass.Columna:
                        brush = Columna;
                        break;
                    default:
                        brush = (esMeson ? Meson : Mueble);
                        break;
                    }
                    System.Windows.Media.Pen pen;
                    switch (solido.Clase)
                    {
                    case SolidClass.Muro:
                        pen = _muroCara;
                        break;
                    case SolidClass.Vano:
                        pen = _vanoBorde;
                        break;
                    case SolidClass.Columna:
                        pen = _columna;
                        break;
                    default:
                        pen = (esMeson ? _meson : _mueble);
                        break;
                    }
                    dc.DrawGeometry(brush, pen, geometryGroup);
                }
            }
        }

        /// <summary>
        /// El contorno de un solido: lo de fuera menos sus huecos (el vano de la ventana).
        /// </summary>
        private GeometryGroup Contorno(List<Point2D> exterior, List<List<Point2D>> huecos)
        {
            System.Windows.Media.StreamGeometry streamGeometry = Figura(exterior);
            if (streamGeometry == null)
            {
                return null;
            }
            GeometryGroup geometryGroup = new GeometryGroup
            {
                FillRule = System.Windows.Media.FillRule.EvenOdd
            };
            geometryGroup.Children.Add(streamGeometry);
            foreach (List<Point2D> hueco in huecos)
            {
                System.Windows.Media.StreamGeometry streamGeometry2 = Figura(hueco);
                if (streamGeometry2 != null)
                {
                    geometryGroup.Children.Add(streamGeometry2);
                }
            }
            geometryGroup.Freeze();
            return geometryGroup;
        }

        /// <summary>
        /// El trozo de pared donde NO cabe una toma: toma encima, columna, mueble.
        /// </summary>
        private void DibujarOcupado(System.Windows.Media.DrawingContext dc, Layout2 d)
        {
            bool esCocina = d.Tipo == RoomKind.Cocina;
            foreach (Wall2 pano in d.Panos)
            {
                foreach (Zone estorbo in pano.Estorbos)
                {
                    if (estorbo.Clase == ObstacleKind.Vano)
                    {
                        continue;
                    }
                    if (esCocina && estorbo.Clase == ObstacleKind.Meson)
                    {
                        continue;
                    }
                    double desde = Math.Max(0.0, estorbo.Desde);
                    double hasta = Math.Min(pano.Largo, estorbo.Hasta);
                    if (!(hasta - desde < 0.0001))
                    {
                        dc.DrawLine(_ocupado, AlLienzo(pano.PointAt(desde)), AlLienzo(pano.PointAt(hasta)));
                    }
                }
            }
        }


        /// <summary>
        /// Draws one socket square centred on its position. A blocked socket gets a transparent
        /// fill, the fault pen and an X; any other socket is filled by its Motivo. A socket whose
        /// TipoId is set and differs from TipoPorDefecto gets a ring 2.6 px out, the selected
        /// socket gets a ring 5 px out, and both can appear together.
        /// </summary>
        private void DibujarToma(System.Windows.Media.DrawingContext dc, Layout2 d, int indice)
        {
            Outlet toma = d.Tomas[indice];
            Point point = AlLienzo(toma.Position);
            System.Windows.Media.Brush fondo;
            if (toma.Estado != ItemState.Bloqueada)
            {
                System.Windows.Media.Brush brush;
                switch (toma.Motivo)
                {
                case FixtureKind.Meson:
                    brush = TomaMeson;
                    break;
                case FixtureKind.Tv:
                    brush = TomaTv;
                    break;
                case FixtureKind.Lavatorio:
                    brush = TomaLavatorio;
                    break;
                default:
                    brush = Toma;
                    break;
                }
                fondo = brush;
            }
            else
            {
                fondo = System.Windows.Media.Brushes.Transparent;
            }
            System.Windows.Media.Pen pen = ((toma.Estado == ItemState.Bloqueada) ? _falloBorde : _tomaBorde);
            System.Windows.Rect rect = new System.Windows.Rect(point.X - 4.6, point.Y - 4.6, 9.2, 9.2);
            dc.DrawRectangle(fondo, pen, rect);
            if (toma.Estado == ItemState.Bloqueada)
            {
                // 3.22 is 0.7 × 4.6, so the X arms end inside the square.
                double brazo = 3.2199999999999998;
                dc.DrawLine(pen, new Point(point.X - brazo, point.Y - brazo), new Point(point.X + brazo, point.Y + brazo));
                dc.DrawLine(pen, new Point(point.X + brazo, point.Y - brazo), new Point(point.X - brazo, point.Y + brazo));
            }
            if (toma.TipoId != 0L && toma.TipoId != TipoPorDefecto)
            {
                dc.DrawRectangle(null, _seleccion, System.Windows.Rect.Inflate(rect, 2.6, 2.6));
            }
            if (indice == _elegida)
            {
                dc.DrawRectangle(null, _seleccion, System.Windows.Rect.Inflate(rect, 5.0, 5.0));
            }
            if (VerAlturas)
            {
                // The height label is centred 13.6 px (4.6 + 9) above the socket centre, just
                // clear of the square.
                Texto(dc, toma.AlturaM.ToString("0.00", CultureInfo.CurrentCulture), new Point(point.X, point.Y - 4.6 - 9.0));
            }
        }

        /// <summary>
        /// Draws a small text label centred on donde over a rounded pad that extends 3 px left and
        /// right and 1 px above and below the text.
        /// </summary>
        private void Texto(System.Windows.Media.DrawingContext dc, string texto, Point donde)
        {
            System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText(texto, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), 9.5, Cota, System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
            System.Windows.Rect rect = new System.Windows.Rect(donde.X - formattedText.Width / 2.0 - 3.0, donde.Y - formattedText.Height / 2.0 - 1.0, formattedText.Width + 6.0, formattedText.Height + 2.0);
            dc.DrawRoundedRectangle(Etiqueta, null, rect, 2.0, 2.0);
            dc.DrawText(formattedText, new Point(rect.X + 3.0, rect.Y + 1.0));
        }

        /// <summary>
        /// Draws a bar whose length is one model unit at the current scale, labelled "1 m", 10 px
        /// above the bottom edge. It is skipped when that length is under 12 px or wider than the
        /// usable width, so it never shows too small to read or overflowing the control.
        /// </summary>
        private void DibujarEscala(System.Windows.Media.DrawingContext dc)
        {
            double escala = _escala;
            if (escala < 12.0 || escala > base.ActualWidth - 36.0)
            {
                return;
            }
            double baseY = base.ActualHeight - 10.0;
            double inicioX = MARGEN;
            dc.DrawLine(_cota, new Point(inicioX, baseY), new Point(inicioX + escala, baseY));
            dc.DrawLine(_cota, new Point(inicioX, baseY - 3.0), new Point(inicioX, baseY + 3.0));
            dc.DrawLine(_cota, new Point(inicioX + escala, baseY - 3.0), new Point(inicioX + escala, baseY + 3.0));
            System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText("1 m", CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), 10.0, Cota, System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formattedText, new Point(inicioX + escala + 5.0, baseY - formattedText.Height / 2.0));
        }

        /// <summary>
        /// Turns a ring of model points into a closed, filled screen polygon. Rings under three
        /// points give null, which callers treat as nothing to draw. It converts through AlLienzo,
        /// so it must run after Encuadrar in the same render.
        /// </summary>
        private System.Windows.Media.StreamGeometry Figura(List<Point2D> anillo)
        {
            if (anillo == null || anillo.Count < 3)
            {
                return null;
            }
            System.Windows.Media.StreamGeometry streamGeometry = new System.Windows.Media.StreamGeometry();
            System.Windows.Media.StreamGeometryContext streamGeometryContext = streamGeometry.Open();
            try
            {
                streamGeometryContext.BeginFigure(AlLienzo(anillo[0]), isFilled: true, isClosed: true);
                for (int i = 1; i < anillo.Count; i++)
                {
                    streamGeometryContext.LineTo(AlLienzo(anillo[i]), isStroked: true, isSmoothJoin: false);
                }
            }
            finally
            {
                streamGeometryContext?.Close();
            }
            streamGeometry.Freeze();
            return streamGeometry;
        }

        /// <summary>
        /// Left press selects the socket under the pointer, or clears the selection on empty space,
        /// and starts a possible drag by capturing the mouse. Presses inside the open editor are
        /// left to the editor.
        /// </summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (EsDelEditor(e.OriginalSource))
            {
                return;
            }
            // Encuadrar is rerun so hit-testing uses the scale and offsets for the current size.
            if (_datos?.Contorno == null || !Encuadrar())
            {
                return;
            }
            Focus();
            e.Handled = true;
            // If an editor is still open at this point, the press only closes it and selects
            // nothing.
            if (_editor != null)
            {
                CerrarEditor();
                return;
            }
            Point position = e.GetPosition(this);
            _elegida = Localizar(position);
            if (_elegida < 0)
            {
                InvalidateVisual();
                return;
            }
            _arrastrando = true;
            _movio = false;
            _pulsado = position;
            CaptureMouse();
            InvalidateVisual();
        }

        /// <summary>
        /// While a drag is active, the first move beyond 3 px on either axis marks it as a real
        /// drag and raises Cambiando once. Every move after that asks WallPlanner to place the
        /// socket at the model point under the pointer, and redraws only when it reports a change.
        /// </summary>
        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_arrastrando || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if (_datos?.Contorno == null)
            {
                return;
            }
            Point position = e.GetPosition(this);
            if (!_movio)
            {
                if (Math.Abs(position.X - _pulsado.X) < 3.0 && Math.Abs(position.Y - _pulsado.Y) < 3.0)
                {
                    return;
                }
                _movio = true;
                Cambiando?.Invoke(this, EventArgs.Empty);
            }
            if (WallPlanner.MoveFixture(_datos, _elegida, AlModelo(position)))
            {
                InvalidateVisual();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag and releases capture. Cambiado is raised only if the threshold was
        /// crossed, so a plain click that selects a socket raises no change events.
        /// </summary>
        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_arrastrando)
            {
                return;
            }
            _arrastrando = false;
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
            e.Handled = true;
            if (_movio)
            {
                Cambiado?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only the second press of a right double-click acts: it selects the socket under the
        /// pointer and opens the type list there. The first press only takes focus and marks the
        /// event handled. A double-click on empty space closes any open editor.
        /// </summary>
        protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (EsDelEditor(e.OriginalSource))
            {
                return;
            }
            if (_datos?.Contorno == null || !Encuadrar())
            {
                return;
            }
            Focus();
            e.Handled = true;
            if (e.ClickCount < 2)
            {
                return;
            }
            Point position = e.GetPosition(this);
            int indice = Localizar(position);
            if (indice < 0)
            {
                CerrarEditor();
                return;
            }
            _elegida = indice;
            AbrirFamilia(position);
        }

        /// <summary>
        /// Right release opens the height box for the socket under the pointer, or clears the
        /// selection on empty space. It does nothing while an editor is already open. That is why
        /// the release that ends a double-click does not replace the type list opened by its second
        /// press.
        /// </summary>
        protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (EsDelEditor(e.OriginalSource))
            {
                return;
            }
            if (_datos?.Contorno == null || !Encuadrar())
            {
                return;
            }
            e.Handled = true;
            if (_editor != null)
            {
                return;
            }
            Point position = e.GetPosition(this);
            int indice = Localizar(position);
            if (indice < 0)
            {
                _elegida = -1;
                InvalidateVisual();
            }
            else
            {
                _elegida = indice;
                AbrirAltura(position);
            }
        }

        /// <summary>
        /// Ctrl+Z only closes the editor and raises DeshacerPedido; the undo itself is left to
        /// whoever handles the event. Delete raises Cambiando before removing the selected socket,
        /// and clears the selection and raises Cambiado only if the removal succeeds. Escape closes
        /// the editor and clears the selection.
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Z && (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                CerrarEditor();
                DeshacerPedido?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && _elegida >= 0)
            {
                Cambiando?.Invoke(this, EventArgs.Empty);
                if (WallPlanner.RemoveFixture(_datos, _elegida))
                {
                    _elegida = -1;
                    Cambiado?.Invoke(this, EventArgs.Empty);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CerrarEditor();
                _elegida = -1;
                InvalidateVisual();
                e.Handled = true;
            }
        }

        /// <summary>
        /// La toma debajo del ratón. La más cercana dentro del radio de agarre gana.
        /// </summary>
        private int Localizar(Point pos)
        {
            Layout2 datos = _datos;
            if (datos == null)
            {
                return -1;
            }
            int result = -1;
            double mejorDistancia = 11.0;
            for (int i = 0; i < datos.Tomas.Count; i++)
            {
                Point point = AlLienzo(datos.Tomas[i].Position);
                double distancia = Math.Sqrt((point.X - pos.X) * (point.X - pos.X) + (point.Y - pos.Y) * (point.Y - pos.Y));
                if (!(distancia > mejorDistancia))
                {
                    mejorDistancia = distancia;
                    result = i;
                }
            }
            return result;
        }

        /// <summary>
        /// Opens a 62×22 height box over the selected socket, showing the current height with two
        /// decimals and all text selected. Enter, or loss of focus after an edit, applies it;
        /// Escape discards it.
        /// </summary>
        private void AbrirAltura(Point pantalla)
        {
            Layout2 datos = _datos;
            if (datos == null || _elegida < 0 || _elegida >= datos.Tomas.Count)
            {
                return;
            }
            CerrarEditor();
            System.Windows.Controls.TextBox textBox = new System.Windows.Controls.TextBox
            {
                Text = datos.Tomas[_elegida].AlturaM.ToString("0.00", CultureInfo.CurrentCulture),
                Width = 62.0,
                Height = 22.0,
                FontSize = 11.0,
                Padding = new Thickness(3.0, 0.0, 3.0, 0.0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Situar(textBox, pantalla, 62.0, 22.0);
            textBox.KeyDown += delegate (object _, KeyEventArgs ev)
            {
                if (ev.Key == Key.Return)
                {
                    AplicarAltura(textBox.Text);
                    ev.Handled = true;
                }
                else if (ev.Key == Key.Escape)
                {
                    CerrarEditor();
                    ev.Handled = true;
                }
            };
            string inicial = textBox.Text;
            textBox.LostKeyboardFocus += delegate
            {
                if (textBox.Text == inicial)
                {
                    CerrarEditor();
                    return;
                }
                AplicarAltura(textBox.Text);
            };
            Children.Add(textBox);
            _editor = textBox;
            textBox.Focus();
            textBox.SelectAll();
        }

        /// <summary>
        /// Closes the editor before anything else. Because _editor is already null, the
        /// LostKeyboardFocus raised while the box is removed finds no editor and returns, so one
        /// edit is applied only once.
        /// </summary>
        private void AplicarAltura(string texto)
        {
            int indice = _elegida;
            if (_editor == null || indice < 0)
            {
                return;
            }
            CerrarEditor();
            // Current culture is tried first, then the invariant culture. Text that parses in
            // neither leaves the height unchanged and raises no events.
            if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out var result) && !double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return;
            }
            // Cambiando is raised before the layout is touched. Cambiado and AlturaEditada, with
            // the socket index captured at the start, follow only when SetFixtureHeight reports
            // success.
            Cambiando?.Invoke(this, EventArgs.Empty);
            if (WallPlanner.SetFixtureHeight(_datos, indice, result))
            {
                Cambiado?.Invoke(this, EventArgs.Empty);
                AlturaEditada?.Invoke(this, indice);
            }
        }

        /// <summary>
        /// Opens a drop-down of Tipos over the selected socket, preselecting its own type or, when
        /// TipoId is 0, TipoPorDefecto. Choosing an entry sets that type through WallPlanner and
        /// closes the list.
        /// </summary>
        private void AbrirFamilia(Point pantalla)
        {
            Layout2 datos = _datos;
            if (datos == null || _elegida < 0 || _elegida >= datos.Tomas.Count)
            {
                return;
            }
            if (Tipos.Count == 0)
            {
                return;
            }
            CerrarEditor();
            long tipoActual = ((datos.Tomas[_elegida].TipoId != 0L) ? datos.Tomas[_elegida].TipoId : TipoPorDefecto);
            System.Windows.Controls.ComboBox combo = new System.Windows.Controls.ComboBox
            {
                ItemsSource = Tipos,
                Width = 230.0,
                Height = 24.0,
                FontSize = 11.0
            };
            // The preselection is set before SelectionChanged is subscribed, so it does not count
            // as a user choice.
            combo.SelectedItem = Enumerable.FirstOrDefault(Tipos, (FamilyTypeEntry t) => ElementIdConverter.ToLongId(t.Id) == tipoActual);
            Situar(combo, pantalla, 230.0, 24.0);
            combo.SelectionChanged += delegate
            {
                FamilyTypeEntry familiaToma = combo.SelectedItem as FamilyTypeEntry;
                if (familiaToma == null || _editor == null)
                {
                    return;
                }
                int elegida = _elegida;
                Cambiando?.Invoke(this, EventArgs.Empty);
                // The index is taken from _elegida when the choice is made; Cambiado is raised
                // after closing the list whatever SetFixtureType returns.
                WallPlanner.SetFixtureType(_datos, elegida, ElementIdConverter.ToLongId(familiaToma.Id));
                CerrarEditor();
                Cambiado?.Invoke(this, EventArgs.Empty);
            };
            combo.KeyDown += delegate (object _, KeyEventArgs ev)
            {
                if (ev.Key == Key.Escape)
                {
                    CerrarEditor();
                    ev.Handled = true;
                }
            };
            Children.Add(combo);
            _editor = combo;
            combo.IsDropDownOpen = true;
        }

        /// <summary>
        /// Centres the editor horizontally on the point and places it alto+10 px above it, clamped
        /// to stay 2 px inside the control. Example: width 300, editor 62 wide, x = 290 gives
        /// min(236, 259) = 236.
        /// </summary>
        private void Situar(FrameworkElement editor, Point pantalla, double ancho, double alto)
        {
            System.Windows.Controls.Canvas.SetLeft(editor, Math.Max(2.0, Math.Min(base.ActualWidth - ancho - 2.0, pantalla.X - ancho / 2.0)));
            System.Windows.Controls.Canvas.SetTop(editor, Math.Max(2.0, Math.Min(base.ActualHeight - alto - 2.0, pantalla.Y - alto - 10.0)));
        }

        /// <summary>
        /// Clears _editor before removing the control, so handlers fired during removal, such as
        /// LostKeyboardFocus, see no open editor. The drop-down is closed first so its popup does
        /// not outlive the combo.
        /// </summary>
        private void CerrarEditor()
        {
            FrameworkElement editor = _editor;
            _editor = null;
            if (editor == null)
            {
                return;
            }
            if (editor is System.Windows.Controls.ComboBox comboBox)
            {
                comboBox.IsDropDownOpen = false;
            }
            Children.Remove(editor);
            InvalidateVisual();
        }

        /// <summary>
        /// Walks visual parents up from the event source and returns true if the open editor is
        /// among them. The walk stops, returning false, at the first object that is not a Visual or
        /// Visual3D.
        /// </summary>
        private bool EsDelEditor(object origen)
        {
            FrameworkElement editor = _editor;
            if (editor == null)
            {
                return false;
            }
            DependencyObject dependencyObject = origen as DependencyObject;
            while (dependencyObject != null)
            {
                if (dependencyObject == editor)
                {
                    return true;
                }
                dependencyObject = ((dependencyObject is Visual || dependencyObject is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(dependencyObject) : null);
            }
            return false;
        }

        /// <summary>
        /// Builds a solid brush from a colour string with the given opacity and freezes it, so it
        /// cannot be changed later and can be shared.
        /// </summary>
        private static System.Windows.Media.Brush Congelar(string hex, double opacidad)
        {
            System.Windows.Media.SolidColorBrush solidColorBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex))
            {
                Opacity = opacidad
            };
            solidColorBrush.Freeze();
            return solidColorBrush;
        }

        private static System.Windows.Media.Pen Congelar(System.Windows.Media.Pen p)
        {
            p.Freeze();
            return p;
        }
    }
}
