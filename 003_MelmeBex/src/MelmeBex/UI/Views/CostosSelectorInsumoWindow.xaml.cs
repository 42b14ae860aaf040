/*
 * Modal picker that lists supply items in a grid and filters them as the user types. The user
 * confirms a row by double-click, the accept button or Enter. Callers go through the static
 * Elegir, which builds the window, shows it and returns the chosen item. It returns null when the
 * dialog is dismissed. The unfiltered list is kept in _insumos, and the grid is rebound to a
 * filtered copy on every keystroke.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelmeBex.Models.Costos;

namespace MelmeBex.UI.Views
{
    public partial class CostosSelectorInsumoWindow : Window
    {
        public Insumo? InsumoSeleccionado { get; private set; }

        private readonly List<Insumo> _insumos;

        /// <summary>
        /// Private, so the window is only reachable through Elegir.
        /// </summary>
        private CostosSelectorInsumoWindow(List<Insumo> insumos)
        {
            InitializeComponent();
            _insumos = insumos;
            DgInsumos.ItemsSource = _insumos;
            Loaded += (_, _) => TxtBuscar.Focus();
        }

        public static Insumo? Elegir(DependencyObject? origen, List<Insumo> insumos)
        {
            var win = new CostosSelectorInsumoWindow(insumos);
            var owner = origen != null ? Window.GetWindow(origen) : null;
            // The owner is attached only when it is visible. Otherwise the window centres on the
            // screen instead of on its owner.
            if (owner != null && owner.IsVisible) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ContractDocuments.WindowHelper.ApplyRoundedCorners(win);
            // ShowDialog returns true only after Aceptar has stored a non-null selection, so the
            // result is never a stale value.
            return win.ShowDialog() == true ? win.InsumoSeleccionado : null;
        }

        private void TxtBuscar_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string texto = TxtBuscar.Text.Trim();
            // An empty or blank search shows the full list. Otherwise the match is a
            // case-insensitive substring on code or description: "cem" matches both "CEM-01" and
            // "Cemento gris".
            DgInsumos.ItemsSource = texto.Length == 0
                ? _insumos
                : _insumos.Where(i =>
                    i.Codigo.IndexOf(texto, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.Descripcion.IndexOf(texto, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private void DgInsumos_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Aceptar();
        private void Aceptar_Click(object sender, RoutedEventArgs e) => Aceptar();

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Aceptar()
        {
            InsumoSeleccionado = DgInsumos.SelectedItem as Insumo;
            // With no row selected, the dialog stays open and does not report success.
            if (InsumoSeleccionado == null) return;
            DialogResult = true;
            Close();
        }
    }
}
