/*
 * Modal picker that returns one catalog item, or none, for a single group. Elegir builds the
 * window with the group's current item, shows it as a dialog and hands back Elegida together with
 * the dialog result. Every keystroke reruns Filtrar, which keeps the matching items in score order
 * and shows at most MaxFilas of them. Arrow keys and Enter in the search box move and confirm the
 * grid selection. Choosing, double-clicking or pressing Enter sets Elegida from the selection, the
 * no-item button sets it to null, and cancelling leaves the starting item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Elige una partida del catálogo para un grupo (ver <c>ParamGenWindow</c>) — buscador único que filtra
    /// al vuelo por palabras sobre código, ruta y unidad.
    /// </summary>
    public partial class PartidaSelectorWindow : Window
    {
        /// <summary>Tope de filas mostradas; el resto se alcanza afinando la búsqueda.</summary>
        private const int MaxFilas = 400;

        /// <summary>Lo que el arquitecto eligió; null = quitar la partida dejándola sin mapeo.</summary>
        internal Partida Elegida { get; private set; }

        /// <summary>
        /// The full catalog as passed in; Filtrar always searches all of it, never the capped list
        /// that is shown.
        /// </summary>
        private readonly IReadOnlyList<Partida> _todas;

        internal static bool Elegir(Window dueno, IReadOnlyList<Partida> partidas, Partida actual,
            string grupo, out Partida elegida)
        {
            var w = new PartidaSelectorWindow(partidas, actual, grupo){ Owner = dueno };
            bool ok = w.ShowDialog() == true;
            // Elegida is copied out even on cancel, when it still holds the item passed as actual,
            // so callers must check the returned flag.
            elegida = w.Elegida;
            return ok;
        }

        private PartidaSelectorWindow(IReadOnlyList<Partida> partidas, Partida actual, string grupo)
        {
            InitializeComponent();
            _todas = partidas;
            Title = Lang.Get("ParamGen_PickTitle") + " — " + grupo;
            // Starting Elegida at the current item means a cancelled dialog reports that item
            // unchanged.
            Elegida = actual;
            Filtrar();
            // Selects and scrolls to the current item when it is among the rows Filtrar shows.
            if (actual != null) { DgPartidas.SelectedItem = actual; DgPartidas.ScrollIntoView(actual); }
            Loaded += (_, _) => TxtBuscar.Focus();
        }

        private void Filtrar()
        {
            var palabras = BusquedaPartidas.Palabras(TxtBuscar.Text, 1);
            // Items are sorted ascending by BusquedaPartidas.Puntaje, so lower scores come first;
            // the cap is applied after sorting.
            var lista = _todas.Where(p => BusquedaPartidas.Coincide(p.Codigo, p.RutaNorm, p.Unidad, palabras))
                .OrderBy(p => BusquedaPartidas.Puntaje(p.Codigo, p.RutaNorm, palabras)).ToList();
            DgPartidas.ItemsSource = lista.Take(MaxFilas).ToList();
            // With search words and at least one match, the first row is preselected so that Enter
            // accepts it at once.
            if (palabras.Length > 0 && lista.Count > 0) DgPartidas.SelectedIndex = 0;
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhBuscar.Visibility = TxtBuscar.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Filtrar();
        }

        /// <summary>Flechas y Enter sin salir del cuadro de búsqueda.</summary>
        private void TxtBuscar_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // n counts only the rows shown, which is at most MaxFilas.
            int n = DgPartidas.Items.Count;
            switch (e.Key)
            {
                case Key.Down:
                    if (n <= 0) break;
                    // With nothing selected the index is -1, so Down moves to the first row; at
                    // the last row the selection stays put.
                    DgPartidas.SelectedIndex = Math.Min(n - 1, DgPartidas.SelectedIndex + 1);
                    DgPartidas.ScrollIntoView(DgPartidas.SelectedItem);
                    e.Handled = true; break;
                case Key.Up:
                    if (n <= 0) break;
                    // Up stops at the first row, and from no selection it also lands on the first
                    // row.
                    DgPartidas.SelectedIndex = Math.Max(0, DgPartidas.SelectedIndex - 1);
                    DgPartidas.ScrollIntoView(DgPartidas.SelectedItem);
                    e.Handled = true; break;
                case Key.Return:
                    // Enter is consumed only when it accepts a row.
                    if (DgPartidas.SelectedItem is Partida) { Aceptar(); e.Handled = true; }
                    break;
            }
        }

        /// <summary>
        /// Elegir is enabled only while a row is selected.
        /// </summary>
        private void DgPartidas_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            BtnElegir.IsEnabled = DgPartidas.SelectedItem is Partida;

        private void DgPartidas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DgPartidas.SelectedItem is Partida) Aceptar();
        }

        private void Aceptar()
        {
            Elegida = DgPartidas.SelectedItem as Partida;
            DialogResult = true;
            Close();
        }

        private void BtnElegir_Click(object sender, RoutedEventArgs e) => Aceptar();

        private void BtnSinPartida_Click(object sender, RoutedEventArgs e)
        {
            // A true result with null makes the caller remove the group's item.
            Elegida = null;
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
