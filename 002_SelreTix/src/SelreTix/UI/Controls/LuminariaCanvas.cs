/*
 * The luminaire layout drawing of ColocarIluminariasWindow, built in code as no part held it: it
 * draws the room outline and each planned luminaire point, optionally with its spacing, and
 * declares the editing events the window listens to; it has no editing gestures of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Electrical.Catalog;

namespace SelreTix.UI.Controls
{
    public sealed class LuminariaCanvas : Canvas
    {
        public IReadOnlyList<PlacementSpec> Tipos { get; set; } = Array.Empty<PlacementSpec>();
        public long TipoPorDefecto { get; set; }
        public bool Acotar { get; set; }

        public event EventHandler Cambiando;
        public event EventHandler Cambiado;
        public event EventHandler DeshacerPedido;

        /// <summary>Dibuja el contorno del ambiente y cada punto del plan, escalados al lienzo; sin plan, lo deja vacío.</summary>
        public void Pintar(LayoutPlan datos)
        {
            Children.Clear();
            Footprint contorno = datos?.Contorno;
            if (contorno == null || contorno.Ancho <= 0 || contorno.Alto <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
            double escala = Math.Min(ActualWidth / contorno.Ancho, ActualHeight / contorno.Alto) * 0.9;
            Point Punto(Point2D p) => new Point((p.X - contorno.MinX) * escala + 10, ActualHeight - (p.Y - contorno.MinY) * escala - 10);
            Children.Add(new Polygon { Points = new PointCollection(contorno.Exterior.Select(Punto)), Stroke = Brushes.Gray, StrokeThickness = 1 });
            foreach (Placement punto in datos.Puntos)
            {
                Point centro = Punto(punto.Position);
                var marca = new Ellipse { Width = 10, Height = 10, Fill = punto.SeColoca ? Brushes.Goldenrod : Brushes.IndianRed };
                SetLeft(marca, centro.X - 5);
                SetTop(marca, centro.Y - 5);
                Children.Add(marca);
            }
        }
    }
}
