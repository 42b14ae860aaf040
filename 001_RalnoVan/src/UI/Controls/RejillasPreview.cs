/*
 * Draws a plan of grid axes fitted into the control with one uniform scale, centred, with model Y
 * pointing up. Mostrar merges the vertical and horizontal axes into one list, stores the bubble
 * radius in model units and requests a redraw. OnRender works out the scale in two passes. A
 * tentative scale sizes the bubbles, and from that it reserves a margin so the bubbles fit. Each
 * axis is then drawn as a dashed line with a labelled bubble beyond its end, and also beyond its
 * start when both ends are requested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalnoVan.Helpers.NivelesRejillas;

namespace RalnoVan.UI.Controls
{
    public sealed class RejillasPreview : FrameworkElement
    {
        // Vista en planta de las rejillas: una línea de trazo por eje, con una burbuja con la etiqueta
        // en el extremo final (y también en el inicial si se piden ambos extremos). El radio de la
        // burbuja se acota en píxeles entre un mínimo y un máximo.
        private const double RadioMinimoPx = 7.0;
        private const double RadioMaximoPx = 18.0;

        private List<EjeTrazado> _ejes = new();
        /// <summary>
        /// Bubble radius in model units; it stays at 0.4 until Mostrar sets it.
        /// </summary>
        private double _radioM = 0.4;
        private bool _ambos;

        public void Mostrar(IEnumerable<EjeTrazado> verticales, IEnumerable<EjeTrazado> horizontales,
            double diametroM, bool ambosExtremos)
        {
            _ejes = verticales.Concat(horizontales).ToList();
            // A negative diameter becomes 0, which Acotar still raises to the 7 px minimum when
            // drawing.
            _radioM = Math.Max(0, diametroM / 2);
            _ambos = ambosExtremos;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var ancho = ActualWidth;
            var alto = ActualHeight;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ancho, alto));
            if (_ejes.Count == 0 || ancho < 60 || alto < 60) return;

            var minX = _ejes.Min(e => Math.Min(e.X0, e.X1));
            var maxX = _ejes.Max(e => Math.Max(e.X0, e.X1));
            var minY = _ejes.Min(e => Math.Min(e.Y0, e.Y1));
            var maxY = _ejes.Max(e => Math.Max(e.Y0, e.Y1));
            // The 1e-6 floor keeps the scale division finite when every axis shares one X or one
            // Y.
            var rangoX = Math.Max(maxX - minX, 1e-6);
            var rangoY = Math.Max(maxY - minY, 1e-6);

            // Escala tentativa para reservar margen a las burbujas con su radio acotado.
            var tentativaPx = Math.Min((ancho - 20) / rangoX, (alto - 20) / rangoY);
            // For example, with a 300×200 control, rangoX 20 and rangoY 10: the tentative scale is
            // min(280/20, 180/10) = 14, and the radius 0.4·14 = 5.6 is clamped to 7. The margin is
            // then 8 + 14 = 22, and the scale is min(256/20, 156/10) = 12.8.
            var radioTentativoPx = Acotar(_radioM * tentativaPx);
            var margen = 8 + 2 * radioTentativoPx;
            var escala = Math.Max(1e-6, Math.Min((ancho - 2 * margen) / rangoX, (alto - 2 * margen) / rangoY));

            // Radio de las burbujas en píxeles, acotado.
            var radioPx = Acotar(_radioM * escala);

            var ox = (ancho - rangoX * escala) / 2;   // +Y hacia arriba.
            var oy = (alto - rangoY * escala) / 2;
            // ox and oy centre the scaled drawing, so leftover space is split evenly on both
            // sides.
            double X(double x) => ox + (x - minX) * escala;
            double Y(double y) => oy + (maxY - y) * escala;
            Point P(double x, double y) => new(X(x), Y(y));

            var gris = Pincel("MacOSGray5", Color.FromRgb(174, 174, 178));
            var azul = Pincel("MacOSBlue", Color.FromRgb(0, 122, 255));
            var fondo = Pincel("CardBackground", Colors.White);
            var texto = Pincel("MacOSText", Color.FromRgb(29, 29, 31));

            // Dash lengths are multiples of the pen thickness, giving a long-dash, short-dash
            // line.
            Pen lapizEje = new(gris, 1.0) { DashStyle = new DashStyle(new double[] { 12, 3, 2, 3 }, 0) };
            lapizEje.Freeze();
            Pen lapizAro = new(azul, 1.2);
            lapizAro.Freeze();
            var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            foreach (var eje in _ejes)
            {
                var origen = P(eje.X0, eje.Y0);
                var fin = P(eje.X1, eje.Y1);
                dc.DrawLine(lapizEje, origen, fin);

                // Las burbujas van hacia afuera de cada extremo.
                var dir = fin - origen;
                // A zero-length axis still gets its line but no bubble, because it has no
                // direction to place one along.
                if (dir.Length < 1e-9) continue;
                dir.Normalize();
                // The centre is pushed one radius past the end, so the circle touches the axis tip
                // instead of covering it.
                Burbuja(dc, fin + dir * radioPx, radioPx, eje.Etiqueta, fondo, lapizAro, texto, dip);
                if (_ambos) Burbuja(dc, origen - dir * radioPx, radioPx, eje.Etiqueta, fondo, lapizAro, texto, dip);
            }
        }

        /// <summary>
        /// The font size is 1.1 × radius, kept between 8 and 12. The text box is one line as wide
        /// as the diameter, centred, and starts at the bubble's left edge.
        /// </summary>
        private static void Burbuja(DrawingContext ctx, Point centro, double radio, string etiqueta,
            Brush fondo, Pen aro, Brush texto, double dip)
        {
            ctx.DrawEllipse(fondo, aro, centro, radio, radio);
            var rotulo = new FormattedText(etiqueta ?? "", CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal,
                    FontWeights.Normal, FontStretches.Normal),
                Math.Max(8, Math.Min(12, radio * 1.1)), texto, dip)
            {
                MaxTextWidth = radio * 2,
                MaxLineCount = 1,
                Trimming = TextTrimming.None,
                TextAlignment = TextAlignment.Center
            };
            ctx.DrawText(rotulo, new Point(centro.X - radio, centro.Y - rotulo.Height / 2));
        }

        /// <summary>
        /// Clamps a pixel radius into the range 7 to 18; for example, 5.12 becomes 7 and 25 becomes
        /// 18.
        /// </summary>
        private static double Acotar(double radioPx) => Math.Max(RadioMinimoPx, Math.Min(RadioMaximoPx, radioPx));

        private Brush Pincel(string clave, Color respaldo) => TryFindResource(clave) as Brush ?? new SolidColorBrush(respaldo);
    }
}
