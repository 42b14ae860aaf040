/*
 * Collects the options for reinforcing wall openings. The constructor fills the two bar-type
 * combos and a bars-per-side list of 1 to 3. The accept handler copies every control into
 * Opciones, clamping the numeric fields, and then closes the window. Callers should read Opciones
 * only when ShowDialog returns true, which requires the edge box, the diagonal box or both to be
 * checked.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace RalnoVan.UI.Views
{
    /// <summary>Dialogo de opciones para barras de refuerzo en vanos.</summary>
    public partial class VanosWindow : Window
    {
        public Acciones.RefuerzoVanos.OpcionesVano Opciones { get; } = new Acciones.RefuerzoVanos.OpcionesVano();

        public VanosWindow(int vanos, IList<string> tipos)
        {
            InitializeComponent();
            Helpers.WindowConfigService.Attach(this);
            TxtCount.Text = string.Format(Localization.Lang.Get("Van_Count"), vanos);

            for (int i = 1; i <= 3; i++) CmbPorLado.Items.Add(i);
            CmbPorLado.SelectedIndex = 0;

            foreach (var combo in new[] { CmbBorde, CmbDiagonal })
            {
                foreach (string t in tipos) combo.Items.Add(t);
                // Both combos receive the same list in the same order, so the index found in tipos
                // is valid in each. An empty list leaves them unselected, and the accept handler
                // then stores an empty string.
                if (combo.Items.Count > 0) combo.SelectedIndex = Sugerido(tipos);
            }
        }

        /// <summary>Índice preferido: el primer 1/2"; si no, el primero disponible.</summary>
        private static int Sugerido(IList<string> tipos)
        {
            for (int i = 0; i < tipos.Count; i++)
                if (tipos[i].Contains("1/2")) return i;
            return 0;
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            Opciones.TipoBorde = CmbBorde.SelectedItem as string ?? string.Empty;
            Opciones.TipoDiagonal = CmbDiagonal.SelectedItem as string ?? string.Empty;
            Opciones.Bordes = ChkBordes.IsChecked == true;
            Opciones.Diagonales = ChkDiagonales.IsChecked == true;
            Opciones.AmbasCaras = ChkAmbasCaras.IsChecked == true;
            // The combo items are 1, 2 and 3 at indices 0 to 2, so the bar count is the index plus
            // one.
            Opciones.BarrasPorLado = CmbPorLado.SelectedIndex + 1;
            Opciones.ProlongacionMm = Leer(TxtProlongacion.Text, 600, 0, 3000);
            Opciones.DiagonalMm = Leer(TxtDiagonal.Text, 900, 0, 3000);
            Opciones.SeparacionMm = Leer(TxtSeparacion.Text, 60, 20, 300);
            Opciones.RecubrimientoMm = Leer(TxtRecubrimiento.Text, 25, 15, 100);
            DialogResult = Opciones.Bordes || Opciones.Diagonales;
            Close();
        }

        /// <summary>Lee un valor numérico acotado aceptando coma o punto decimal.</summary>
        private static double Leer(string texto, double porDefecto, double minimo, double maximo)
        {
            // Commas become dots and the invariant culture is used, so "12,5" reads as 12.5. Null
            // or unparsable text returns the default. Parsed values are clamped into range, so
            // 5000 typed for the extension becomes 3000.
            if (!double.TryParse(texto?.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double v)) return porDefecto;
            return System.Math.Min(maximo, System.Math.Max(minimo, v));
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
