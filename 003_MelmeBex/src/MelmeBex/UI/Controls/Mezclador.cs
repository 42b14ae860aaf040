/*
 * Draws and scales two console-style value controls that share the ControlMezclador base: a
 * vertical fader and a rotary knob. Each one overrides ValorDesdeArrastre to turn a pointer
 * gesture into a value. The fader also overrides ValorEnPunto, and SaltaAlPulsar returns true.
 * Rendering reads Minimum, Maximum, Value, Fraccion and the accent colour from the base class. All
 * drawing happens in OnRender, so the picture reflects whatever those values hold when WPF asks
 * for a render.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelmeBex.UI.Controls
{
    /// <summary>
    /// Fader lineal estilo consola: surco recesado y capuchón con estrías. Muestra la escala
    /// a la izquierda y el tramo recorrido encendido con el acento.
    /// </summary>
    public sealed class Fader : ControlMezclador
    {
        private static readonly Brush Surco = Congelado(new SolidColorBrush(Color.FromRgb(44, 44, 46)));
        private static readonly Pen BordeSurco = Lapiz(new SolidColorBrush(Color.FromRgb(28, 28, 30)), 1, false);
        private static readonly Brush Sombra = Congelado(new SolidColorBrush(Color.FromArgb(56, 0, 0, 0)));
        private static readonly Pen BordeTapa = Lapiz(new SolidColorBrush(Color.FromRgb(142, 142, 147)), 1, false);
        private static readonly Pen Estria = Lapiz(new SolidColorBrush(Color.FromRgb(154, 154, 160)), 1, false);

        private static readonly Brush Tapa = Congelado(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(253, 253, 254), 0),
            new GradientStop(Color.FromRgb(230, 230, 234), 0.55),
            new GradientStop(Color.FromRgb(201, 201, 207), 1)
        }, 90));

        /// <summary>Margen interior del surco (la maneta no se sale de él).</summary>
        private const double Margen = 11;

        /// <summary>Marcas de la escala; solo se dibujan las que caen dentro del rango.</summary>
        private static readonly double[] Escala = { 100, 75, 50, 25, 10 };

        public Fader() => Cursor = Cursors.Hand;

        /// <summary>
        /// The fader answers true here. The knob does not override it.
        /// </summary>
        protected override bool SaltaAlPulsar => true;

        private double Arriba => Margen;
        /// <summary>
        /// The groove's usable span runs from Margen down to ActualHeight minus Margen. The top of
        /// the track is the maximum and the bottom is the minimum.
        /// </summary>
        private double Abajo => ActualHeight - Margen;

        // -------------------------------------------------------- geometría

        private double Y(double valor)
        {
            // Maps a value to a pixel row, clamped to the track. With Minimum 0, Maximum 100 and
            // height 200, the track spans 11..189, so value 50 gives 189 - 0.5*178 = 100. An empty
            // or inverted range puts everything at the bottom.
            double rango = Maximum - Minimum;
            double frac = rango <= 0 ? 0 : (valor - Minimum) / rango;
            return Abajo - Math.Max(0, Math.Min(1, frac)) * (Abajo - Arriba);
        }

        protected override double ValorEnPunto(Point punto)
        {
            // The inverse of Y. The divisor is floored at 1 so a control shorter than twice Margen
            // cannot divide by zero. With the same 200-pixel example, y = 100 gives frac 0.5 and
            // value 50. Points above or below the track clamp to Maximum or Minimum.
            double alto = Math.Max(1, Abajo - Arriba);
            double frac = (Abajo - punto.Y) / alto;
            return Minimum + Math.Max(0, Math.Min(1, frac)) * (Maximum - Minimum);
        }

        /// <summary>
        /// Dragging ignores where the gesture started: the cap jumps to follow the pointer's
        /// absolute height.
        /// </summary>
        protected override double ValorDesdeArrastre(Point inicio, Point actual, double valorInicio)
            => ValorEnPunto(actual);

        // ---------------------------------------------------------- dibujo

        private const double Segmento = 3;
        private const double Separacion = 1.5;

        protected override void OnRender(DrawingContext dc)
        {
            double ancho = ActualWidth, alto = ActualHeight;
            // Painting a transparent rectangle over the whole area makes every pixel hit-testable,
            // so clicks between the scale and the groove still reach the control.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ancho, alto));
            // Below 32 pixels only the hit area is drawn.
            if (alto < 32) return;

            Brush tinta = Recurso("MacOSTextTertiary", Brushes.Gray);
            Pen lapizTinta = Lapiz(tinta, 1, false);

            // Escala: valor en tinta y una marca corta junto a la franja.
            double franja = Math.Round(ancho / 2 + 6);
            foreach (double marca in Escala)
            {
                if (marca < Minimum || marca > Maximum) continue;
                // Rounding and then adding half a pixel puts the one-pixel tick on a pixel centre,
                // so it renders sharp instead of blurred across two rows.
                double y = Math.Round(Y(marca)) + 0.5;
                FormattedText texto = Texto(marca.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            8.5, tinta);
                // Labels are right-aligned against a point 12 pixels left of the groove centre,
                // and vertically centred on their tick.
                dc.DrawText(texto, new Point(franja - 12 - texto.Width, y - texto.Height / 2));
                dc.DrawLine(lapizTinta, new Point(franja + 7, y), new Point(franja + 12, y));
            }

            // Surco: recesado, con los tramos apagados a la espera de la maneta.
            Rect surco = new Rect(franja - 3.5, Arriba - 2, 7, Abajo - Arriba + 4);
            dc.DrawRoundedRectangle(Surco, BordeSurco, surco, 3.5, 3.5);

            Color acento = ColorAcento;
            SolidColorBrush encendido = new SolidColorBrush(acento);
            SolidColorBrush apagado = new SolidColorBrush(Color.FromArgb(48, acento.R, acento.G, acento.B));
            encendido.Freeze(); apagado.Freeze();

            double ySuelo = Y(Value);
            // Segments are laid from the bottom upward, 3 pixels tall with a 4.5-pixel pitch,
            // until the top margin is reached.
            for (double tope = Abajo - 3; tope >= Arriba - 0.5; tope -= Segmento + Separacion)
            {
                // A segment is lit when it sits at or below the cap's row. For example, with the
                // cap at row 100, a segment whose top is at 98.5 gives 100 >= 100 and is lit.
                bool activo = tope + Separacion >= ySuelo;
                dc.DrawRectangle(activo ? encendido : apagado, null,
                                 new Rect(franja - 2, tope, 4, Segmento));
            }

            // Maneta: sombra, cuerpo degradado, dos estrías y la raya de referencia.
            Rect hu = new Rect(franja - 15, ySuelo - 8, 30, 16);
            // The shadow is drawn first and shifted 1.5 pixels down, so the body painted next
            // covers all of it except a thin lower edge.
            dc.DrawRoundedRectangle(Sombra, null, new Rect(hu.X, hu.Y + 1.5, hu.Width, hu.Height), 3, 3);
            dc.DrawRoundedRectangle(Tapa, BordeTapa, hu, 3, 3);
            dc.DrawLine(Estria, new Point(hu.Left + 5, ySuelo - 4.5), new Point(hu.Right - 5, ySuelo - 4.5));
            dc.DrawLine(Estria, new Point(hu.Left + 5, ySuelo + 4.5), new Point(hu.Right - 5, ySuelo + 4.5));
            // The reference line across the cap uses the accent colour, so the cap carries the
            // same colour as the lit track.
            dc.DrawLine(Lapiz(encendido, 2, false),
                        new Point(hu.Left + 3, ySuelo), new Point(hu.Right - 3, ySuelo));
        }
    }

    /// <summary>
    /// Perilla estilo consola: arco de fondo y arco del valor encendidos con el acento,
    /// cuerpo claro con degradado de aluminio. El gesto es vertical (hacia arriba sube).
    /// </summary>
    public sealed class Perilla : ControlMezclador
    {
        private static readonly Brush Cuerpo = Congelado(new LinearGradientBrush(
            Color.FromRgb(255, 255, 255), Color.FromRgb(199, 199, 204), 90));
        private static readonly Brush Tapa = Congelado(new LinearGradientBrush(
            Color.FromRgb(229, 229, 234), Color.FromRgb(247, 247, 249), 90));
        private static readonly Pen BordeCuerpo = Lapiz(new SolidColorBrush(Color.FromRgb(142, 142, 147)), 1, false);
        private static readonly Brush Sombra = Congelado(new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)));
        private static readonly Pen Aguja = Lapiz(new SolidColorBrush(Color.FromRgb(28, 28, 30)), 2, true);

        /// <summary>Ángulos: <c>Math.Cos</c>/<c>Sin</c> en WPF miran hacia abajo, de modo que
        /// 135° cae abajo‑izquierda y 405° (=45°) abajo‑derecha: el arco pasa por arriba.</summary>
        private const double Inicio = 135;
        /// <summary>
        /// 270 degrees starting at 135 ends at 405, leaving a 90-degree gap centred at the bottom.
        /// </summary>
        private const double Barrido = 270;

        public Perilla() => Cursor = Cursors.SizeNS;

        /// <summary>
        /// Relative gesture: moving up raises the value, and 140 pixels of travel covers the whole
        /// range. For range 0..1, dragging 70 pixels up from 0.2 gives 0.7. This method does not
        /// clamp, so a long drag can return a value outside the range.
        /// </summary>
        protected override double ValorDesdeArrastre(Point inicio, Point actual, double valorInicio)
            => valorInicio + (inicio.Y - actual.Y) * (Maximum - Minimum) / 140.0;

        protected override void OnRender(DrawingContext dc)
        {
            double ancho = ActualWidth, alto = ActualHeight;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ancho, alto));

            // Two pixels of slack keep the 3-pixel arc stroke inside the control. Below a radius
            // of 8 the knob is not drawn.
            double radio = Math.Min(ancho, alto) / 2 - 2;
            if (radio < 8) return;
            Point centro = new Point(ancho / 2, alto / 2);

            Pen lapizArco = Lapiz(Recurso("MacOSGray3", Brushes.LightGray), 3, true);
            dc.DrawGeometry(null, lapizArco, Arco(centro, radio - 1.5, Inicio, Inicio + Barrido));

            double angulo = Inicio + Barrido * Fraccion;
            // A near-zero fraction would produce an arc whose start and end coincide, so the value
            // arc is skipped.
            if (Fraccion > 0.002)
                dc.DrawGeometry(null, Lapiz(Acento, 3, true), Arco(centro, radio - 1.5, Inicio, angulo));

            // The body is inset 6 pixels so the arcs, stroked at radius minus 1.5, stay visible
            // around it.
            double rCuerpo = radio - 6;
            dc.DrawEllipse(Sombra, null, new Point(centro.X, centro.Y + 1.2), rCuerpo, rCuerpo);
            dc.DrawEllipse(Cuerpo, BordeCuerpo, centro, rCuerpo, rCuerpo);
            dc.DrawEllipse(Tapa, null, centro, rCuerpo - 3, rCuerpo - 3);
            // The needle runs from a quarter of the body radius out to just inside the cap, along
            // the same angle where the value arc ends.
            dc.DrawLine(Aguja, Punto(centro, rCuerpo * 0.25, angulo), Punto(centro, rCuerpo - 3.5, angulo));
        }

        // --------------------------------------------------------- geometrías

        private static Geometry Arco(Point centro, double radio, double desde, double hasta)
        {
            PathFigure figura = new PathFigure { StartPoint = Punto(centro, radio, desde), IsClosed = false };
            // The large-arc flag is needed for sweeps over 180 degrees. Without it, a 270-degree
            // span would be drawn the short way round. Clockwise on screen matches increasing
            // angles, because y grows downward.
            figura.Segments.Add(new ArcSegment(Punto(centro, radio, hasta), new Size(radio, radio), 0,
                                               hasta - desde > 180, SweepDirection.Clockwise, true));
            PathGeometry g = new PathGeometry();
            g.Figures.Add(figura);
            g.Freeze();
            return g;
        }

        private static Point Punto(Point centro, double radio, double grados)
        {
            double r = grados * Math.PI / 180;
            // Converts degrees to radians. Sine is added to Y, so positive angles point below the
            // centre.
            return new Point(centro.X + Math.Cos(r) * radio, centro.Y + Math.Sin(r) * radio);
        }
    }
}
