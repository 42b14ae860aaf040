/*
 * Draws a pipe run flat in a chosen view. Each 3D point is projected onto the view's right and
 * forward axes. The projected bounding box is scaled uniformly to fit inside the margin and then
 * centred. Pintar stores the run and the axes and asks for a redraw. OnRender calls Encuadrar
 * first, because Encuadrar fills the scale and offset fields that AlLienzo reads. Horizontal
 * tramos are drawn as lines and vertical ones as markers with a height label; the start dot comes
 * first and the end ring and heading ray last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrainVent;
using Electrical.Catalog;

namespace SelreTix.UI.Controls
{
    /// <summary>
    /// Recorrido del tubo en la vista: los tramos verticales se marcan donde
    /// ocurren, con el sentido de la subida o la bajada y su cota.
    /// </summary>
    public sealed class TuboCanvas : Canvas
    {
        private static readonly Brush Tubo = Congelar("#E8A317", 1);
        private static readonly Brush TuboBorde = Congelar("#8A5A00", 1);
        // Verde de la flecha de subida, azul del descenso. Rojo del extremo.
        private static readonly Brush Subida = Congelar("#1E8E3E", 1);
        private static readonly Brush Bajada = Congelar("#0A84C8", 1);
        private static readonly Brush Arranque = Congelar("#5E5CE6", 1);
        private static readonly Brush Punta = Congelar("#E8352A", 1);
        private static readonly Brush Etiqueta = Congelar("#FFFFFF", 0.92);
        private static readonly Brush Texto = Congelar("#3A3A3C", 1);

        /// <summary>
        /// Pixels kept clear on every side. A canvas no wider or no taller than twice this draws
        /// nothing.
        /// </summary>
        private const double MARGEN = 20;

        private readonly Pen _tubo;
        private readonly Pen _guia;

        private Route? _trazo;

        private ViewAxes _vista = new();
        private double _escala = 1;
        private double _despX;
        private double _despY;
        private double _minX;
        private double _maxY;

        public TuboCanvas()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            SnapsToDevicePixels = true;

            _tubo = Congelar(new Pen(Tubo, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            _guia = Congelar(new Pen(TuboBorde, 1) { DashStyle = new DashStyle(new[] { 3.0, 3 }, 0) });
            // Framing depends on ActualWidth and ActualHeight, so a resize has to trigger a
            // redraw.
            SizeChanged += (_, _) => InvalidateVisual();
        }

        /// <summary>
        /// Pintar el recorrido. Único punto de entrada: trazo y vista en una
        /// sola llamada y un solo InvalidateVisual dentro.
        /// </summary>
        public void Pintar(Route? trazo, ViewAxes? vista)
        {
            _trazo = trazo;
            // A null view falls back to default axes, so Aplanar always has axes to dot with.
            _vista = vista ?? new ViewAxes();
            InvalidateVisual();
        }

        /// <summary>
        /// Plane X and Y are the dot products with the view's right and forward axes.
        /// </summary>
        private Point2D Aplanar(Point3 p) => new(p.Dot(_vista.Derecha), p.Dot(_vista.Adelante));

        private bool Encuadrar()
        {
            if (_trazo is null)
                return false;

            if (ActualWidth <= MARGEN * 2 || ActualHeight <= MARGEN * 2)
                return false;

            var todos = new List<Point2D> { Aplanar(_trazo.Origen) };
            foreach (var tramo in _trazo.Tramos)
            {
                todos.Add(Aplanar(tramo.Start));
                todos.Add(Aplanar(tramo.End));
            }

            _minX = todos.Min(p => p.X);
            var minY = todos.Min(p => p.Y);
            var maxX = todos.Max(p => p.X);
            _maxY = todos.Max(p => p.Y);

            // The 0.5 floor stops a single point, or a run lying along one axis, from dividing by
            // zero and zooming without limit.
            var contenidoX = Math.Max(maxX - _minX, 0.5);
            var contenidoY = Math.Max(_maxY - minY, 0.5);

            // One scale serves both axes, so proportions hold and the tighter axis wins. Example:
            // a 440x240 canvas leaves 400x200; content of 10 by 2 gives 40 and 100, so the scale
            // is 40 and the drawing is 400x80.
            _escala = Math.Min(
                (ActualWidth - MARGEN * 2) / contenidoX,
                (ActualHeight - MARGEN * 2) / contenidoY);

            if (_escala <= 0 || double.IsInfinity(_escala))
                return false;

            // These offsets centre the scaled box. With the numbers above they are (440-400)/2 =
            // 20 and (240-80)/2 = 80.
            _despX = (ActualWidth - contenidoX * _escala) / 2;
            _despY = (ActualHeight - contenidoY * _escala) / 2;
            return true;
        }

        /// <summary>
        /// Y is flipped through _maxY because screen Y grows downward. The highest plane point
        /// lands at the top offset and _minX lands at the left offset.
        /// </summary>
        private Point AlLienzo(Point2D p) => new(
            _despX + (p.X - _minX) * _escala,
            _despY + (_maxY - p.Y) * _escala);

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var t = _trazo;
            if (t is null || !Encuadrar())
                return;

            var arranque = AlLienzo(Aplanar(t.Origen));
            dc.DrawEllipse(Arranque, null, arranque, 4, 4);

            foreach (var tramo in t.Tramos)
            {
                var a = AlLienzo(Aplanar(tramo.Start));
                var b = AlLienzo(Aplanar(tramo.End));

                // A vertical tramo gets a ring and a dot at its start instead of a line. Rise or
                // drop comes from comparing end Z with start Z, and the label 22 px above shows
                // the end height.
                if (tramo.Vertical)
                {
                    var sube = tramo.End.Z > tramo.Start.Z;
                    dc.DrawEllipse(null, new Pen(sube ? Subida : Bajada, 2.2), a, 7, 7);
                    dc.DrawEllipse(sube ? Subida : Bajada, null, a, 2.5, 2.5);
                    Rotulo(dc, Cota(tramo.End.Z), new Point(a.X, a.Y - 22));
                }
                else
                {
                    dc.DrawLine(_tubo, a, b);
                }
            }

            // El extremo siempre se dibuja, también si el último tramo es vertical.
            var punta = AlLienzo(Aplanar(t.Punta));
            dc.DrawEllipse(null, new Pen(Punta, 2), punta, 4.5, 4.5);

            DibujarRumbo(dc, t, punta);
        }

        /// <summary>
        /// Rumbo del recorrido: un rayo corto que parte del extremo. Sin
        /// dirección en la vista no se dibuja.
        /// </summary>
        private void DibujarRumbo(DrawingContext dc, Route t, Point punta)
        {
            if (t.Rumbo is null || t.EsVertical)
                return;

            // Se mira la dirección, no la posición: el encuadre es un
            // desplazamiento y rota con la vista igual que cualquier punto.
            var v = Aplanar(t.Rumbo.Value);
            // A heading that projects to almost nothing in this view has no direction to show.
            if (Math.Abs(v.X) < 1e-6 && Math.Abs(v.Y) < 1e-6)
                return;

            const double LARGO = 26;
            // The ray length is fixed in pixels and is not scaled with the drawing. Its Y is
            // subtracted because screen Y grows downward.
            var fin = new Point(punta.X + v.X * LARGO, punta.Y - v.Y * LARGO);
            dc.DrawLine(_guia, punta, fin);
            dc.DrawEllipse(TuboBorde, null, fin, 2.5, 2.5);
        }

        private void Rotulo(DrawingContext dc, string texto, Point donde)
        {
            var ft = new FormattedText(
                texto,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                10,
                Texto,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // The label is centred horizontally on the point, its top sits at the given Y, and it
            // has 3 px of side padding.
            var fondo = new Rect(
                donde.X - ft.Width / 2 - 3,
                donde.Y,
                ft.Width + 6,
                ft.Height + 2);

            dc.DrawRoundedRectangle(Etiqueta, null, fondo, 3, 3);
            dc.DrawText(ft, new Point(fondo.X + 3, fondo.Y + 1));
        }

        /// <summary>
        /// Two decimals in the current culture with a leading plus; for example, 3.456 gives
        /// "+3.46".
        /// </summary>
        private static string Cota(double metros)
            => metros.ToString("+0.00;-0.00;+0.00", CultureInfo.CurrentCulture);

        /// <summary>
        /// A frozen brush is immutable, so each static instance can be shared by every canvas and
        /// every render.
        /// </summary>
        private static Brush Congelar(string hex, double opacidad)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var pincel = new SolidColorBrush(color) { Opacity = opacidad };
            pincel.Freeze();
            return pincel;
        }

        private static Pen Congelar(Pen p)
        {
            p.Freeze();
            return p;
        }
    }
}
