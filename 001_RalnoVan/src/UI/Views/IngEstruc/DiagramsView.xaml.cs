/*
 * Draws one internal-force diagram for a single element of an analyzed model onto a WPF canvas,
 * and can save that drawing as a PNG. UpdateView stores the model and load case, rebuilds the
 * element list and redraws. Later changes of diagram type, element or canvas size redraw again
 * through the selection and size handlers. Redraw samples a function built from the end moments,
 * axial force and an equivalent transverse load, then scales it to the canvas. It stacks grid,
 * filled area, deflected shape, nodes, peak labels and a length bar, then writes the summary line.
 * Every redraw clears the canvas first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.UI.Views.IngEstruc
{
    public partial class DiagramsView : UserControl
    {
        /// <summary>
        /// Set only by UpdateView and read by every drawing method; null until the first update.
        /// </summary>
        private StructuralModel _model;
        private LoadCase _case;

        /// <summary>
        /// Sixty segments give 61 samples at u = i/60, for the diagram and the deflected curve
        /// alike.
        /// </summary>
        private const int SampleCount = 60; // segments per element

        public DiagramsView() => InitializeComponent();

        public void UpdateView(StructuralModel model, LoadCase analyzedCase)
        {
            _model = model;
            _case = analyzedCase;
            // Any of these conditions empties the list and the canvas, so Redraw and the PNG
            // export both find nothing to draw.
            if (model == null || !model.IsAnalyzed || model.Elements.Count == 0)
            {
                CmbElemento.ItemsSource = null;
                DiagramCanvas.Children.Clear();
                EmptyState.Visibility = Visibility.Visible;
                TxtSubtitle.Text = RalnoVan.Localization.Lang.Get("Fem_SinAnalisisElemento");
                return;
            }

            // Mantener selección previa si es posible
            int prevId = (CmbElemento.SelectedItem as ElementItem)?.Id ?? -1;
            // Rebuilding the items on every update means the previous selection can only be
            // matched by Id, not by reference.
            var items = model.Elements.Select(e => new ElementItem { Id = e.Id, Label = e.Label }).ToList();
            CmbElemento.ItemsSource = items;
            CmbElemento.DisplayMemberPath = "Label";
            // Falls back to the first element when the previous Id is gone or was -1; First()
            // cannot throw because the element count was checked above.
            CmbElemento.SelectedItem = items.FirstOrDefault(i => i.Id == prevId) ?? items.First();

            EmptyState.Visibility = Visibility.Collapsed;
            // Assigning ItemsSource and SelectedItem may already have raised SelectionChanged; the
            // extra Redraw is harmless because Redraw clears the canvas before drawing.
            Redraw();
        }

        /// <summary>
        /// Does nothing before UpdateView has filled the list, or when the Id is not listed; a
        /// successful change redraws through Selector_Changed.
        /// </summary>
        public void SelectElement(int elementId)
        {
            var items = CmbElemento?.ItemsSource as List<ElementItem>;
            if (items != null)
            {
                var item = items.FirstOrDefault(i => i.Id == elementId);
                if (item != null) CmbElemento.SelectedItem = item;
            }
        }

        private StructuralElement SelectedElement()
        {
            // -1 stands for no selection, and the lookup then yields null, which Redraw and the
            // export treat as nothing to draw.
            int id = (CmbElemento?.SelectedItem as ElementItem)?.Id ?? -1;
            return _model?.Elements.FirstOrDefault(e => e.Id == id);
        }

        /// <summary>Carga transversal equivalente (kN/m) = peso propio si CM + |q| distribuidas.</summary>
        private double TransverseLoad(StructuralElement el)
        {
            // Self-weight is added only for a Dead case. Each distributed load adds the absolute
            // mean of its end values, so WStart = -4 and WEnd = -8 add 6 regardless of sign.
            double q = 0;
            if (_case?.Type == LoadCaseType.Dead)
                q += el.Material.UnitWeight * el.Section.Area / 1e6;
            if (_model != null && _case != null)
                foreach (var d in _model.DistLoads.Where(d => d.ElementId == el.Id && d.CaseId == _case.Id))
                    q += Math.Abs((d.WStart + d.WEnd) / 2);
            return q;
        }

        /// <summary>Función analítica del diagrama sobre el eje del elemento (kN·m, kN, o kN).</summary>
        private (double[] vals, string unit) SampleFunction(StructuralElement el, int tipo)
        {
            // The same L is used for x, so q·x·(L-x) stays in the units of q times length squared.
            double L = el.Length / 1000.0; // m
            double q = TransverseLoad(el);
            var vals = new double[SampleCount + 1];
            // The flag picks which pair of end moments (Y or Z) drives both the moment and the
            // shear diagrams.
            bool strongY = el.FlexionEnEjeY;
            double MI = strongY ? el.MomentY_I : el.MomentZ_I;
            double MJ = strongY ? el.MomentY_J : el.MomentZ_J;

            switch (tipo)
            {
                case 0: // Momento flector del plano fuerte
                    for (int i = 0; i <= SampleCount; i++)
                    {
                        double u = (double)i / SampleCount;
                        double x = u * L;
                        // Linear interpolation between the end moments plus the parabola of a
                        // uniform load. With MI = 10, MJ = -20, q = 6 and L = 4, at mid-span mLin
                        // = -5 and the parabola adds 6·2·2/2 = 12, giving 7.
                        double mLin = MI * (1 - u) + MJ * u;
                        vals[i] = mLin + q * x * (L - x) / 2.0;
                    }
                    return (vals, "kN·m");
                case 1: // Cortante
                    for (int i = 0; i <= SampleCount; i++)
                    {
                        double u = (double)i / SampleCount;
                        double x = u * L;
                        // Constant slope of the end moments plus the linear uniform-load term.
                        // With the same numbers, -7.5 + 12 = 4.5 at x = 0 and -7.5 - 12 = -19.5 at
                        // x = L. A zero-length element gives all zeros instead of dividing by
                        // zero.
                        vals[i] = L > 1e-9 ? (MJ - MI) / L + q * (L / 2.0 - x) : 0;
                    }
                    return (vals, "kN");
                default: // Axial (constante a lo largo de la barra)
                    for (int i = 0; i <= SampleCount; i++)
                        vals[i] = el.AxialForce;
                    return (vals, "kN");
            }
        }

        private void Redraw()
        {
            // Reached while InitializeComponent is still running, because the XAML SelectedIndex
            // fires SelectionChanged before the other named controls are assigned.
            if (CmbTipo == null || CmbElemento == null || DiagramCanvas == null) return;
            var el = SelectedElement();
            DiagramCanvas.Children.Clear();
            if (el == null || _model == null) return;

            double w = DiagramCanvas.ActualWidth;
            double h = DiagramCanvas.ActualHeight;
            // A canvas under 60 px in either direction is left empty, which the export also reads
            // as having no diagram.
            if (w < 60 || h < 60) return;

            int tipo = CmbTipo.SelectedIndex; // 0 momento, 1 cortante, 2 axial
            var (vals, unit) = SampleFunction(el, tipo);

            double vmax = vals.Max();
            double vmin = vals.Min();
            double vAbs = Math.Max(Math.Abs(vmax), Math.Abs(vmin));
            // An all-zero diagram scales by 1, so the grid labels read 0, ±0.5 and ±1 instead of
            // dividing by zero.
            if (vAbs < 1e-9) vAbs = 1.0;

            double pad = 70;     // margen lateral
            double headH = 60;   // título
            double footH = 70;   // leyendas
            double x0 = pad, x1 = w - pad;
            // The zero line sits midway in the band between header and footer. For h = 400 that is
            // 60 + 270/2 = 195, and the full amplitude is 135 · 0.85 = 114.75 px.
            double yBase = headH + (h - headH - footH) / 2.0;   // posición cero
            double yAmp = (h - headH - footH) / 2.0 * 0.85;     // amplitud máxima

            // ------------------- Rejilla -------------------
            var gridBrush = new SolidColorBrush(Color.FromArgb(150, 100, 100, 120));
            var gridSoft = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0));
            // Lines fall at yBase, ±yAmp/2 and ±yAmp, labelled k·vAbs/2; with vAbs = 40 the labels
            // read -40, -20, 0, 20, 40.
            double gQ = 2.0;                     // divisiones de la rejilla por semieje
            for (int k = -2; k <= 2; k++)
            {
                double y = yBase - k * yAmp / gQ;
                DiagramCanvas.Children.Add(new Line { X1 = x0, Y1 = y, X2 = x1, Y2 = y, Stroke = gridSoft, StrokeThickness = 1 });
                double val = k * vAbs / gQ;
                DiagramCanvas.Children.Add(Label(string.Format("{0:F1}", val), x0 - 52, y - 8, 10, Color.FromArgb(140, 80, 80, 100)));
            }

            // ------------------- Área sombreada -------------------
            var fillBrush = tipo == 0 ? new SolidColorBrush(Color.FromArgb(70, 21, 101, 192))
                           : tipo == 1 ? new SolidColorBrush(Color.FromArgb(70, 255, 159, 10))
                           : new SolidColorBrush(Color.FromArgb(70, 175, 82, 222));
            var strokeBrush = tipo == 0 ? new SolidColorBrush(Color.FromRgb(21, 101, 192))
                            : tipo == 1 ? new SolidColorBrush(Color.FromRgb(255, 149, 0))
                            : new SolidColorBrush(Color.FromRgb(175, 82, 222));

            double fx(double xi) => x0 + xi * (x1 - x0);
            // Positive values plot upward, and the largest magnitude reaches exactly yAmp from the
            // axis.
            double fy(double val) => yBase - val / vAbs * yAmp;

            var area = new Polygon { Fill = fillBrush, Stroke = strokeBrush, StrokeThickness = 1.8 };
            var pts = new PointCollection();
            // Starting and ending the polygon on the axis closes the fill back to the zero line.
            pts.Add(new Point(fx(0), yBase));
            for (int i = 0; i <= SampleCount; i++)
                pts.Add(new Point(fx((double)i / SampleCount), fy(vals[i])));
            pts.Add(new Point(fx(1), yBase));
            area.Points = pts;
            DiagramCanvas.Children.Add(area);

            // ------------------- Eje con deformada proporcionada -------------------
            DrawDeformedShape(el, x0, x1, yBase, yAmp);

            // Drawn after the area and the deflected curve so the axis stays on top of both.
            DiagramCanvas.Children.Add(new Line { X1 = x0, Y1 = yBase, X2 = x1, Y2 = yBase, Stroke = gridBrush, StrokeThickness = 2.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });

            // ------------------- Nodos -------------------
            var nodes = new[] { (x: x0, lbl: $"N{el.NodeI.Id}"), (x: x1, lbl: $"N{el.NodeJ.Id}") };
            foreach (var nd in nodes)
            {
                // The 10 px marker is offset by 5 px so that it is centred on the node end of the
                // axis.
                DiagramCanvas.Children.Add(new Ellipse
                {
                    Width = 10, Height = 10,
                    Fill = new SolidColorBrush(Color.FromRgb(70, 70, 90))
                }.Also(d => { Canvas.SetLeft(d, nd.x - 5); Canvas.SetTop(d, yBase - 5); }));
                DiagramCanvas.Children.Add(Label(nd.lbl, nd.x - 12, yBase + 10, 11, Color.FromRgb(70, 70, 90), true));
            }

            // ------------------- Anotaciones de extremos -------------------
            int iMax = Array.IndexOf(vals, vmax);
            int iMin = Array.IndexOf(vals, vmin);
            AnnotateValue(vals[iMax], iMax / (double)SampleCount, unit, fx, fy, vals[iMax] >= 0);
            // The minimum is labelled only when it differs from the maximum by more than 2 % of
            // vAbs, so near-flat diagrams do not get two overlapping tags.
            if (iMin != iMax && Math.Abs(vmin - vmax) > vAbs * 0.02)
                AnnotateValue(vals[iMin], iMin / (double)SampleCount, unit, fx, fy, vals[iMin] >= 0);

            // ------------------- Longitud y título -------------------
            double L = el.Length / 1000.0;
            DiagramCanvas.Children.Add(new Line { X1 = x0, Y1 = h - 34, X2 = x1, Y2 = h - 34, Stroke = gridBrush, StrokeThickness = 1.2 });
            DiagramCanvas.Children.Add(Label($"L = {L:F2} m", (x0 + x1) / 2 - 30, h - 30, 11, Color.FromArgb(180, 60, 60, 80)));

            string typ = tipo == 0 ? "Momento flector" : tipo == 1 ? "Cortante" : "Axial";
            // The case name falls back to a dash when no load case was given.
            TxtSubtitle.Text = $"{el.Label} ({(el.Type == ElementType.Column ? "Columna" : "Viga")} {el.Section.Name})  ·  " +
                               $"{typ}  ·  máx = {vmax:F2} {unit}  ·  mín = {vmin:F2} {unit}  ·  Caso: {_case?.Name ?? "—"}";
        }

        /// <summary>Curva de la deformada (componente transversal de los desplazamientos de los extremos más una flecha esquemática).</summary>
        private void DrawDeformedShape(StructuralElement el, double x0, double x1, double yBase, double yAmp)
        {
            // Besides the analysis check, this draws nothing unless the model is present, so the
            // curve is skipped independently of the diagram.
            if (_model == null || !_model.IsAnalyzed) return;
            // Componente perpendicular de los desplazamientos nodales respecto al eje
            var (nx, ny, nz) = el.DirectionVector();
            var axis = new[] { nx, ny, nz };
            double[] Perp(StructuralNode n)
            {
                double[] d = { n.DispUx, n.DispUy, n.DispUz };
                // dn is the projection onto the axis vector; subtracting it leaves the
                // perpendicular part when that vector has unit length.
                double dn = d[0] * axis[0] + d[1] * axis[1] + d[2] * axis[2];
                return new[] { d[0] - dn * axis[0], d[1] - dn * axis[1], d[2] - dn * axis[2] };
            }
            var di = Perp(el.NodeI); var dj = Perp(el.NodeJ);
            // Proyección sobre la dirección media del movimiento transversal
            double[] avg = { (di[0] + dj[0]) / 2, (di[1] + dj[1]) / 2, (di[2] + dj[2]) / 2 };
            double amag = Math.Sqrt(avg[0] * avg[0] + avg[1] * avg[1] + avg[2] * avg[2]);
            // When the mean transverse motion vanishes, for example equal and opposite end
            // movements, the global Z direction is used to project both ends.
            double[] e = amag > 1e-12 ? new[] { avg[0] / amag, avg[1] / amag, avg[2] / amag } : new[] { 0.0, 0.0, 1.0 };
            double dA = di[0] * e[0] + di[1] * e[1] + di[2] * e[2];
            double dB = dj[0] * e[0] + dj[1] * e[1] + dj[2] * e[2];

            double maxUS = Math.Max(Math.Abs(dA), Math.Abs(dB));
            double q = TransverseLoad(el);
            // A loaded element gets a sine bulge of at least 0.1, or 30 % of the larger end value.
            // An unloaded element gets none, so its curve is a straight chord.
            double wMax = q > 0 ? Math.Max(maxUS * 0.30, 1e-1) : 0;
            double denom = Math.Max(maxUS + wMax, 1e-6);
            // Because |dA·(1-u) + dB·u + wMax·sin(πu)| cannot exceed maxUS + wMax, the curve stays
            // within 0.35·yAmp of the axis. With dA = 2, dB = 4 and q > 0: wMax = 1.2, denom =
            // 5.2, and mid-span disp = 4.2.
            double ampPx = yAmp * 0.35 / denom;

            var dashBrush = new SolidColorBrush(Color.FromArgb(160, 90, 200, 120));
            var poly = new Polyline
            {
                Stroke = dashBrush, StrokeThickness = 2.0,
                StrokeDashArray = new DoubleCollection { 4, 3 }
            };
            for (int i = 0; i <= SampleCount; i++)
            {
                double u = i / (double)SampleCount;
                double disp = dA * (1 - u) + dB * u + wMax * Math.Sin(Math.PI * u);
                // Positive displacement is added to the screen y, so it plots downward, opposite
                // to the diagram's sign convention.
                poly.Points.Add(new Point(x0 + u * (x1 - x0), yBase + disp * ampPx));
            }
            DiagramCanvas.Children.Add(poly);
            DiagramCanvas.Children.Add(Label("deformada (esquemática)",
                x1 - 150, yBase + yAmp * 0.38, 9, Color.FromArgb(170, 60, 140, 90)));
        }

        /// <summary>
        /// X and Y are the same mappings Redraw uses, so the marker lands exactly on the sampled
        /// curve point.
        /// </summary>
        private void AnnotateValue(double val, double xi, string unit, Func<double, double> X, Func<double, double> Y, bool above)
        {
            double cx = X(xi), cy = Y(val);
            DiagramCanvas.Children.Add(new Ellipse
            {
                Width = 7, Height = 7,
                Fill = new SolidColorBrush(Color.FromRgb(255, 69, 58))
            }.Also(d => { Canvas.SetLeft(d, cx - 3.5); Canvas.SetTop(d, cy - 3.5); }));

            var tb = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                BorderThickness = new Thickness(0.8),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = $"{val:F2} {unit}",
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 50))
                }
            };
            // Clamped so the tag starts at least 4 px from the left edge and no later than 100 px
            // before the right edge.
            Canvas.SetLeft(tb, Math.Min(Math.Max(cx - 35, 4), DiagramCanvas.ActualWidth - 100));
            // Positive values get their tag above the point and negative values below it, keeping
            // it outside the shaded area.
            Canvas.SetTop(tb, above ? cy - 28 : cy + 8);
            DiagramCanvas.Children.Add(tb);
        }

        /// <summary>
        /// x and y are the top-left corner of the text on the canvas, not its centre.
        /// </summary>
        private static TextBlock Label(string text, double x, double y, double size, Color color, bool bold = false)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(color),
                FontFamily = new FontFamily("Consolas, Segoe UI")
            };
            Canvas.SetLeft(t, x);
            Canvas.SetTop(t, y);
            return t;
        }

        private void Selector_Changed(object sender, SelectionChangedEventArgs e) => Redraw();
        private void DiagramCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

        // ----------------------------------------------------------------
        // Exportación a PNG
        // ----------------------------------------------------------------
        private void BtnExportPng_Click(object sender, RoutedEventArgs e)
        {
            var el = SelectedElement();
            // An empty canvas means Redraw bailed out earlier, for example because the canvas was
            // too small or nothing was analyzed.
            if (el == null || DiagramCanvas.Children.Count == 0)
            {
                MessageBox.Show("No hay diagrama para exportar.", "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar diagrama a PNG",
                Filter = "Imagen PNG|*.png",
                FileName = $"Diagrama_{el.Label}_{DateTime.Now:yyyyMMdd_HHmm}.png",
                DefaultExt = "png"
            };
            // ShowDialog returns a nullable bool, so both cancel and null leave without writing.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // A null result skips writing the file without a message.
                var png = RenderizarPng(2.0); // 2x de escala para mejor calidad
                if (png == null) return;
                // Any failure in rendering or writing is caught below and shown instead of
                // propagating out of the click handler.
                File.WriteAllBytes(dlg.FileName, png);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo exportar el PNG:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Null when nothing is selected or the list has not been filled yet.
        /// </summary>
        public string EtiquetaElementoActual => (CmbElemento?.SelectedItem as ElementItem)?.Label;

        /// <summary>
        /// Only Label is shown in the combo box, through DisplayMemberPath, while Id links the item
        /// back to the model element.
        /// </summary>
        private sealed class ElementItem { public int Id { get; set; } public string Label { get; set; } = ""; }
    }
}
