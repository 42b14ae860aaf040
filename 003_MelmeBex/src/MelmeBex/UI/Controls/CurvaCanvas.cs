/*
 * Edits a CurvaPerfil in place. Horizontal position 0..1 and the curve's Minimo..Maximo range are
 * mapped onto the canvas inside fixed margins. Every redraw discards all children and rebuilds the
 * filled area, the sampled stroke, one handle per point and one label per point. _arrastrando and
 * _editando track the point being dragged or typed into, and _editor holds the open text box.
 * Every change the user applies mutates the point list, redraws, then raises Cambiada. Endpoints
 * keep their horizontal position and cannot be removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelmeBex.Models.PerfilMuro;

namespace MelmeBex.UI.Controls
{
    /// <summary>
    /// Editor visual de una <see cref="CurvaPerfil"/>: el eje horizontal es la posición
    /// a lo largo del frente (0..1) y el vertical el valor. Cada tirador se arrastra;
    /// doble clic sobre el lienzo añade un tirador, click derecho lo borra, y un clic en
    /// su etiqueta abre una casilla para teclear el valor exacto. Los extremos no
    /// se borran ni se mueven en horizontal: son los bordes del muro.
    /// </summary>
    public sealed class CurvaCanvas : Canvas
    {
        private static readonly Color Trazo       = Color.FromRgb(0xE2, 0x3A, 0x4E);
        private static readonly Color Extremo     = Color.FromRgb(0xF5, 0x9E, 0x0B);
        private static readonly Color Interno     = Color.FromRgb(0x1B, 0x2A, 0x4A);
        private static readonly Color TintaAlta   = Color.FromArgb(0x66, 0xE2, 0x3A, 0x4E);
        private static readonly Color TintaBaja   = Color.FromArgb(0x14, 0xE2, 0x3A, 0x4E);

        private const double MargenX = 16, MargenY = 20;
        private const double RadioTirador = 4.5, Enganche = 11;
        /// <summary>
        /// The curve is drawn from 141 evenly spaced evaluations (0..140 inclusive), not from the
        /// control points directly.
        /// </summary>
        private const int Muestras = 140;

        private CurvaPerfil? _curva;
        /// <summary>
        /// -1 means no drag is in progress and no value is being typed.
        /// </summary>
        private int _arrastrando = -1;
        private int _editando    = -1;
        private TextBox? _editor;

        /// <summary>Se dispara con cada cambio aplicado por el usuario.</summary>
        public event EventHandler? Cambiada;

        /// <summary>Texto de delante de cada valor, p. ej. «H» ⇒ «H: 1,80 m».</summary>
        public string Prefijo { get; set; } = "H";

        /// <summary>Sufijo de cada valor, p. ej. « m».</summary>
        public string Sufijo { get; set; } = "";

        /// <summary>Decimales de la escala y de las etiquetas.</summary>
        public int Decimales { get; set; } = 2;

        public CurvaPerfil? Curva
        {
            get => _curva;
            set
            {
                _curva = value;
                // An open editor's index refers to the old curve, so it is dropped without
                // applying.
                CerrarEditor(aplicar: false);
                Redibujar();
            }
        }

        public CurvaCanvas()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            SnapsToDevicePixels = true;
            SizeChanged += (_, _) => Redibujar();
            MouseLeftButtonDown += EnClicIzquierdo;
            MouseMove += EnMover;
            MouseLeftButtonUp += EnSoltar;
            // EnSoltar never reads its event argument, so passing null only ends the drag and
            // releases capture.
            MouseLeave += (s, _) => EnSoltar(s, null!);
        }

        // ---------------------------------------------------------- dibujo

        public void Redibujar()
        {
            // Clearing removes every child, and the whole tree is rebuilt even for a one-pixel
            // drag.
            Children.Clear();
            CurvaPerfil? c = _curva;
            if (c == null) return;
            double w = ActualWidth, h = ActualHeight;
            if (w < 40 || h < 30) return;
            // Ordenar runs on every redraw, before point indices are baked into the handle and
            // label handlers below.
            c.Ordenar();

            StreamGeometry area = new StreamGeometry();
            StreamGeometry trazo = new StreamGeometry();
            using (StreamGeometryContext ga = area.Open())
            using (StreamGeometryContext gt = trazo.Open())
            {
                List<Point> p = new List<Point>(Muestras + 1);
                for (int i = 0; i <= Muestras; i++)
                {
                    double t = i / (double)Muestras;
                    p.Add(new Point(XEnPantalla(t), YEnPantalla(c.Evaluar(t))));
                }
                gt.BeginFigure(p[0], false, false);
                gt.PolyLineTo(p.Skip(1).ToList(), true, true);

                // The area starts at the canvas bottom under the first sample, follows the curve,
                // and drops back to the bottom under the last sample. The closed figure fills
                // everything below the curve.
                ga.BeginFigure(new Point(p[0].X, h), true, true);
                ga.PolyLineTo(p, true, false);
                ga.LineTo(new Point(p[p.Count - 1].X, h), true, false);
            }
            area.Freeze();
            trazo.Freeze();
            Children.Add(new Path
            {
                Data = area,
                Fill = new LinearGradientBrush(TintaAlta, TintaBaja, 90)
            });
            Children.Add(new Path
            {
                Data = trazo,
                Stroke = new SolidColorBrush(Trazo),
                StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round
            });

            for (int i = 0; i < c.Puntos.Count; i++)
            {
                bool extremo = i == 0 || i == c.Puntos.Count - 1;
                PuntoCurva pt = c.Puntos[i];
                double x = XEnPantalla(pt.Position), y = YEnPantalla(pt.Value);

                Ellipse manija = new Ellipse
                {
                    Width = 2 * RadioTirador, Height = 2 * RadioTirador,
                    Fill = new SolidColorBrush(extremo ? Extremo : Interno),
                    Stroke = Brushes.White, StrokeThickness = 1.2,
                    Cursor = Cursors.SizeAll, Tag = i
                };
                SetLeft(manija, x - RadioTirador);
                SetTop(manija, y - RadioTirador);
                // A copy is needed because a lambda capturing i would see its final value after
                // the loop ends.
                int indice = i;
                manija.MouseLeftButtonDown += (s, e) => { IniciarArrastre(indice, e); e.Handled = true; };
                manija.MouseRightButtonDown += (s, e) => { Borrar(indice); e.Handled = true; };
                Children.Add(manija);

                Children.Add(Etiqueta(indice, pt, x, y, w));
            }
        }

        private Border Etiqueta(int indice, PuntoCurva p, double x, double y, double w)
        {
            TextBlock texto = new TextBlock
            {
                Text = Formatear(p.Value), FontSize = 9.5,
                Foreground = new SolidColorBrush(Trazo),
                Margin = new Thickness(4, 1, 4, 1)
            };
            Border caja = new Border
            {
                Child = texto, Background = TryFindResource("MacOSSurface") as Brush ?? Brushes.White,
                BorderBrush = new SolidColorBrush(Trazo), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Cursor = Cursors.Hand, Tag = indice
            };
            // The label is measured unconstrained to learn its width before layout, so it can be
            // centred and clamped now.
            caja.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double ancho = caja.DesiredSize.Width;
            // justo encima del tirador, contenida en el lienzo
            double izq = x - ancho / 2;
            if (izq < 1) izq = 1;
            // Keeps the label inside the canvas horizontally. At x = 5 with width 50, izq would be
            // -20 and becomes 1. If the label would rise above the top edge, it is placed below
            // the handle instead.
            if (izq + ancho > w - 1) izq = w - 1 - ancho;
            double top = y - 21;
            if (top < 1) top = y + 8;
            SetLeft(caja, izq);
            SetTop(caja, top);
            caja.MouseLeftButtonDown += (s, e) => { AbrirEditor(indice); e.Handled = true; };
            return caja;
        }

        private string Formatear(double v)
        {
            // Fixed-point format, with the number of decimals taken from Decimales. The decimal
            // separator follows the current culture. An empty Prefijo drops the ': ' as well.
            string s = v.ToString("F" + Decimales.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
            return string.IsNullOrEmpty(Prefijo) ? s + Sufijo
                                                 : Prefijo + ": " + s + Sufijo;
        }

        // ---------------------------------------------------------- edición

        private void AbrirEditor(int indice)
        {
            CurvaPerfil? c = _curva;
            if (c == null || indice < 0 || indice >= c.Puntos.Count) return;
            // Any previous editor is discarded unapplied before this one opens.
            CerrarEditor(aplicar: false);
            _editando = indice;
            PuntoCurva p = c.Puntos[indice];

            _editor = new TextBox
            {
                Text = p.Value.ToString("F" + Decimales.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture),
                Width = 54, Height = 19, FontSize = 10, Padding = new Thickness(2, 0, 2, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The shown text is kept, so closing the box untouched leaves the value unrounded.
            _editor.Tag = _editor.Text;
            double x = XEnPantalla(p.Position), y = YEnPantalla(p.Value);
            // The 54-pixel box is centred on the handle (x - 27) and kept inside the canvas edges.
            SetLeft(_editor, Math.Max(1, Math.Min(ActualWidth - 55, x - 27)));
            SetTop(_editor, Math.Max(1, y - 24));
            _editor.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { CerrarEditor(aplicar: true); e.Handled = true; }
                else if (e.Key == Key.Escape) { CerrarEditor(aplicar: false); e.Handled = true; }
            };
            // Clicking away or tabbing out commits, just like Return.
            _editor.LostKeyboardFocus += (s, e) => CerrarEditor(aplicar: true);
            Children.Add(_editor);
            _editor.Focus();
            _editor.SelectAll();
        }

        private void CerrarEditor(bool aplicar)
        {
            TextBox? caja = _editor;
            int indice = _editando;
            // Fields are cleared before the box is removed. Removing a focused box can raise
            // LostKeyboardFocus, which calls back in here. That re-entrant call then finds _editor
            // null and returns instead of applying twice.
            _editor = null;
            _editando = -1;
            if (caja == null) return;
            Children.Remove(caja);
            CurvaPerfil? c = _curva;
            if (!aplicar || Equals(caja.Tag, caja.Text) || c == null || indice < 0 || indice >= c.Puntos.Count) return;
            // Tries the current culture first, then invariant, so both '1,80' and '1.80' style
            // input can parse. Text that neither accepts leaves the value unchanged, with no
            // redraw and no event.
            if (!double.TryParse(caja.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)
                && !double.TryParse(caja.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return;
            c.Puntos[indice].Value = Recortar(v, c.Minimo, c.Maximo);
            Redibujar();
            Cambiada?.Invoke(this, EventArgs.Empty);
        }

        // ---------------------------------------------------------- ratón

        private void IniciarArrastre(int indice, MouseButtonEventArgs e)
        {
            // Any pending typed value is committed before the drag begins.
            CerrarEditor(aplicar: true);
            _arrastrando = indice;
            // Capture keeps MouseMove and the button-up arriving even when the pointer leaves the
            // canvas.
            CaptureMouse();
            e.Handled = true;
        }

        private void EnClicIzquierdo(object sender, MouseButtonEventArgs e)
        {
            if (_curva == null) return;
            // While an editor is open, a click on the canvas only commits it. The click does not
            // add points or grab a handle.
            if (_editor != null) { CerrarEditor(aplicar: true); return; }
            if (e.ClickCount == 2)
            {
                Anadir(e.GetPosition(this));
                e.Handled = true;
                return;
            }
            // un click cerca de un tirador también lo agarra (no hace falta acertarle exacto)
            Point p = e.GetPosition(this);
            // Returns the handle closest to the pointer within Enganche (11 pixels), or -1.
            int indice = MasCercano(p);
            if (indice >= 0) IniciarArrastre(indice, e);
            e.Handled = true;
        }

        private void EnMover(object sender, MouseEventArgs e)
        {
            CurvaPerfil? c = _curva;
            if (c == null || _arrastrando < 0 || e.LeftButton != MouseButtonState.Pressed) return;
            Point p = e.GetPosition(this);
            PuntoCurva pt = c.Puntos[_arrastrando];
            pt.Value = Recortar(ValorDe(p.Y), c.Minimo, c.Maximo);
            // Endpoints only move vertically.
            bool extremo = _arrastrando == 0 || _arrastrando == c.Puntos.Count - 1;
            if (!extremo)
            {
                // el interno no se cruza con sus vecinos: el eje horizontal no se pliega
                double izq = c.Puntos[_arrastrando - 1].Position + 0.02;
                double der = c.Puntos[_arrastrando + 1].Position - 0.02;
                // Interior points stay 0.02 away from each neighbour. With neighbours at 0.3 and
                // 0.5, the point can move within 0.32..0.48. If the neighbours are closer than
                // 0.04 apart, the position is left as it was.
                if (der > izq) pt.Position = Recortar(TiempoDe(p.X), izq, der);
            }
            Redibujar();
            // Cambiada fires on every mouse move during a drag, not only on release.
            Cambiada?.Invoke(this, EventArgs.Empty);
        }

        private void EnSoltar(object sender, MouseButtonEventArgs? e)
        {
            if (_arrastrando < 0) return;
            _arrastrando = -1;
            ReleaseMouseCapture();
        }

        private void Anadir(Point pos)
        {
            CurvaPerfil? c = _curva;
            // At most 12 points, and new points are kept 0.03 away from the edges.
            if (c == null || c.Puntos.Count >= 12) return;
            double t = Recortar(TiempoDe(pos.X), 0.03, 0.97);
            double v = Recortar(ValorDe(pos.Y), c.Minimo, c.Maximo);
            // ya hay un tirador ahí casi seguro: no duplicamos
            foreach (PuntoCurva p in c.Puntos) if (Math.Abs(p.Position - t) < 0.03) return;
            c.Puntos.Add(new PuntoCurva(t, v));
            // The new point is appended and then ordered, so indices of existing points can shift.
            c.Ordenar();
            Redibujar();
            Cambiada?.Invoke(this, EventArgs.Empty);
        }

        private void Borrar(int indice)
        {
            CurvaPerfil? c = _curva;
            if (c == null) return;
            // Rejects the endpoints as well as out-of-range indices.
            if (indice <= 0 || indice >= c.Puntos.Count - 1) return;
            // Any pending typed value is committed before indices shift.
            CerrarEditor(aplicar: true);
            c.Puntos.RemoveAt(indice);
            Redibujar();
            Cambiada?.Invoke(this, EventArgs.Empty);
        }

        private int MasCercano(Point pos)
        {
            CurvaPerfil? c = _curva;
            if (c == null) return -1;
            int mejor = -1; double mejorDist = Enganche;
            for (int i = 0; i < c.Puntos.Count; i++)
            {
                double dx = XEnPantalla(c.Puntos[i].Position) - pos.X, dy = YEnPantalla(c.Puntos[i].Value) - pos.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // Strict comparison: a handle exactly 11 pixels away is not caught. On a tie, the
                // first point in list order wins.
                if (d < mejorDist) { mejorDist = d; mejor = i; }
            }
            return mejor;
        }

        // ------------------------------------------------------ conversión ejes

        private double XEnPantalla(double t) => MargenX + t * Math.Max(1, ActualWidth - 2 * 16);
        private double YEnPantalla(double v)
        {
            CurvaPerfil? c = _curva;
            if (c == null) return 0;
            double rango = c.Maximo - c.Minimo;
            // A flat range would divide by zero, so every value is drawn at mid-height.
            if (rango <= 1e-9) return ActualHeight / 2;
            double util = Math.Max(1, ActualHeight - MargenY * 2);
            // Inverted so larger values sit higher. With height 200, range 0..3 and value 1.5, the
            // usable height is 160 and the row is 200 - 20 - 0.5*160 = 100.
            return ActualHeight - MargenY - (v - c.Minimo) / rango * util;
        }
        private double TiempoDe(double x) => Recortar((x - MargenX) / Math.Max(1, ActualWidth - 2 * 16), 0, 1);
        private double ValorDe(double y)
        {
            CurvaPerfil? c = _curva;
            if (c == null) return 0;
            double rango = c.Maximo - c.Minimo;
            double util = Math.Max(1, ActualHeight - MargenY * 2);
            // Inverse of YEnPantalla. There is no flat-range guard: a zero range multiplies to
            // zero and yields Minimo. The result is not clamped; callers clamp it.
            return c.Minimo + (ActualHeight - MargenY - y) / util * rango;
        }
        private static double Recortar(double v, double min, double max)
            => v < min ? min : v > max ? max : v;
    }
}
