/*
 * Fills two read-only grids from an analysed structural model. One grid shows per-storey drift
 * rows copied from the model's drift results. The other shows per-node displacement rows, checked
 * against a service limit of L/300, where L is the shortest element touching the node. UpdateView
 * rebuilds _rows and both grids on every call, and ApplyFilter then narrows the node grid by a
 * substring of the node id. The CSV export always writes the full unfiltered _rows. A null,
 * unanalysed or node-less model clears everything and shows the empty-state overlay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RalnoVan.Localization;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;

namespace RalnoVan.UI.Views.IngEstruc
{
    public partial class DisplacementsView : UserControl
    {
        /// <summary>
        /// Latest unfiltered node rows, shared by UpdateView, ApplyFilter and the export. It is
        /// replaced with a new list rather than set to null, so the export's Count check works even
        /// before any model has been shown.
        /// </summary>
        private List<DisplacementRow> _rows = new List<DisplacementRow>();

        public DisplacementsView()
        {
            InitializeComponent();
        }

        /// <summary>Fila de la tabla (incluye la columna "Estado" usada por el XAML).</summary>
        public sealed class DisplacementRow
        {
            public int Id { get; set; }
            public double Ux { get; set; }
            public double Uy { get; set; }
            public double Uz { get; set; }
            public double Rx { get; set; }
            public double Ry { get; set; }
            public double Rz { get; set; }
            public double LimitMm { get; set; }
            public bool Exceeds { get; set; }
            /// <summary>
            /// Bound by the "Estado" column and derived only from Exceeds.
            /// </summary>
            public string Estado => Exceeds ? "Excede L/300" : "Cumple";
        }

        /// <summary>Fila de la tabla de derivas por entrepiso.</summary>
        public sealed class DriftRow
        {
            public string Direccion { get; set; } = "";
            public int Piso { get; set; }
            public string Columna { get; set; } = "";
            public double AlturaM { get; set; }
            public double DeltaMm { get; set; }      // desp. inelástico relativo (mm)
            public double Deriva { get; set; }       // adimensional
            public double Limite { get; set; }       // adimensional
            public bool Excede { get; set; }
            public string Estado => Excede ? "Excede" : "Cumple";
        }

        public void UpdateView(StructuralModel model)
        {
            // Each of these cases resets the row list and both grids, so a later export reports no
            // data instead of writing results from an earlier model.
            if (model == null || !model.IsAnalyzed || model.NodeCount == 0)
            {
                _rows = new List<DisplacementRow>();
                DgDisplacements.ItemsSource = null;
                DgDerivas.ItemsSource = null;
                PanelDerivas.Visibility = Visibility.Collapsed;
                EmptyState.Visibility   = Visibility.Visible;
                TxtSubtitle.Text        = Lang.Get("Fem_SinAnalisisDesplaz");
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;

            // ── Derivas de entrepiso (desplazamientos inelásticos relativos) ──
            var derivas = model.Derivas.SelectMany(d => d.Entrepisos.Select(e => new DriftRow
            {
                Direccion = d.Direccion,
                Piso      = e.Piso,
                Columna   = e.Elemento,
                AlturaM   = e.AlturaM,
                DeltaMm   = e.DeltaInelasticoM * 1000.0,
                Deriva    = e.Deriva,
                Limite    = e.Limite,
                Excede    = !e.Cumple
            })).ToList();
            // Drift rows flatten every direction's storeys in order, and DeltaMm scales metres by
            // 1000, so 0.0042 shows as 4.2. The drift panel stays hidden when the model has no
            // drift results.
            DgDerivas.ItemsSource     = derivas;
            PanelDerivas.Visibility   = derivas.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // ── Desplazamientos globales vs. límite de servicio L/300 ──
            var minLenByNode = new Dictionary<int, double>();
            // Records, for each node, the shortest length of any element meeting it, in the same
            // units as Length. A node joined by elements of lengths 3.0 and 4.5 gets 3.0.
            foreach (var el in model.Elements)
            {
                double L = el.Length;
                foreach (int nid in new[] { el.NodeI.Id, el.NodeJ.Id })
                {
                    // The first element seen for a node sets its value, and later elements can
                    // only lower it.
                    if (!minLenByNode.TryGetValue(nid, out var prev) || L < prev)
                        minLenByNode[nid] = L;
                }
            }

            _rows = model.Nodes.Select(n =>
            {
                // A shortest length of 3000 gives a limit of 10. Nodes with no element get
                // infinity, so they never exceed and show a limit of 0.
                double limit = minLenByNode.TryGetValue(n.Id, out var minLen) ? minLen / 300.0 : double.PositiveInfinity;
                // Only translations are checked. The largest absolute component is compared with
                // the limit, so Ux = -12 and Uy = 4 test 12.
                double maxDisp = Math.Max(Math.Abs(n.DispUx), Math.Max(Math.Abs(n.DispUy), Math.Abs(n.DispUz)));
                return new DisplacementRow
                {
                    Id      = n.Id,
                    Ux      = n.DispUx,
                    Uy      = n.DispUy,
                    Uz      = n.DispUz,
                    Rx      = n.RotRx,
                    Ry      = n.RotRy,
                    Rz      = n.RotRz,
                    LimitMm = double.IsInfinity(limit) ? 0 : limit,
                    Exceeds = !double.IsInfinity(limit) && maxDisp > limit
                };
            }).ToList();

            // The count covers all nodes, whatever the current search text.
            int exceeded = _rows.Count(r => r.Exceeds);
            TxtSubtitle.Text = exceeded == 0
                ? $"{_rows.Count} nodos  ·  todos dentro del límite de servicio L/300"
                : $"{_rows.Count} nodos  ·  {exceeded} exceden el límite de servicio L/300";

            // Reapplies the current search text so a refresh keeps the user's filter.
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Returns early while the grid field is not yet assigned.
            if (DgDisplacements == null) return;
            string q = TxtBuscarNodo?.Text?.Trim() ?? "";
            // Matches a plain substring of the decimal id, so "12" finds 12, 112 and 1203. The
            // filtered result is a new list, and _rows is left unchanged.
            DgDisplacements.ItemsSource = string.IsNullOrEmpty(q)
                ? _rows
                : _rows.Where(r => r.Id.ToString().Contains(q)).ToList();
        }

        private void TxtBuscarNodo_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // Exports _rows, not the filtered grid, so every node is written.
            if (_rows.Count == 0) { MessageBox.Show("No hay resultados para exportar. Ejecute el análisis primero.", "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            var dlg = new SaveFileDialog { Title = "Exportar desplazamientos a CSV", Filter = "CSV (separado por comas)|*.csv", FileName = $"Desplazamientos_{DateTime.Now:yyyyMMdd_HHmm}.csv", DefaultExt = "csv" };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Nodo,Ux_mm,Uy_mm,Uz_mm,Rx_rad,Ry_rad,Rz_rad,Limite_L300_mm,Excede");
                // Invariant culture keeps '.' as the decimal separator, so commas only separate
                // fields. Nodes without an element write a limit of 0.0.
                var inv = CultureInfo.InvariantCulture;
                foreach (var r in _rows)
                {
                    sb.AppendLine(string.Join(",",
                        r.Id.ToString(inv),
                        r.Ux.ToString("F3", inv), r.Uy.ToString("F3", inv), r.Uz.ToString("F3", inv),
                        r.Rx.ToString("F5", inv), r.Ry.ToString("F5", inv), r.Rz.ToString("F5", inv),
                        r.LimitMm.ToString("F1", inv),
                        r.Exceeds ? "SI" : "NO"));
                }
                // Writes UTF-8 with a byte-order mark. Any exception from writing is caught below
                // and shown to the user.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                MessageBox.Show($"Exportado: {Path.GetFileName(dlg.FileName)}", "CSV exportado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show($"No se pudo exportar el CSV:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
