/*
 * Shows one headline value with a subtitle and an optional two-column breakdown, lets the user
 * copy it as text, and when shown modally also publishes a short summary through the dialog
 * helper. The breakdown list is the only state the methods share: the constructor sets it as the
 * list's items source only when rows exist, and both the summary and the copy handler read it back
 * from there, so an empty breakdown yields just the heading line in each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using Diagnostics2;
using WpfWindow = System.Windows.Window;
using WpfClipboard = System.Windows.Clipboard;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace MelmeBex.UI.Views
{
    /// <summary>Ventana de resultados reutilizable para herramientas de seleccion:
    /// valor grande, detalle y copiar al portapapeles.</summary>
    public partial class UtilResultWindow : WpfWindow
    {
        /// <summary>
        /// One label and value pair bound to the two breakdown columns; both default to empty
        /// strings so formatted lines never hold null.
        /// </summary>
        public sealed class Row
        {
            public string Label { get; set; } = "";
            public string Value { get; set; } = "";
        }

        public UtilResultWindow(string title, string bigValue, string subtitle,
                                IEnumerable<Row>? breakdown = null)
        {
            InitializeComponent();
            TxtTitle.Text = title;
            TxtValue.Text = bigValue;
            TxtSubtitle.Text = subtitle;

            // A null breakdown is treated as empty, and the rows are copied into a list once so
            // later reads of ItemsSource see the same rows.
            var rows = breakdown?.ToList() ?? new List<Row>();
            // With no rows the whole breakdown card is collapsed.
            if (rows.Count > 0) LstBreakdown.ItemsSource = rows;
            else BreakdownCard.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>Muestra la ventana y, ademas, publica el resumen como aviso.</summary>
        public new bool? ShowDialog()
        {
            // First line is the value and subtitle trimmed, then at most eight rows: value "12",
            // subtitle "m²" and ten rows give a nine-line body.
            var lineas = (LstBreakdown.ItemsSource as System.Collections.Generic.IEnumerable<Row>)
                         ?.Select(r => $"{r.Label}: {r.Value}") ?? Enumerable.Empty<string>();
            string cuerpo = string.Join("\n", new[] { $"{TxtValue.Text}  {TxtSubtitle.Text}".Trim() }.Concat(lineas.Take(8)));
            Dialogs.Show(TxtTitle.Text, cuerpo, Dialogs.MessageIcon.Info);
            return base.ShowDialog();
        }

        private void BtnCopy_Click(object sender, WpfRoutedEventArgs e)
        {
            var lines = new System.Text.StringBuilder();
            // Copied text puts title, value and subtitle on one line, then one tab-separated line
            // per row; clipboard failures are logged.
            lines.AppendLine($"{TxtTitle.Text}: {TxtValue.Text}  {TxtSubtitle.Text}");
            if (LstBreakdown.ItemsSource is IEnumerable<Row> rows)
                foreach (var r in rows) lines.AppendLine($"{r.Label}\t{r.Value}");
            try { WpfClipboard.SetText(lines.ToString()); } catch (Exception ex) { ErrorLogger.LogException("Views", "UtilResultWindow.BtnCopy_Click", ex); }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e) { try { DragMove(); } catch (Exception ex) { ErrorLogger.LogException("Views", "UtilResultWindow.TitleBar_MouseLeftButtonDown", ex); } }
        private void BtnClose_Click(object sender, WpfRoutedEventArgs e) { Close(); }
    }
}
