/*
 * Draws one room's plan onto a WPF canvas and, when a layout is given, its furniture on top.
 * Everything is rebuilt on each call. The canvas is cleared and the room outline is fitted and
 * centred with one uniform scale. Shapes are added back to front, since later children paint over
 * earlier ones. Local helpers map plan points to canvas points and add polygons and lines, with
 * colours from the pincel resolver and a fallback colour for each key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MelmeBex.Syneno.Motor;
using Floorplan;

namespace MelmeBex.Syneno.UI
{
    /// <summary>
    /// Dibuja la planta de un ambiente y, si ya hay distribución, sus muebles encima.
    /// WPF puro, sin dependencias.
    /// </summary>
    public static class VistaPlanta
    {
        /// <param name="lienzo">donde se dibuja; se limpia antes.</param>
        /// <param name="planta">planta del ambiente.</param>
        /// <param name="d">distribución a superponer, o null para solo la planta.</param>
        /// <param name="pincel">resuelve colores de la paleta de la suite.</param>
        public static void Dibujar(Canvas lienzo, Room2 planta, LayoutCandidate d, System.Func<string, Color, Brush> pincel)
        {
            lienzo.Children.Clear();
            // After clearing, bad input or a canvas under 20 pixels leaves the canvas empty
            // instead of throwing.
            if (planta == null || planta.Contorno.Count < 3 || lienzo.ActualWidth < 20 || lienzo.ActualHeight < 20) return;

            // Encuadre: mira al Norte, Y de Revit crece hacia arriba, WPF hacia abajo.
            double xmin = planta.Contorno.Min(p => p.X), xmax = planta.Contorno.Max(p => p.X);
            double ymin = planta.Contorno.Min(p => p.Y), ymax = planta.Contorno.Max(p => p.Y);
            double margen = 12;
            // One scale for both axes keeps proportions; the 0.1 floor avoids dividing by zero for
            // a flat outline. For a 224×124 canvas and a 10×4 room the drawable area is 200×100,
            // so the scale is min(20, 25) = 20.
            double escala = System.Math.Min((lienzo.ActualWidth - 2 * margen) / System.Math.Max(0.1, xmax - xmin),
                                            (lienzo.ActualHeight - 2 * margen) / System.Math.Max(0.1, ymax - ymin));
            // Leftover space is split evenly to centre the plan; in the example, ox = 12 and oy =
            // 12 + (100 − 80) / 2 = 22.
            double ox = margen + (lienzo.ActualWidth - 2 * margen - (xmax - xmin) * escala) / 2;
            double oy = margen + (lienzo.ActualHeight - 2 * margen - (ymax - ymin) * escala) / 2;
            // Subtracting from ymax flips the axis, so the plan's top-left corner (xmin, ymax)
            // lands at (ox, oy).
            Point af(Vector2D v) => new Point(ox + (v.X - xmin) * escala, oy + (ymax - v.Y) * escala);

            Brush lineaPlanta = pincel("MacOSText", Colors.Black);
            Brush lineaObstaculo = pincel("MacOSTextTertiary", Colors.Gray);
            Brush ventana = pincel("MacOSBlue", Colors.SteelBlue);
            Brush puerta = pincel("MacOSRed", Colors.IndianRed);
            Brush zona = pincel("MacOSGreen", Colors.SeaGreen);
            Brush acento = pincel("ArkAccent", Colors.Teal);

            // Returns the polygon it added so callers can attach a tooltip.
            Polygon PoligonoTodo(IEnumerable<Vector2D> pts, Brush relleno, Brush borde, double grosor, double opacidad = 1)
            {
                var p = new Polygon { Stroke = borde, StrokeThickness = grosor, Fill = relleno, Opacity = opacidad };
                foreach (var v in pts) p.Points.Add(af(v));
                lienzo.Children.Add(p);
                return p;
            }

            void Linea(Vector2D a, Vector2D b, Brush color, double grosor, double opacidad = 1)
            {
                var pa = af(a); var pb = af(b);
                lienzo.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = pa.X, Y1 = pa.Y, X2 = pb.X, Y2 = pb.Y,
                    Stroke = color, StrokeThickness = grosor, Opacity = opacidad
                });
            }

            // Recorrido del plano.
            PoligonoTodo(planta.Contorno, null, lineaPlanta, 2);
            // Islands are filled with the obstacle colour so they read as unusable area inside the
            // outline.
            foreach (var hueco in planta.Islas)
                PoligonoTodo(hueco, lineaObstaculo, lineaPlanta, 1);

            // Obstáculos que ya están y serán intocables.
            foreach (var o in planta.Obstaculos)
                PoligonoTodo(o.Huella.Corners(), lineaObstaculo, lineaPlanta, 0.8, 1).ToolTip = o.Nombre;

            // Ventanas
            foreach (var v in planta.Ventanas)
            {
                // A window is a thick line of its width, centred on Centro along Eje.
                var a = v.Centro - v.Eje * (v.Ancho / 2);
                var b = v.Centro + v.Eje * (v.Ancho / 2);
                Linea(a, b, ventana, 4);
            }

            // Puertas: hoja + arco de giro, no se tapan.
            foreach (var p in planta.Puertas)
            {
                // Widths of 0.3 or less fall back to 0.9 so the swing stays visible.
                double an = p.Ancho > 0.3 ? p.Ancho : 0.9;
                // The hinge sits at one end of the opening, and the leaf is drawn open along
                // Normal.
                var bisagra = p.Centro - p.Eje * (an / 2);
                Linea(bisagra, bisagra + p.Normal * an, puerta, 1);
                var arco = new Polyline { Stroke = puerta, StrokeThickness = 0.8,
                    StrokeDashArray = new DoubleCollection { 3, 2 } };
                const int tramos = 12;
                for (int i = 0; i <= tramos; i++)
                {
                    // Thirteen points sweep a quarter turn: at i = 0 the point is the open leaf
                    // tip, and at i = 12 it is bisagra + Eje·an, the far end of the opening.
                    double a = System.Math.PI / 2 * i / tramos;
                    Vector2D sobre = p.Normal * (an * System.Math.Cos(a)) + p.Eje * (an * System.Math.Sin(a));
                    arco.Points.Add(af(bisagra + sobre));
                }
                lienzo.Children.Add(arco);
            }

            // Zonas de uso y flechas: chequeo visual antes de confirmar.
            if (d == null) return;
            // Factor passed to PieceClearanceBoxes: 0.8 when the layout uses minimum clearances,
            // otherwise 1.
            double h = d.HolgurasMinimas ? 0.8 : 1;
            // Only Normal-layer pieces get use zones, and they are drawn before any furniture so
            // the pieces cover them.
            foreach (var pieza in d.Piezas.Where(p => p.Capa == Capa.Normal))
            {
                foreach (var (frente, consume) in CabinetPlanner.PieceClearanceBoxes(pieza, h))
                {
                    // Nearly transparent fill with no stroke, so overlapping zones stay readable.
                    PoligonoTodo(frente.Corners(), zona, zona, 0, 0.1);
                }
            }

            // Muebles por encima, fijos abajo.
            foreach (var pieza in d.Piezas.OrderBy(p => p.Capa == Capa.Suelo ? 0 : p.Capa == Capa.Normal ? 1 : p.Capa == Capa.Pared ? 2 : 3))
            {
                // Pieces come sorted Suelo, Normal, Pared, then any other layer, so floor pieces
                // paint lowest. Despite its name, this brush is the fill: the accent for floor
                // pieces, the model's RGB colour otherwise.
                Brush borde = pieza.Capa == Capa.Suelo ? acento : new SolidColorBrush(Color.FromRgb(pieza.Modelo.Red, pieza.Modelo.Green, pieza.Modelo.Blue));
                // Floor pieces stay faint at 0.18 so the outline and zones drawn earlier show
                // through them.
                double op = pieza.Capa == Capa.Suelo ? 0.18 : pieza.Capa == Capa.Normal ? 0.85 : 0.95;
                PoligonoTodo(pieza.Caja.Corners(), borde,
                    lineaPlanta,
                    pieza.Capa == Capa.Suelo ? 0.4 : 0.8, op).ToolTip =
                    pieza.Modelo.Nombre + " " + pieza.Modelo.Medidas;

                // Normal pieces get a short line from the box centre toward Frente, half the Fondo
                // long, showing which way they face.
                if (pieza.Capa == Capa.Normal)
                    Linea(pieza.Caja.Centro, pieza.Caja.Centro + pieza.Caja.Frente * (pieza.Caja.Fondo * 0.5), lineaPlanta, 0.6, 0.6);
            }
        }
    }
}
