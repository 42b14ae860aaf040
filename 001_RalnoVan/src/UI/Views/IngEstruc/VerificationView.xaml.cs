/*
 * Projects an analyzed structural model into one grid row per element, kept in _rows. UpdateView
 * builds the rows and the summary subtitle, then calls ApplyFilter. ApplyFilter also runs on each
 * filter change and hands the grid the chosen subset. Each row derives its own governing ratio,
 * status text and brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Pestaña "Verificación": tabla de demanda-capacidad por elemento.
    /// </summary>
    public partial class VerificationView : System.Windows.Controls.UserControl
    {
        // Área nominal de la barra equivalente del diseño.
        private const double BarAreaMm2 = 199.0;

        /// <summary>
        /// Unfiltered rows from the last UpdateView; the grid shows only a filtered copy of them.
        /// </summary>
        private List<VerificationRow> _rows = new List<VerificationRow>();

        public VerificationView()
        {
            InitializeComponent();
        }

        public void UpdateView(StructuralModel model)
        {
            // Every element must have a Design, since the row projection below reads it unchecked;
            // otherwise the empty state is shown.
            bool ready = model != null && model.IsAnalyzed && model.Elements.Count > 0
                         && !model.Elements.Any(e => e.Design == null);
            if (!ready)
            {
                _rows = new List<VerificationRow>();
                DgVerification.ItemsSource = null;
                EmptyState.Visibility = System.Windows.Visibility.Visible;
                TxtSubtitle.Text = RalnoVan.Localization.Lang.Get("Fem_SinAnalisisVerif");
                return;
            }

            EmptyState.Visibility = System.Windows.Visibility.Collapsed;
            _rows = model.Elements.Select(el =>
            {
                var d = el.Design;
                // Rounds the required area up to whole bars of BarAreaMm2, with at least two. 450
                // mm² gives ceil(2.26) = 3 bars and 597 mm² provided; 0 mm² still gives 2 bars and
                // 398 mm².
                int n = Math.Max(2, (int)Math.Ceiling(d.AsReqMm2 / BarAreaMm2));
                double asProvMm2 = n * BarAreaMm2;
                // Any type other than Column is labelled Viga and counts as a beam for the filter;
                // dividing by 100 turns mm² into cm².
                return new VerificationRow
                {
                    Id = el.Id,
                    Label = el.Label,
                    Tipo = el.Type == ElementType.Column ? "Columna" : "Viga",
                    IsColumn = el.Type == ElementType.Column,
                    Seccion = el.Section.Name,
                    AsReqCm2 = d.AsReqMm2 / 100.0,
                    AsProvCm2 = asProvMm2 / 100.0,
                    Barras = $"{n} Ø5/8\"",
                    DcFlex = d.DcFlex,
                    DcShear = d.DcShear
                };
            }).ToList();

            int ok = _rows.Count(r => !r.Critical);
            double dcMax = _rows.Select(r => r.Dc).DefaultIfEmpty(0).Max();
            TxtSubtitle.Text = $"{_rows.Count} elementos  ·  {ok} cumplen  ·  {_rows.Count - ok} exceden  ·  D/C máx = {dcMax:F2}";
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // SelectionChanged can fire inside InitializeComponent, because the combo box with
            // SelectedIndex set is created before the grid.
            if (CmbFiltro == null || DgVerification == null) return;
            IEnumerable<VerificationRow> filtered = _rows;
            // Indexes follow the order of the combo box items in the XAML: 0 all, 1 critical, 2
            // beams, 3 columns.
            switch (CmbFiltro.SelectedIndex)
            {
                case 1: filtered = filtered.Where(r => r.Critical); break;
                case 2: filtered = filtered.Where(r => !r.IsColumn); break;
                case 3: filtered = filtered.Where(r => r.IsColumn); break;
            }
            DgVerification.ItemsSource = filtered.ToList();
        }

        private void CmbFiltro_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

        /// <summary>Fila de la tabla de verificación.</summary>
        public sealed class VerificationRow
        {
            public int Id { get; set; }
            public string Label { get; set; } = "";
            public string Tipo { get; set; } = "";
            public bool IsColumn { get; set; }
            public string Seccion { get; set; } = "";
            public double AsReqCm2 { get; set; }
            public double AsProvCm2 { get; set; }
            public string Barras { get; set; } = "";
            public double DcFlex { get; set; }
            public double DcShear { get; set; }

            /// <summary>
            /// The governing ratio is the larger of the two: flexure 0.90 and shear 1.05 give 1.05,
            /// so the row is critical.
            /// </summary>
            public double Dc => Math.Max(DcFlex, DcShear);
            public bool Critical => Dc > 1.0;

            /// <summary>
            /// Above 1.0 exceeds, above 0.85 is at the limit, and anything else complies; exactly
            /// 1.0 is not critical.
            /// </summary>
            public string EstadoTexto =>
                Dc > 1.0 ? $"Excede (D/C={Dc:F2})" :
                Dc > 0.85 ? $"Al límite (D/C={Dc:F2})" : $"Cumple (D/C={Dc:F2})";

            /// <summary>
            /// Uses the same thresholds as EstadoTexto, and a new brush is created on every read.
            /// </summary>
            public System.Windows.Media.Brush SemaforoBrush =>
                Dc > 1.0 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 69, 58)) :
                Dc > 0.85 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 159, 10)) :
                            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 199, 89));
        }
    }
}
