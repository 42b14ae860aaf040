/*
 * Draws what the ceiling window hands it: the room outline, each piece's loops and each spot.
 * Mostrar stores the three inputs and redraws; Vista switches between an isometric view (pieces
 * lowered by their depth) and a plan. Redibujar clears every child and fits the room to the
 * control, so it also runs on every resize.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MelmeBex.Models.CieloPlafon;

namespace MelmeBex.UI.Controls
{
    /// <summary>Vista previa del cielo: recinto, piezas y spots, en planta o isométrica.</summary>
    public sealed class CieloCanvas : Canvas
    {
        private const double MargenPx = 16;
        private static readonly double Cos30 = Math.Cos(Math.PI / 6), Sin30 = 0.5;

        private Recinto _recinto;
        private CieloResultado _resultado;
        private VistaCielo _vista = VistaCielo.Iso;

        public CieloCanvas()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            SizeChanged += (s, e) => Redibujar();
        }

        public VistaCielo Vista
        {
            get => _vista;
            set { _vista = value; Redibujar(); }
        }

        /// <summary>Recibe el recinto, el resultado (puede ser null) y los parámetros usados.</summary>
        public void Mostrar(Recinto recinto, CieloResultado resultado, ParametrosCielo parametros)
        {
            _recinto = recinto;
            _resultado = resultado;
            Redibujar();
        }

        private Point Proyectar(double x, double y, double z)
            => _vista == VistaCielo.Planta ? new Point(x, -y) : new Point((x - y) * Cos30, (x + y) * Sin30 * -1 + z);

        private void Redibujar()
        {
            Children.Clear();
            if (_recinto == null || ActualWidth <= 2 * MargenPx || ActualHeight <= 2 * MargenPx) return;

            var figuras = new List<(List<Point> puntos, Brush relleno, Brush borde)>();
            figuras.Add((_recinto.Contorno.Select(p => Proyectar(p.X, p.Y, 0)).ToList(), null, Brushes.Gray));
            foreach (var hueco in _recinto.Huecos)
                figuras.Add((hueco.Select(p => Proyectar(p.X, p.Y, 0)).ToList(), null, Brushes.DarkGray));
            if (_resultado != null)
            {
                foreach (var pieza in _resultado.Piezas)
                    foreach (var lazo in pieza.Lazos)
                        figuras.Add((lazo.Muestreo().Select(p => Proyectar(p.X, p.Y, pieza.AbajoM)).ToList(),
                            pieza.EsHalo ? Brushes.LightGoldenrodYellow : Brushes.WhiteSmoke, Brushes.SteelBlue));
                foreach (var spot in _resultado.Spots)
                    figuras.Add((Lazo.Circulo(spot.Centro, spot.DiametroM / 2).Muestreo(24)
                        .Select(p => Proyectar(p.X, p.Y, spot.DescuelgueM)).ToList(), Brushes.Gold, Brushes.DarkGoldenrod));
            }

            var todos = figuras.SelectMany(f => f.puntos).ToList();
            if (todos.Count == 0) return;
            double minX = todos.Min(p => p.X), maxX = todos.Max(p => p.X);
            double minY = todos.Min(p => p.Y), maxY = todos.Max(p => p.Y);
            double escala = Math.Min((ActualWidth - 2 * MargenPx) / Math.Max(1e-6, maxX - minX),
                                     (ActualHeight - 2 * MargenPx) / Math.Max(1e-6, maxY - minY));
            double dx = (ActualWidth - (maxX - minX) * escala) / 2, dy = (ActualHeight - (maxY - minY) * escala) / 2;

            foreach (var (puntos, relleno, borde) in figuras)
            {
                var poly = new Polygon { Stroke = borde, StrokeThickness = 1, Fill = relleno };
                foreach (var p in puntos) poly.Points.Add(new Point(dx + (p.X - minX) * escala, dy + (p.Y - minY) * escala));
                Children.Add(poly);
            }
        }
    }
}
