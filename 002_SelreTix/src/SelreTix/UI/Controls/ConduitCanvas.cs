/*
 * Draws a fitted plan of a RouteSet inside a WPF Canvas. A caller hands in routes and obstacle
 * zones through Pintar, which stores them and invalidates the visual. Each OnRender pass first
 * calls Encuadrar to recompute a uniform scale and offsets from the current size and from the
 * bounding box of all run ends, circuit nodes, origin panels and loose points. It then maps every
 * model point through AlLienzo with Y flipped, so larger Y is higher on screen. All pens and
 * brushes are frozen once and reused on every pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CompletenessCheck;
using Electrical.Catalog;
using Zone = Electrical.Catalog.Zone;

namespace SelreTix.UI.Controls
{
    /// <summary>
    /// Dibujo en planta de la red de ductos (<see cref="RouteSet"/>): los tramos,
    /// los puntos de cada circuito, los tableros de origen, los puntos sin circuito
    /// y los estorbos. Todo se pinta en un único
    /// <see cref="M:SelreTix.UI.Controls.ConduitCanvas.OnRender(System.Windows.Media.DrawingContext)"/>.
    /// </summary>
    public sealed class ConduitCanvas : System.Windows.Controls.Canvas
    {
        /// <summary>
        /// Margen del encuadre en píxeles de pantalla: sin él los puntos quedan
        /// sobre el borde del Canvas.
        /// </summary>
        private const double MARGEN = 18d;

        /// <summary>
        /// Radio de la marca de un punto de carga, en píxeles de pantalla fijos.
        /// </summary>
        private const double RADIO_LUZ = 3.2d;

        /// <summary>
        /// Lápiz de los tramos a crear de un solo circuito de luces (ámbar); los
        /// trazos son píxeles de pantalla fijos, iguales con cualquier escala.
        /// </summary>
        private readonly Pen _creado = Congelar(new Pen(Creado, 2d));

        /// <summary>
        /// Lápiz de un tramo troncal de luces que recorren varios circuitos: más
        /// grueso y en ámbar oscuro.
        /// </summary>
        private readonly Pen _troncal = Congelar(new Pen(Troncal, 3.4d));

        /// <summary>
        /// Lápiz de los tramos a crear de un solo circuito de tomacorrientes.
        /// </summary>
        private readonly Pen _creadoToma = Congelar(new Pen(CreadoToma, 2d));

        /// <summary>
        /// Lápiz de un tramo troncal de tomacorrientes.
        /// </summary>
        private readonly Pen _troncalToma = Congelar(new Pen(TroncalToma, 3.4d));

        /// <summary>
        /// Borde de la marca de un tomacorriente.
        /// </summary>
        private readonly Pen _salidaBorde = Congelar(new Pen(SalidaBorde, 1d));

        /// <summary>
        /// Lápiz rojo discontinuo de los tramos que no se crean.
        /// </summary>
        private readonly Pen _noRuteado;

        /// <summary>
        /// Borde de la marca de una luz.
        /// </summary>
        private readonly Pen _luzBorde = Congelar(new Pen(LuzBorde, 1d));

        /// <summary>
        /// Lápiz discontinuo de los puntos que no pertenecen a ningún circuito.
        /// </summary>
        private readonly Pen _suelta;

        /// <summary>
        /// Borde de los estorbos (<see cref="_estorbos"/>).
        /// </summary>
        private readonly Pen _estorbo;

        /// <summary>
        /// Lápiz de la cota de escala.
        /// </summary>
        private readonly Pen _cota;

        /// <summary>
        /// Last data given to Pintar; null means OnRender draws nothing.
        /// </summary>
        private RouteSet _datos;
        /// <summary>
        /// Never null, because Pintar replaces a null list with an empty one.
        /// </summary>
        private IReadOnlyList<Zone> _estorbos = Array.Empty<Zone>();
        /// <summary>
        /// Pixels per drawing unit. Each successful Encuadrar rewrites it, together with _despX,
        /// _despY, _minX and _maxY, and AlLienzo and DibujarEscala read them.
        /// </summary>
        private double _escala = 1d;
        private double _despX;
        private double _despY;
        /// <summary>
        /// _minX and _maxY are the model corner mapped to the top-left of the fitted box, since
        /// screen Y grows downward while model Y grows upward.
        /// </summary>
        private double _minX;
        private double _maxY;

        public ConduitCanvas()
        {
            // Clipping stops obstacles and runs that extend past the edges from drawing outside
            // the control. A transparent background, unlike a null one, also makes the whole area
            // hit-testable.
            ClipToBounds = true;
            Background = Brushes.Transparent;
            SnapsToDevicePixels = true;
            // Dash lengths are multiples of pen thickness, so 3 and 2 at thickness 2 give 6-pixel
            // dashes with 4-pixel gaps.
            _noRuteado = Congelar(new Pen(NoRuteado, 2d) { DashStyle = new DashStyle(new double[] { 3d, 2d }, 0d) });
            _suelta = Congelar(new Pen(Suelta, 1.6d) { DashStyle = new DashStyle(new double[] { 2d, 1.6d }, 0d) });
            _estorbo = Congelar(new Pen(EstorboBorde, 0.9d));
            _cota = Congelar(new Pen(Cota, 1d));
            // The fit depends on ActualWidth and ActualHeight, so any resize asks for a fresh
            // OnRender, which refits.
            SizeChanged += delegate (object _, System.Windows.SizeChangedEventArgs _)
            {
                InvalidateVisual();
            };
        }

        /// <summary>
        /// Cambia los datos a dibujar y pide un redibujo.
        /// </summary>
        public void Pintar(RouteSet datos, IReadOnlyList<Zone> estorbos)
        {
            _datos = datos;
            _estorbos = (estorbos ?? Array.Empty<Zone>());
            InvalidateVisual();
        }

        /// <summary>
        /// Fits the model into the control and reports whether drawing can go on. It returns false
        /// when there is no data, when either side of the control is 36 pixels or less, when there
        /// are no points, or when the scale is not a positive finite number. Subtracting 36 leaves
        /// 18 pixels free on each side along the tighter axis once the box is centred.
        /// </summary>
        private bool Encuadrar()
        {
            bool inferior;
            if (_datos == null)
            {
                inferior = false;
            }
            else if (ActualWidth <= 36d || ActualHeight <= 36d)
            {
                inferior = false;
            }
            else
            {
                // Obstacles are left out, so the fit follows only runs, loose points, circuit
                // nodes and origin panels. An obstacle may therefore end up partly or wholly off
                // screen.
                List<Point2D> puntos = new List<Point2D>();
                foreach (Run tramo in _datos.Tramos)
                {
                    puntos.Add(tramo.EndA);
                    puntos.Add(tramo.EndB);
                }
                foreach (Outlet luz in _datos.SinCircuito)
                {
                    puntos.Add(luz.Position);
                }
                foreach (Circuit2 c1 in _datos.Circuitos)
                {
                    foreach (PanelRef nodo in c1.Nodos)
                    {
                        puntos.Add(nodo.Position);
                    }
                    if (c1.Origen != null)
                    {
                        puntos.Add(c1.Origen.Position);
                    }
                }

                if (puntos.Count == 0)
                {
                    inferior = false;
                }
                else
                {
                    _minX = puntos.Min(p => p.X);
                    double minY = puntos.Min(p => p.Y);
                    double maxX = puntos.Max(p => p.X);
                    _maxY = puntos.Max(p => p.Y);
                    // The 1E-06 floor keeps both divisions finite when every point shares the same
                    // X or the same Y.
                    double spanX = Math.Max(maxX - _minX, 1E-06);
                    double spanY = Math.Max(_maxY - minY, 1E-06);
                    // One scale for both axes keeps plan proportions. Example: a 436 by 236
                    // control and a 20 by 5 unit box give min(400/20, 200/5) = 20 pixels per unit.
                    // Then _despX = (436 - 400)/2 = 18 and _despY = (236 - 100)/2 = 68, which
                    // centres the box vertically.
                    _escala = Math.Min((ActualWidth - 36d) / spanX, (ActualHeight - 36d) / spanY);
                    if (_escala <= 0d || double.IsInfinity(_escala))
                    {
                        inferior = false;
                    }
                    else
                    {
                        _despX = (ActualWidth - spanX * _escala) / 2d;
                        _despY = (ActualHeight - spanY * _escala) / 2d;
                        inferior = true;
                    }
                }
            }

            return inferior;
        }

        private Point AlLienzo(Point2D p)
        {
            // X grows right from _minX and Y is mirrored from _maxY. With the example above, model
            // point (_minX, _maxY) lands at (18, 68).
            return new Point(_despX + (p.X - _minX) * _escala, _despY + (_maxY - p.Y) * _escala);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // The loops below read this local copy of the data.
            RouteSet datos = _datos;
            if (datos != null && Encuadrar())
            {
                // Each later draw paints over the earlier ones, so obstacles sit behind everything
                // and the scale bar is on top.
                Rect visible = new Rect(0d, 0d, ActualWidth, ActualHeight);
                foreach (Zone e in _estorbos)
                {
                    // These are the top-left and bottom-right corners of the zone's box after the
                    // Y flip; Rect normalises two corner points in any case.
                    Point a = AlLienzo(new Point2D(e.Caja.MinX, e.Caja.MaxY));
                    Point b = AlLienzo(new Point2D(e.Caja.MaxX, e.Caja.MinY));
                    Rect r = new Rect(a, b);
                    // un estorbo más pequeño que un píxel no se ve: nada que dibujar
                    if (r.Width < 1d || r.Height < 1d)
                    {
                        continue;
                    }
                    // Obstacles take no part in the fit, so ones lying entirely off the control
                    // are skipped.
                    if (!r.IntersectsWith(visible))
                    {
                        continue;
                    }
                    dc.DrawRectangle(Estorbo, _estorbo, r);
                }
                foreach (Run tramo in datos.Tramos)
                {
                    // Each run is a straight segment between its two ends; the pen shows whether
                    // it is created, its use, and whether it is a trunk.
                    dc.DrawLine(Pluma(tramo), AlLienzo(tramo.EndA), AlLienzo(tramo.EndB));
                }
                foreach (Circuit2 c1 in datos.Circuitos)
                {
                    foreach (PanelRef nodo in c1.Nodos)
                    {
                        // Every node gets the mark of its circuit's category, not of its own.
                        Marca(dc, AlLienzo(nodo.Position), c1.Categoria);
                    }
                    if (c1.Origen != null)
                    {
                        Point origen = AlLienzo(c1.Origen.Position);
                        // An 8 by 8 pixel square centred on the panel, with no outline, drawn
                        // after the circuit's nodes so it stays visible over them.
                        dc.DrawRectangle(Tablero, null, new Rect(origen.X - 4d, origen.Y - 4d, 8d, 8d));
                    }
                }
                foreach (Outlet suelta in datos.SinCircuito)
                {
                    // A loose point gets its usual mark plus a dashed ring of radius 4.8 and a
                    // diagonal slash, both in the loose-point pen, to set it apart from circuit
                    // points.
                    Point p = AlLienzo(suelta.Position);
                    Marca(dc, p, suelta.Categoria);
                    dc.DrawEllipse(null, _suelta, p, 4.8d, 4.8d);
                    dc.DrawLine(_suelta, new Point(p.X - 2.4d, p.Y - 2.4d), new Point(p.X + 2.4d, p.Y + 2.4d));
                }
                DibujarEscala(dc);
            }
        }

        /// <summary>
        /// Lápiz de un tramo: rojo discontinuo si no se crea; si no, el de su uso,
        /// más grueso cuando es troncal (soporta varios circuitos).
        /// </summary>
        private Pen Pluma(Run t)
        {
            Pen discontinuo;
            // Runs that are not created are red dashed whatever their category or number of
            // circuits.
            if (!t.SeCrea)
            {
                discontinuo = _noRuteado;
            }
            else
            {
                // More than one circuit through a run makes it a trunk; an empty or single-circuit
                // list takes the thinner pen.
                bool troncal = t.Circuitos.Count > 1;
                // Only Tomacorrientes takes the outlet pens; every other category falls back to
                // the lighting pens.
                if (t.Categoria == LoadUsage.Tomacorrientes)
                {
                    discontinuo = (troncal ? _troncalToma : _creadoToma);
                }
                else
                {
                    discontinuo = (troncal ? _troncal : _creado);
                }
            }

            return discontinuo;
        }

        /// <summary>
        /// Marca de un punto: cuadrado claro con borde los tomacorrientes; círculo
        /// ámbar claro los de luz.
        /// </summary>
        private void Marca(DrawingContext dc, Point p, LoadUsage uso)
        {
            // Any category other than Tomacorrientes gets the lighting circle; both marks span 6.4
            // pixels centred on the point.
            if (uso == LoadUsage.Tomacorrientes)
            {
                dc.DrawRectangle(Salida, _salidaBorde, new Rect(p.X - 3.2d, p.Y - 3.2d, 6.4d, 6.4d));
            }
            else
            {
                dc.DrawEllipse(Luz, _luzBorde, p, 3.2d, 3.2d);
            }
        }

        private void DibujarEscala(DrawingContext dc)
        {
            // Picks a bar length in pixels for one unit, labelled 1 m, or for five units, labelled
            // 5 m. The bar must be at least 12 pixels long and fit within the width minus 36.
            // Example: at 20 pixels per unit the bar is 20 pixels and 1 m. At 5 it would be 5
            // pixels, too short, so it becomes 25 pixels and 5 m. At 2, even 10 pixels is too
            // short and no bar is drawn.
            double real = _escala;
            if (real < 12d || real > ActualWidth - 36d)
            {
                real = _escala * 5d;
                // When one unit is already too wide, five units are wider still, so that case
                // always ends with no bar.
                if (real < 12d || real > ActualWidth - 36d)
                {
                    return;
                }
            }
            double y = ActualHeight - 10d;
            double x = 18d;
            // The length is either _escala itself or five times it, so matching it within a small
            // tolerance tells which label applies.
            string rotulo = ((Math.Abs(real - _escala) < 1E-09) ? "1 m" : "5 m");
            // The bar starts 18 pixels from the left and 10 above the bottom edge, with 3-pixel
            // ticks up and down at each end.
            dc.DrawLine(_cota, new Point(x, y), new Point(x + real, y));
            dc.DrawLine(_cota, new Point(x, y - 3d), new Point(x, y + 3d));
            dc.DrawLine(_cota, new Point(x + real, y - 3d), new Point(x + real, y + 3d));
            // PixelsPerDip from the control's DPI keeps the size-10 text rendered correctly on
            // scaled displays.
            FormattedText formato = new FormattedText(rotulo, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10d, Cota, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The label box sits 4 pixels right of the bar end, vertically centred on the bar,
            // with 2 pixels of padding around the text.
            Rect caja = new Rect(x + real + 4d, y - formato.Height / 2d - 1d, formato.Width + 4d, formato.Height + 2d);
            dc.DrawRoundedRectangle(Etiqueta, null, caja, 2d, 2d);
            dc.DrawText(formato, new Point(caja.X + 2d, caja.Y + 1d));
        }

        /// <summary>
        /// Pincel sólido de color con opacidad, ya congelado para poder compartirlo
        /// entre todos los trazos del dibujo.
        /// </summary>
        private static Brush Congelar(string hex, double opacidad)
        {
            // ConvertFromString parses the hex string into a Color; opacity is set on the brush
            // rather than in the colour's alpha.
            Color color = (Color)ColorConverter.ConvertFromString(hex);
            
            SolidColorBrush pincel = new SolidColorBrush(color)
            {
                Opacity = opacidad
            };
            // After freezing, any attempt to change the brush throws, so every pass draws with the
            // same colour.
            pincel.Freeze();
            return pincel;
        }

        /// <summary>
        /// Congela un lápiz.
        /// </summary>
        private static Pen Congelar(Pen p)
        {
            // Freezing a pen also fixes its brush and dash style, so the constructor sets
            // DashStyle before calling this.
            p.Freeze();
            return p;
        }

        #region Paleta

        /// <summary>
        /// Ámbar: tramos a crear de los circuitos de luces.
        /// </summary>
        private static readonly Brush Creado = Congelar("#E8A317", 1d);

        /// <summary>
        /// Ámbar oscuro para la troncal que recorren varios circuitos.
        /// </summary>
        private static readonly Brush Troncal = Congelar("#8A5A00", 1d);

        /// <summary>
        /// Azul: tramos a crear de los circuitos de tomacorrientes.
        /// </summary>
        private static readonly Brush CreadoToma = Congelar("#0B84A5", 1d);
        /// <summary>
        /// Static brushes are initialised before any instance exists, so the instance pen
        /// initialisers above can use them. SalidaBorde holds the same value as this outlet trunk
        /// colour.
        /// </summary>
        private static readonly Brush TroncalToma = Congelar("#05485A", 1d);

        /// <summary>
        /// Fill of the outlet square.
        /// </summary>
        private static readonly Brush Salida = Congelar("#BFE6F0", 1d);
        private static readonly Brush SalidaBorde = Congelar("#05485A", 1d);
        /// <summary>
        /// Stroke of runs that are not created, always used with the dashed pen.
        /// </summary>
        private static readonly Brush NoRuteado = Congelar("#E8352A", 1d);

        /// <summary>
        /// Índigo: punto suelto sin circuito.
        /// </summary>
        private static readonly Brush Suelta = Congelar("#5E5CE6", 1d);
        /// <summary>
        /// Fill of the lighting circle; LuzBorde holds the same value as the lighting trunk colour.
        /// </summary>
        private static readonly Brush Luz = Congelar("#FFDE9B", 1d);
        private static readonly Brush LuzBorde = Congelar("#8A5A00", 1d);

        /// <summary>
        /// Tablero de origen: cuadrado verde.
        /// </summary>
        private static readonly Brush Tablero = Congelar("#1E8E3E", 1d);

        /// <summary>
        /// Mancha gris translúcida de los estorbos: detrás de todo, semitransparente
        /// para no taparlo nada.
        /// </summary>
        private static readonly Brush Estorbo = Congelar("#8E8E93", 0.28d);
        /// <summary>
        /// Obstacle outline, translucent like the obstacle fill.
        /// </summary>
        private static readonly Brush EstorboBorde = Congelar("#6B6B70", 0.75d);
        /// <summary>
        /// Scale bar colour, used both for its lines and for the label text.
        /// </summary>
        private static readonly Brush Cota = Congelar("#8E8E93", 1d);

        /// <summary>
        /// Blanco casi opaco: detrás del número de la cota de escala, que así se lee
        /// aunque lo crucen ductos o estorbos.
        /// </summary>
        private static readonly Brush Etiqueta = Congelar("#FFFFFF", 0.92d);

        #endregion
    }
}
