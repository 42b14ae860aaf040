/*
 * Fills a read-only grid with the reinforcement designed for each element of an analysed
 * structural model. UpdateView either resets every counter and shows the empty state, or turns
 * each element's design result into a DesignRow with a bar count, provided area and stirrup text.
 * While building the rows it sums the total steel weight. The counts of complying and to-review
 * elements are then taken from those rows.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Pestaña "Diseño RC": detalle del refuerzo diseñado — armadura longitudinal
    /// Ø5/8" y estribos Ø3/8" — para cada elemento. Solo visualiza resultados,
    /// sin editar el modelo Revit.
    /// </summary>
    public partial class DesignRCView : UserControl
    {
        public DesignRCView()
        {
            InitializeComponent();
        }

        private const double BarAreaMm2 = 199;
        private const double SteelDensityKgM3 = 7850;

        public void UpdateView(StructuralModel? model)
        {
            // The view is all or nothing: a single element without a design result empties the
            // whole grid. This is what lets the lambda below use d without a null check.
            if (model == null || !model.IsAnalyzed || model.Elements.Count == 0 ||
                model.Elements.Any(e => e.Design == null))
            {
                DgDesign.ItemsSource = null;
                EmptyState.Visibility = System.Windows.Visibility.Visible;
                TxtSubtitle.Text = Localization.Lang.Get("Fem_SinAnalisisRefuerzo");
                TxtTotal.Text = TxtCumplen.Text = TxtRevisar.Text = "0";
                TxtAceroTotal.Text = "0 kg";
                return;
            }
            EmptyState.Visibility = System.Windows.Visibility.Collapsed;

            double aceroKg = 0;
            var rows = model.Elements.Select(el =>
            {
                var d = el.Design!;
                // Uses the required area divided by one bar's area, rounded up, with a minimum of
                // two bars. For example, 450 mm² gives 2.26, so 3 bars providing 597 mm² (5.97
                // cm²).
                int n = System.Math.Max(2, (int)System.Math.Ceiling(d.AsReqMm2 / BarAreaMm2));
                double asProv = n * BarAreaMm2;
                // Area goes from mm² to m² and length from mm to m, so 597 mm² over 4000 mm weighs
                // 597e-6 × 4 × 7850 ≈ 18.7 kg. The sum fills only when ToList runs the lambda, so
                // that call must come before aceroKg is read.
                aceroKg += asProv / 1e6 * (el.Length / 1000.0) * SteelDensityKgM3;
                return new DesignRow
                {
                    Id = el.Id,
                    Label = el.Label,
                    Tipo = el.Type == ElementType.Column ? "Columna" : "Viga",
                    Seccion = el.Section.Name,
                    AsReqCm2 = d.AsReqMm2 / 100.0,
                    AsProvCm2 = asProv / 100.0,
                    BarrasLong = $"{n} Ø5/8\"",
                    Estribos = $"Ø3/8\" @ {d.StirrupSpacingMm:F0} mm",
                    PhiMn = d.PhiMn,
                    PhiVn = d.PhiVn,
                    Dc = d.Dc,
                    Ok = d.Ok
                };
            }).ToList();

            DgDesign.ItemsSource = rows;
            // An element counts as complying only when its design is Ok and its D/C is at most
            // 1.0; all other elements are counted as needing review.
            int cumplen = rows.Count(r => r.Ok && r.Dc <= 1.0);
            TxtTotal.Text = rows.Count.ToString();
            TxtCumplen.Text = cumplen.ToString();
            TxtRevisar.Text = (rows.Count - cumplen).ToString();
            // From 1000 kg upward the weight is shown in tonnes with two decimals, so 1234.5 kg
            // shows as "1.23 t".
            TxtAceroTotal.Text = aceroKg >= 1000 ? $"{aceroKg / 1000.0:F2} t" : $"{aceroKg:F0} kg";
            TxtSubtitle.Text = "Refuerzo con barras Ø5/8\" (199 mm²) y estribos Ø3/8\" 2 ramas  ·  f'c y fy " +
                               "según material de cada elemento  ·  d ≈ 0.9·h";
        }

        /// <summary>Fila mostrada en la grilla de diseño.</summary>
        public sealed class DesignRow
        {
            public int Id { get; set; }
            public string Label { get; set; } = "";
            public string Tipo { get; set; } = "";
            public string Seccion { get; set; } = "";
            public double AsReqCm2 { get; set; }
            public double AsProvCm2 { get; set; }
            public string BarrasLong { get; set; } = "";
            public string Estribos { get; set; } = "";
            public double PhiMn { get; set; }
            public double PhiVn { get; set; }
            public double Dc { get; set; }
            public bool Ok { get; set; }

            /// <summary>
            /// Ratios above 0.85 are labelled as near the limit. The text depends on Ok alone,
            /// while the brush below also treats a D/C above 1.0 as failing.
            /// </summary>
            public string EstadoTexto => Ok
                ? (Dc > 0.85 ? $"Cumple al límite (D/C={Dc:F2})" : $"Cumple (D/C={Dc:F2})")
                : $"No cumple — revisar sección (D/C={Dc:F2})";

            /// <summary>
            /// Picks one of three brushes: one for not Ok or D/C above 1.0, one for D/C above 0.85,
            /// and one otherwise. A new brush is built on every read.
            /// </summary>
            public Brush SemaforoBrush => !Ok || Dc > 1.0
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A))
                : (Dc > 0.85 ? new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A))
                             : new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)));
        }
    }
}
