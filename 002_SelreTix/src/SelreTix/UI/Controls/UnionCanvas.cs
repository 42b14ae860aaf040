/*
 * Draws a side profile of a joint between a reference pipe and a moving pipe. Points are taken
 * into the Transition's own frame through ToLocal. They then go through the same fit-and-centre
 * scaling used for the run view, with Encuadrar setting the fields that AlLienzo reads. OnRender
 * draws in layers: the axis line, the moving pipe before the move (only when it really moved), the
 * reference, the moving pipe after, the neighbours, the gap or overlap dimension, and a top-left
 * card. Both the after-state colours and the card text come from the joint class, and any class
 * not listed counts as a failure.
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
    /// Perfil lateral de la unión: la referencia, el tubo móvil antes y
    /// después, las vecinas y el hueco entre los extremos.
    /// </summary>
    public sealed class UnionCanvas : Canvas
    {
        // Colores congelados y reutilizados en todos los repintados.
        private static readonly Brush Referencia = Congelar("#0A84C8", 0.85);
        private static readonly Brush ReferenciaBorde = Congelar("#05506F", 1);
        private static readonly Brush Antes = Congelar("#8E8E93", 0.2);
        private static readonly Brush AntesBorde = Congelar("#8E8E93", 0.85);
        private static readonly Brush Fusion = Congelar("#1E8E3E", 0.85);
        private static readonly Brush FusionBorde = Congelar("#0F5A26", 1);
        private static readonly Brush Reduccion = Congelar("#E8A317", 0.85);
        private static readonly Brush ReduccionBorde = Congelar("#8A5A00", 1);
        private static readonly Brush Fallo = Congelar("#E8352A", 0.85);
        private static readonly Brush FalloBorde = Congelar("#8E1A13", 1);
        private static readonly Brush Vecino = Congelar("#5E5CE6", 1);
        private static readonly Brush Cota = Congelar("#8E8E93", 1);
        private static readonly Brush Etiqueta = Congelar("#FFFFFF", 0.92);
        private static readonly Brush Texto = Congelar("#3A3A3C", 1);

        private const double MARGEN = 26;
        /// <summary>
        /// Smallest on-screen pipe thickness, in pixels.
        /// </summary>
        private const double GRUESO_MINIMO = 3;

        private readonly Pen _antes;
        private readonly Pen _cota;
        private readonly Pen _eje;
        private readonly Pen _vecino;
        private readonly Pen _vecinoRef;
        private readonly Pen _conflicto;

        private Transition? _datos;

        // Campos de encuadre: se colocan en Encuadrar y los DrawXxx nunca
        // escriben aquí.
        private double _despX;
        private double _despY;
        private double _minX;
        private double _maxY;
        private double _escala = 1;

        public UnionCanvas()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            SnapsToDevicePixels = true;

            _antes = Congelar(new Pen(AntesBorde, 1)
            {
                DashStyle = new DashStyle(new[] { 3.0, 2 }, 0)
            });
            _cota = Congelar(new Pen(Cota, 1));
            _eje = Congelar(new Pen(Cota, 0.8)
            {
                DashStyle = new DashStyle(new[] { 6.0, 3, 1, 3 }, 0)
            });
            _vecino = Congelar(new Pen(Vecino, 1.6));
            _vecinoRef = Congelar(new Pen(ReferenciaBorde, 1.6));
            _conflicto = Congelar(new Pen(FalloBorde, 2));

            // A resize changes the framing, so it must trigger a redraw.
            SizeChanged += (_, _) => InvalidateVisual();
        }

        public void Pintar(Transition? datos)
        {
            _datos = datos;
            InvalidateVisual();
        }

        /// <summary>
        /// The three listed classes have their own fill, and everything else falls to the failure
        /// brush. Borde follows the same mapping for outlines.
        /// </summary>
        private static Brush Relleno(JoinClass clase) => clase switch
        {
            JoinClass.Fusionar => Fusion,
            JoinClass.Reduccion => Reduccion,
            JoinClass.YaUnidos => Referencia,
            _ => Fallo,
        };

        private static Brush Borde(JoinClass clase) => clase switch
        {
            JoinClass.Fusionar => FusionBorde,
            JoinClass.Reduccion => ReduccionBorde,
            JoinClass.YaUnidos => ReferenciaBorde,
            _ => FalloBorde,
        };

        /// <summary>
        /// Calcula el encuadre y devuelve si el dibujo se puede hacer. Falso
        /// sin datos y con el lienzo todavía sin tamaño.
        /// </summary>
        private bool Encuadrar()
        {
            var d = _datos;
            // Framing needs both the reference and the moving pipe; without either of them nothing
            // is drawn.
            if (d?.Referencia is null || d.Movil is null)
                return false;

            if (ActualWidth <= MARGEN * 2 || ActualHeight <= MARGEN * 2)
                return false;

            var vista = d.BuildFrame();
            var puntos = new List<Point2D>();

            // Tramos includes the before state even when OnRender skips drawing it, so the frame
            // stays the same whether or not the pipe moved.
            foreach (var t in Tramos(d))
            {
                // Each tramo adds the lower of its end Ys lowered and the higher raised by half its
                // thickness, with a floor of 0.02, so the box holds the drawn thickness. Example: thickness 0.1
                // from (0,0) to (2,0) adds (0,-0.05) and (2,0.05).
                var r = Math.Max(t.Grueso, 0.02) / 2;
                var a = vista.ToLocal(t.A);
                var b = vista.ToLocal(t.B);
                puntos.Add(new Point2D(a.X, Math.Min(a.Y, b.Y) - r));
                puntos.Add(new Point2D(b.X, Math.Max(a.Y, b.Y) + r));
            }

            // Neighbour points are included so that no marker falls outside the canvas.
            foreach (var v in d.Vecinas)
                puntos.Add(vista.ToLocal(v.Punto));

            if (puntos.Count == 0)
                return false;

            _minX = puntos.Min(p => p.X);
            var minY = puntos.Min(p => p.Y);
            var maxX = puntos.Max(p => p.X);
            _maxY = puntos.Max(p => p.Y);

            // The 1e-6 floor only prevents a division by zero when all points line up.
            var ancho = Math.Max(maxX - _minX, 1e-6);
            var alto = Math.Max(_maxY - minY, 1e-6);

            _escala = Math.Min(
                (ActualWidth - MARGEN * 2) / ancho,
                (ActualHeight - MARGEN * 2) / alto);

            if (_escala <= 0 || double.IsInfinity(_escala))
                return false;

            _despX = (ActualWidth - ancho * _escala) / 2;
            _despY = (ActualHeight - alto * _escala) / 2;
            return true;
        }

        private Point AlLienzo(Point2D p) => new(
            _despX + (p.X - _minX) * _escala,
            _despY + (_maxY - p.Y) * _escala);

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var d = _datos;
            if (d?.Referencia is null || !Encuadrar())
                return;

            var vista = d.BuildFrame();

            DibujarEje(dc, vista, d);

            // El estado antes se dibuja primero y semitransparente: así el de
            // después tapa lo que no ha cambiado.
            if (d.Movil is not null && d.TrasladoM > 1e-6)
                Tubo(dc, vista, d.Movil, Antes, _antes);

            // The pens created here are frozen inside Tubo before use.
            Tubo(dc, vista, d.Referencia, Referencia, new Pen(ReferenciaBorde, 1.2));

            if (d.MovilFinal is not null)
                Tubo(dc, vista, d.MovilFinal, Relleno(d.Clase), new Pen(Borde(d.Clase), 1.2));

            DibujarVecinas(dc, vista, d);
            DibujarGap(dc, vista, d);
            DibujarFicha(dc, d);
        }

        private void DibujarEje(DrawingContext dc, DrainVent.Frame vista, Transition d)
        {
            var p1 = AlLienzo(vista.ToLocal(d.Referencia!.A));
            var p2 = AlLienzo(vista.ToLocal(d.Referencia.B));
            var y = (p1.Y + p2.Y) / 2;
            // The axis spans the canvas width minus half a margin on each side, at the mean screen
            // Y of the reference's two ends.
            dc.DrawLine(_eje, new Point(MARGEN / 2, y), new Point(ActualWidth - MARGEN / 2, y));
        }

        /// <summary>
        /// El grueso manda. Un mínimo de pantalla evita que un calibre
        /// pequeño desaparezca.
        /// </summary>
        private void Tubo(DrawingContext dc, DrainVent.Frame vista, Segment2 t, Brush relleno, Pen pluma)
        {
            var a = vista.ToLocal(t.A);
            var b = vista.ToLocal(t.B);
            var mediaAltura = t.Grueso / 2;

            // The box comes from the min and max of the ends plus half the thickness. After the Y
            // flip, the higher local Y becomes the top-left pixel corner.
            var izq = AlLienzo(new Point2D(Math.Min(a.X, b.X), Math.Max(a.Y, b.Y) + mediaAltura));
            var der = AlLienzo(new Point2D(Math.Max(a.X, b.X), Math.Min(a.Y, b.Y) - mediaAltura));

            var rect = new Rect(izq, der);

            // Con calibres pequeños el grueso real quedaría por debajo de un
            // píxel y el tubo no se vería.
            if (rect.Height < GRUESO_MINIMO)
            {
                var centroY = (izq.Y + der.Y) / 2;
                // Example: thickness 0.02 at scale 50 is 1 px, so the box is widened to 3 px
                // around the same centre line.
                rect = new Rect(rect.X, centroY - GRUESO_MINIMO / 2, rect.Width, GRUESO_MINIMO);
            }

            pluma.Freeze();
            dc.DrawRectangle(relleno, pluma, rect);
        }

        /// <summary>
        /// Cota del hueco o del traslape entre la referencia y el tubo
        /// movido, debajo del eje.
        /// </summary>
        private void DibujarGap(DrawingContext dc, DrainVent.Frame vista, Transition d)
        {
            if (d.MovilFinal is null)
                return;

            // Pipes that are already joined have no dimension to show, and neither does a butt
            // joint.
            if (d.Clase == JoinClass.YaUnidos)
                return;

            // A tope, todo lo demás es un matiz y los matices distraen.
            if (Math.Abs(d.GapM) < 1e-6)
                return;

            var dir = d.Referencia!.Eje;
            var origen = d.Referencia.A;

            var (finR, proyR) = SegmentMath.ProjectionRange(d.Referencia, d.Referencia);
            var (finM, proyM) = SegmentMath.ProjectionRange(d.Referencia, d.MovilFinal);

            // Values are positions along the reference axis measured from its start. When finM
            // exceeds proyR the dimension runs from proyR to finM; otherwise it runs from proyM to
            // finR. Example: proyR 2.00 and finM 2.05 mark a 0.05 span.
            var inicio = finM > proyR ? proyR : proyM;
            var fin = finM > proyR ? finM : finR;

            var a1 = AlLienzo(vista.ToLocal(origen + dir * inicio));
            var a2 = AlLienzo(vista.ToLocal(origen + dir * fin));

            // The dimension line sits 22 px below the first end, with 4 px ticks at both ends and
            // the label centred 10 px below.
            var yCota = a1.Y + 22;
            dc.DrawLine(_cota, new Point(a1.X, yCota), new Point(a2.X, yCota));
            dc.DrawLine(_cota, new Point(a1.X, yCota - 4), new Point(a1.X, yCota + 4));
            dc.DrawLine(_cota, new Point(a2.X, yCota - 4), new Point(a2.X, yCota + 4));

            // HayTraslape picks the overlap or gap word, and the number shown is always the
            // absolute value of GapM.
            var texto = (d.HayTraslape ? Localization.Lang.Get("Emp_Traslape") : Localization.Lang.Get("Emp_Hueco")) + " " + Milimetros(Math.Abs(d.GapM));
            Rotulo(dc, texto, new Point((a1.X + a2.X) / 2, yCota + 10), true);

        }

        private void DibujarVecinas(DrawingContext dc, DrainVent.Frame vista, Transition d)
        {
            foreach (var v in d.Vecinas)
            {
                var p = AlLienzo(vista.ToLocal(v.Punto));

                // An affected neighbour that cannot be saved gets the conflict pen, even on the
                // reference side. Otherwise the side decides the pen.
                var pluma = v.Afectada && !v.Salvable ? _conflicto
                    : v.Lado == JoinSide.Referencia ? _vecinoRef
                    : _vecino;

                dc.DrawEllipse(null, pluma, p, 6, 6);
                // A ring of radius 6 with a tick running from 9 to 20 px above its centre.
                dc.DrawLine(pluma, new Point(p.X, p.Y - 9), new Point(p.X, p.Y - 20));

                if (!v.Afectada)
                    continue;

                // Only affected neighbours reach this point; the label shows their name and
                // deviation in mm, 34 px above the marker.
                var etiqueta = v.Nombre + " · " + Milimetros(v.DesvioM);

                Rotulo(dc, etiqueta, new Point(p.X, p.Y - 34), true);
            }
        }

        /// <summary>
        /// La ficha lee del propio resultado y no relee el tubo.
        /// </summary>
        private void DibujarFicha(DrawingContext dc, Transition d)
        {
            var accion = Localization.Lang.Get(Clave(d));
            if (d.HuecoGrande)
                accion += " · " + string.Format(Localization.Lang.Get("Emp_AvisoHueco"), Milimetros(d.EstiradoM));

            // The card is left-aligned near the top-left corner and is not centred.
            Rotulo(dc, accion, new Point(15, 6), false);
        }

        private static string Clave(Transition d) => d.Clase switch
        {
            JoinClass.Fusionar => "Emp_AccionFusionar",
            JoinClass.Reduccion => "Emp_AccionReduccion",
            JoinClass.YaUnidos => "Emp_AccionYaUnidos",
            _ => d.Motivo switch
            {
                FailReason.NoParalelo => "Emp_FalloNoParalelo",
                FailReason.VecinoLejos => "Emp_FalloVecino",
                FailReason.CalibreNoComparable => "Emp_FalloCalibre",
                _ => "Emp_FalloGeometria",
            },
        };

        private void Rotulo(DrawingContext dc, string texto, Point donde, bool centrado)
        {
            var ft = new FormattedText(
                texto,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                10.5,
                Texto,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // A centred label shifts left by half the text width. The background box pads 3 px at
            // the sides and 1 px above and below.
            var x = centrado ? donde.X - ft.Width / 2 : donde.X;
            var fondo = new Rect(x - 3, donde.Y - 1, ft.Width + 6, ft.Height + 2);
            dc.DrawRoundedRectangle(Etiqueta, null, fondo, 3, 3);
            dc.DrawText(ft, new Point(x, donde.Y));
        }

        private static string Milimetros(double metros)
            => (metros * 1000).ToString("0", CultureInfo.CurrentCulture) + " mm";

        /// <summary>
        /// Frozen so the static brushes can be shared by every canvas and every render.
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

        /// <summary>Todos los tramos, se use el dibujo con o sin estado de después.</summary>
        private static IEnumerable<Segment2> Tramos(Transition d)
        {
            // Yields in a fixed order (reference, moving, moving after) and skips nulls, so an
            // empty Transition yields nothing.
            if (d.Referencia is not null) yield return d.Referencia;
            if (d.Movil is not null) yield return d.Movil;
            if (d.MovilFinal is not null) yield return d.MovilFinal;
        }
    }
}
