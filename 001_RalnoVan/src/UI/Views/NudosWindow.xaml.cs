/*
 * Modal dialog that collects joint rebar options into Opciones. The caller reads them only when
 * ShowDialog returns true. Run and Cancel both set DialogResult.
 */
using System.Globalization;
using System.Windows;

namespace RalnoVan.UI.Views
{
    public partial class NudosWindow : Window
    {
        public RalnoVan.Services.Nudos.NudoOpciones Opciones { get; } = new RalnoVan.Services.Nudos.NudoOpciones();

        public NudosWindow(int columnas)
        {
            InitializeComponent();
            RalnoVan.Helpers.WindowConfigService.Attach(this);
            TxtCount.Text = string.Format(RalnoVan.Localization.Lang.Get("Nud_Count"), columnas);
        }

        private void Modo_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, because RbAuto starts checked. At
            // that point the later named controls are still null.
            if (TxtSeparacion == null || RbManual == null) return;
            TxtSeparacion.IsEnabled = RbManual.IsChecked == true;
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            Opciones.Automatico   = RbAuto.IsChecked == true;
            Opciones.Reemplazar   = ChkReemplazar.IsChecked == true;
            // The spacing is read even in automatic mode. Examples: "150,5" gives 150.5, "25" is
            // clamped to 40, "900" to 400, and "abc" gives 100.
            Opciones.SeparacionMm = Leer(TxtSeparacion.Text, 100, 40, 400);
            DialogResult = true;
            Close();
        }

        private static double Leer(string texto, double porDefecto, double minimo, double maximo)
        {
            // Commas become dots and InvariantCulture is used, so either decimal separator works
            // whatever the system culture.
            if (!double.TryParse(texto?.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v)) return porDefecto;
            return System.Math.Max(minimo, System.Math.Min(maximo, v));
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
