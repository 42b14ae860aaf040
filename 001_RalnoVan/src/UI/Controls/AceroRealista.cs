/*
 * Paints steel in up to three stacked strokes: a dark full-width shadow, a narrower body in the
 * given colour and a thin light highlight. Barra draws them along a straight segment and adds
 * slanted ribs. Tubo draws them along any geometry, which Poligonal can build from points with
 * trimmed, curved corners. Seccion fills a circle with an off-centre radial gradient. Every helper
 * takes a finished Color, and Tono is what mixes a brush into the base steel.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Aspecto del acero en los dibujos: un cilindro con corrugas, sombra y
    /// brillo sobre un acero mate; la sección lleva un anillo de grano metálico
    /// cuando el tamaño lo permite. El color del que selecciona tiñe el metal,
    /// no lo sobrescribe.
    /// </summary>
    internal static class AceroRealista
    {
        /// <summary>Grosor mínimo del acero.</summary>
        public const double GrosorMinimo = 1.6;
        public const double MinimoBarra = 3.4;
        /// <summary>Grosor mínimo de la barra en la vista 3D.</summary>
        public const double MinimoBarra3D = 3;
        public const double MinimoEstribo3D = 2;
        /// <summary>Grosor mínimo del estribo, menor que el de la barra.</summary>
        public const double MinimoEstribo = 2.2;

        /// <summary>
        /// Shared by Tono, both as the fallback and as the start of the mix.
        /// </summary>
        private static readonly Color Acero = Color.FromRgb(0x6B, 0x6F, 0x77);

        /// <summary>La mezcla del tinte con el metal acerado. Si no hay un
        /// color sólido, el acero queda tal cual.</summary>
        public static Color Tono(Brush? tinte, double mezcla = 0.32)
        {
            // Only a SolidColorBrush tints, so null or gradient brushes give plain steel; with the
            // default 0.32 a channel of 100 mixed toward 200 becomes 132.
            return tinte is SolidColorBrush s ? Mezclar(Acero, s.Color, mezcla) : Acero;
        }

        /// <summary>Acero que va de A a B: sombra, cuerpo y brillo en tres
        /// pasadas de la misma línea, y las corrugas encima cuando el grosor
        /// lo permite.</summary>
        public static void Barra(DrawingContext dc, Point a, Point b, double grosor, Color color, bool corrugas = true)
        {
            // The clamp means a zero or negative thickness still draws a visible bar.
            grosor = Math.Max(GrosorMinimo, grosor);
            Vector eje = b - a;
            double largo = eje.Length;
            // A near-zero segment has no direction, so it becomes a cross-section whose radius is
            // half the thickness.
            if (largo < 0.01)
            {
                Seccion(dc, a, grosor / 2, color);
                return;
            }
            eje /= largo;
            Vector normal = new Vector(-eje.Y, eje.X);
            // The flip makes the normal point up on screen, or left for a vertical bar, so the
            // highlight lands on the same side whichever end is A.
            if (normal.Y > 0 || (Math.Abs(normal.Y) < 1e-9 && normal.X > 0)) normal = -normal;

            // La sombra, el cuerpo y el brillo: tres pasadas de una misma línea.
            dc.DrawLine(Lapiz(Oscurecer(color, 0.5), grosor), a, b);
            // The body is 70% wide and shifted against the normal, so 0.21 of the thickness of
            // shadow shows on the normal side and 0.09 on the other.
            dc.DrawLine(Lapiz(color, grosor * 0.7), a - normal * (grosor * 0.06), b - normal * (grosor * 0.06));
            // Below 2.4 the highlight stripe would be under about 0.6 wide, so it is skipped.
            if (grosor >= 2.4)
                dc.DrawLine(Lapiz(Aclarar(color, 0.62, 184), grosor * 0.24), a + normal * (grosor * 0.2), b + normal * (grosor * 0.2));

            if (!corrugas || grosor < 3.2) return;
            // The spacing is at least 4, grows with the thickness, and is at least length/600, so
            // one bar never gets more than 600 ribs; thickness 5 and length 100 give max(4, 4,
            // 0.17) = 4, so 25 ribs.
            double paso = Math.Max(Math.Max(4, grosor * 0.8), largo / 600);
            int cantidad = (int)(largo / paso);
            // A bar shorter than one spacing gets no ribs.
            if (cantidad <= 0) return;
            // The rib direction leans about 22 degrees off the perpendicular toward B.
            Vector costilla = normal * 0.92 + eje * 0.38;
            costilla.Normalize();
            // Each rib spans 88% of the thickness, centred on the axis.
            double media = grosor * 0.44;
            var corrugado = new StreamGeometry();
            using (var ctx = corrugado.Open())
            {
                for (int i = 0; i < cantidad; i++)
                {
                    // Ribs sit at the middle of each step, so any leftover length is left bare at
                    // the B end.
                    Point c = a + eje * (paso * (i + 0.5));
                    // Each rib is its own open figure so no segment joins neighbours, and all of
                    // them are stroked with one pen in a single draw call.
                    ctx.BeginFigure(c - costilla * media, false, false);
                    ctx.LineTo(c + costilla * media, isStroked: true, isSmoothJoin: false);
                }
            }
            corrugado.Freeze();
            dc.DrawGeometry(null, Lapiz(Oscurecer(color, 0.38, 140), Math.Max(0.5, grosor * 0.11)), corrugado);
        }

        /// <summary>Un camino de acero cualquiera (arco, cruz, herradura): la
        /// misma sombra, cuerpo y brillo de la <see cref="Barra"/>, sin
        /// corrugas.</summary>
        public static void Tubo(DrawingContext dc, Geometry camino, double grosor, Color color)
        {
            grosor = Math.Max(GrosorMinimo, grosor);
            // Same order of passes as Barra, but nothing is offset, so the shadow shows equally on
            // both sides of the path.
            dc.DrawGeometry(null, Lapiz(Oscurecer(color, 0.5), grosor), camino);
            dc.DrawGeometry(null, Lapiz(color, grosor * 0.7), camino);
            // This highlight is softer and thinner than Barra's: lightened 0.55, alpha 156, 22%
            // wide.
            if (grosor >= 2.4)
                dc.DrawGeometry(null, Lapiz(Aclarar(color, 0.55, 156), grosor * 0.22), camino);
        }

        /// <summary>
        /// Fewer than two points draws nothing, which also keeps Poligonal from reading the first
        /// point of an empty list.
        /// </summary>
        public static void Tubo(DrawingContext dc, System.Collections.Generic.IList<Point> puntos, bool cerrada, double grosor, Color color, double radio = 0)
        {
            if (puntos.Count < 2) return;
            Tubo(dc, Poligonal(puntos, cerrada, radio), grosor, color);
        }

        /// <summary>El corte visto de frente: círculo acerado con la luz
        /// arriba a la izquierda, la sombra abajo y un contorno oscuro.</summary>
        public static void Seccion(DrawingContext dc, Point centro, double radio, Color color)
        {
            // The radius is clamped like a thickness, so a zero radius still draws a circle of
            // radius 1.6.
            radio = Math.Max(GrosorMinimo, radio);
            var relleno = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.3, 0.28),
                Center = new Point(0.42, 0.4),
                RadiusX = 0.72,
                RadiusY = 0.72,
                GradientStops = { new GradientStop(Aclarar(color, 0.62), 0), new GradientStop(color, 0.48), new GradientStop(Oscurecer(color, 0.42), 1) }
            };
            relleno.Freeze();
            // The outline is 12% of the radius but at least 0.6 wide.
            dc.DrawEllipse(relleno, Lapiz(Oscurecer(color, 0.62), Math.Max(0.6, radio * 0.12)), centro, radio, radio);
            // El grano del metal: un anillo interior punteado.
            if (radio < 4) return;
            // Reached only for a radius of 4 or more; the ring sits at 84% of the radius with
            // alpha 96, so the fill shows through it.
            var grano = new Pen(new SolidColorBrush(Oscurecer(color, 0.3, 96)),
                Math.Max(0.5, radio * 0.1))
            { DashStyle = new DashStyle(new double[] { 1.1, 1.3 }, 0) };
            grano.Freeze();
            dc.DrawEllipse(null, grano, centro, radio * 0.84, radio * 0.84);
        }

        /// <summary>La poligonal vuelta geometría, con las esquinas redondeadas
        /// cuando el radio lo pide.</summary>
        public static Geometry Poligonal(System.Collections.Generic.IList<Point> puntos, bool cerrada, double radio)
        {
            int n = puntos.Count;
            var fig = new StreamGeometry();
            using (var ctx = fig.Open())
            {
                // Two points have no corner to round, so they are joined with straight segments,
                // as they are when no radius is asked for.
                if (radio <= 0.01 || n < 3)
                {
                    ctx.BeginFigure(puntos[0], false, cerrada);
                    for (int i = 1; i < n; i++) ctx.LineTo(puntos[i], true, true);
                }
                else if (cerrada)
                {
                    // Returns where the curve leaves the incoming edge and sets despues to where
                    // it meets the outgoing edge; r is capped at 45% of the shorter edge so
                    // corners sharing an edge cannot overlap, e.g. edges 10 and 4 with radio 5
                    // give r = 1.8.
                    Point Antes(int i, out Point despues)
                    {
                        var p = puntos[i];
                        // Indices wrap, so the first and last points are each other's neighbours.
                        var pa = puntos[(i - 1 + n) % n];
                        var pd = puntos[(i + 1) % n];
                        var va = pa - p; var vd = pd - p;
                        double r = Math.Min(radio, Math.Min(va.Length, vd.Length) * 0.45);
                        va.Normalize(); vd.Normalize();
                        despues = p + vd * r;
                        return p + va * r;
                    }
                    // The figure starts where corner 0's curve ends, and corner 0 is drawn last,
                    // so the closed outline has no sharp seam.
                    Antes(0, out var primero_fin);
                    ctx.BeginFigure(primero_fin, false, true);
                    for (int i = 1; i < n; i++)
                    {
                        var entra = Antes(i, out var sale);
                        ctx.LineTo(entra, true, true);
                        // The vertex itself is the Bézier control point, so the curve bends toward
                        // the corner without reaching it.
                        ctx.QuadraticBezierTo(puntos[i], sale, true, true);
                    }
                    ctx.LineTo(Antes(0, out _), true, true);
                    ctx.QuadraticBezierTo(puntos[0], primero_fin, true, true);
                }
                else
                {
                    // Only interior indices 1 to n-2 are passed in, so i-1 and i+1 need no
                    // wrapping.
                    Point Antes(int i, out Point despues)
                    {
                        var p = puntos[i];
                        var pa = puntos[i - 1];
                        var pd = puntos[i + 1];
                        var va = pa - p; var vd = pd - p;
                        double r = Math.Min(radio, Math.Min(va.Length, vd.Length) * 0.45);
                        va.Normalize(); vd.Normalize();
                        despues = p + vd * r;
                        return p + va * r;
                    }
                    // Open paths keep their real end points; only interior corners are rounded.
                    ctx.BeginFigure(puntos[0], false, false);
                    for (int i = 1; i < n - 1; i++)
                    {
                        var entra = Antes(i, out var sale);
                        ctx.LineTo(entra, true, true);
                        ctx.QuadraticBezierTo(puntos[i], sale, true, true);
                    }
                    ctx.LineTo(puntos[n - 1], true, true);
                }
            }
            fig.Freeze();
            return fig;
        }

        /// <summary>
        /// Round caps and joins give rounded bar ends and corners; every call builds a new frozen
        /// pen.
        /// </summary>
        private static Pen Lapiz(Color color, double grosor)
        {
            var p = new Pen(new SolidColorBrush(color), grosor)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Interpolates every channel, alpha included; a t from 0 to 1 keeps each channel within
        /// 0..255.
        /// </summary>
        private static Color Mezclar(Color a, Color b, double t) => Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        /// <summary>
        /// Scales RGB toward zero and replaces alpha, e.g. a channel of 200 with f 0.5 gives 100.
        /// </summary>
        private static Color Oscurecer(Color c, double f, byte alfa = 255) => Color.FromArgb(alfa, (byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));
        /// <summary>
        /// Moves each channel the fraction f toward 255, e.g. a channel of 100 with f 0.62 gives
        /// 196.
        /// </summary>
        private static Color Aclarar(Color c, double f, byte alfa = 255) => Color.FromArgb(alfa, (byte)(c.R + (255 - c.R) * f), (byte)(c.G + (255 - c.G) * f), (byte)(c.B + (255 - c.B) * f));
    }
}
