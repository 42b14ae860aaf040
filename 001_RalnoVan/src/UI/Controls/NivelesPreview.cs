/*
 * Draws a side view of floor levels on a vertical axis, with the highest level at the top margin
 * and the lowest at the bottom margin. Mostrar stores the levels sorted by elevation and requests
 * a redraw, and OnRender reads only that stored list. Each level gets a tick on the axis. A label
 * with its name and elevation is drawn on the right unless it would crowd the last drawn label.
 * The drop from the level above is written on the left, midway between the two.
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
    public sealed class NivelesPreview : FrameworkElement
    {
        // Vista lateral de los niveles: un eje vertical con una marca por cota; a la derecha el rótulo
        // con la cota y, a la izquierda, la distancia al nivel anterior en metros.
        private const double MargenVertical = 18;
        private const double Marca = 10;
        private const double SeparacionMinimaRotulos = 15;

        /// <summary>
        /// Sorted highest first by Mostrar, so index 0 is the top elevation and the last index is
        /// the bottom one, which OnRender relies on.
        /// </summary>
        private List<(string Clave, double Cota)> _niveles = new();

        public void Mostrar(IEnumerable<(string Clave, double Cota)> niveles)
        {
            _niveles = niveles.OrderByDescending(n => n.Cota).ToList();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var ancho = ActualWidth;
            var alto = ActualHeight;
            // The transparent fill covers the whole area even when nothing else is drawn.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ancho, alto));
            // Nothing is drawn when there are no levels or when the control is smaller than 60 by
            // 60.
            if (_niveles.Count == 0 || ancho < 60 || alto < 60) return;

            var azul = Pincel("MacOSBlue", Color.FromRgb(0, 122, 255));
            var texto = Pincel("MacOSText", Color.FromRgb(29, 29, 31));
            var texto2 = Pincel("MacOSTextSecondary", Color.FromRgb(110, 110, 115));
            var lapiz = new Pen(azul, 2.0) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            lapiz.Freeze();
            var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // The axis sits at 30 % of the width, capped at 64; for example, a width of 150 gives
            // 45 and a width of 400 gives 64.
            var xEje = Math.Min(64, ancho * 0.30);
            var alturaUtil = alto - 2 * MargenVertical;
            var topeCota = _niveles[0].Cota;
            var inferiorCota = _niveles[_niveles.Count - 1].Cota;
            var rango = topeCota - inferiorCota;
            // Maps an elevation linearly so the top level lands at MargenVertical and the bottom
            // level at alto − MargenVertical. For example, with alto 200, top 10 and bottom 0,
            // alturaUtil is 164 and elevation 5 maps to 18 + 0.5·164 = 100. If every level shares
            // one elevation, all of them go to mid-height.
            double Y(double c) => rango < 1e-9 ? alto / 2 : MargenVertical + (topeCota - c) / rango * alturaUtil;

            dc.DrawLine(lapiz, new Point(xEje, Y(topeCota)), new Point(xEje, Y(inferiorCota)));

            // Starts at negative infinity so the first level always gets a label.
            double ultimoRotuloY = double.NegativeInfinity;
            for (var i = 0; i < _niveles.Count; i++)
            {
                var (etiqueta, cota) = _niveles[i];
                var y = Y(cota);
                dc.DrawLine(lapiz, new Point(xEje - 1, y), new Point(xEje + Marca, y));

                var esUltimo = i == _niveles.Count - 1;
                // Because the list is sorted downward, y grows with i. A label needs 15 px of
                // clearance from the last drawn one, but the bottom level needs only 12, which
                // makes the lowest level more likely to keep its label.
                if (y - ultimoRotuloY >= SeparacionMinimaRotulos || (esUltimo && y - ultimoRotuloY >= 12))
                {
                    var rot = Texto(etiqueta + "  " + NumeroTabla.Cota(cota), 11.5, texto, dip);
                    // The text width never drops below one tick length, even in narrow controls.
                    rot.MaxTextWidth = Math.Max(Marca, ancho - xEje - Marca - 8);
                    rot.MaxLineCount = 1;
                    rot.Trimming = TextTrimming.CharacterEllipsis;
                    dc.DrawText(rot, new Point(xEje + Marca + 4, y - rot.Height / 2));
                    ultimoRotuloY = y;
                }

                // The first level has no level above it, so it gets no spacing text.
                if (i == 0) continue;
                var yZ = Y(_niveles[i - 1].Cota);
                // The spacing text is skipped when the two ticks are less than 18 px apart.
                if (y - yZ < MargenVertical) continue;
                // The difference is never negative because the list is sorted from highest to
                // lowest.
                var alineada = Texto(NumeroTabla.Metros(_niveles[i - 1].Cota - cota), 11.0, texto2, dip);
                var x = xEje - Marca - alineada.Width;
                // The text is dropped entirely when it would start left of the control's edge.
                if (x >= 0)
                    dc.DrawText(alineada, new Point(x, (y + yZ) / 2 - alineada.Height / 2));
            }
        }

        /// <summary>
        /// Uses the themed brush when the resource exists; otherwise it falls back to the given
        /// colour.
        /// </summary>
        private Brush Pincel(string clave, Color respaldo) => TryFindResource(clave) as Brush ?? new SolidColorBrush(respaldo);

        private static FormattedText Texto(string s, double tamano, Brush color, double dip) =>
            new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                tamano, color, dip);
    }
}
