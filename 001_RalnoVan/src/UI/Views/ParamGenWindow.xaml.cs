/*
 * Shows the quantity groups in an editable grid so the user can pick each group's budget item,
 * include or exclude groups, search them and regroup them before generation. The constructor fills
 * the regroup combo and loads the rows while _cargando is set, so the combo's change handler
 * ignores that first selection. Later regroups call the supplied _reagrupar delegate and reload
 * the rows through Cargar. Cargar rebinds the filtered view, and Refrescar recomputes the Generate
 * button from the included rows that have an item. After the dialog closes with a true result, the
 * caller reads Grupos and Estrategia.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// QUÉ PARTIDA SE GENERA PARA CADA GRUPO. Antes de generar, el arquitecto ve la lista completa — cada
    /// conjunto con su metrado y la partida que se le va a poner — y cambia lo que no encaje.
    /// </summary>
    /// <remarks>
    /// La partida se elige con un diálogo de búsqueda (<see cref="PartidaSelectorWindow"/>), no con un combo.
    /// </remarks>
    public partial class ParamGenWindow : Window
    {
        /// <summary>Resultado: los grupos y su partida.</summary>
        internal List<GrupoMetrado> Grupos => _filas.ToList();

        /// <summary>
        /// Strategy of the groups currently shown; it changes only after the regroup delegate has
        /// succeeded.
        /// </summary>
        internal EstrategiaAgrupacion Estrategia { get; private set; }

        /// <summary>
        /// The order must match the three combo labels set in the constructor, because the combo's
        /// selected index is used directly as an index into this array.
        /// </summary>
        private static readonly EstrategiaAgrupacion[] Estrategias =
        {
            EstrategiaAgrupacion.PorCategoria, EstrategiaAgrupacion.PorCategoriaYMaterial,
            EstrategiaAgrupacion.PorCategoriaYTipo
        };

        private readonly PartidaSnapshot _partidas;
        /// <summary>Reagrupador: re-arma los grupos bajo una partición distinta (por categoría, por material, …).</summary>
        private readonly Func<EstrategiaAgrupacion, List<GrupoMetrado>> _reagrupar;
        private ObservableCollection<GrupoMetrado> _filas = new ObservableCollection<GrupoMetrado>();
        private ICollectionView _vista;
        /// <summary>
        /// True while the constructor or an index revert sets the combo, so
        /// CmbAgrupar_SelectionChanged does not regroup in response.
        /// </summary>
        private bool _cargando = true;

        internal ParamGenWindow(List<GrupoMetrado> grupos, PartidaSnapshot partidas, EstrategiaAgrupacion estrategia,
            Func<EstrategiaAgrupacion, List<GrupoMetrado>> reagrupar)
        {
            InitializeComponent();
            _partidas = partidas;
            _reagrupar = reagrupar;
            Estrategia = estrategia;

            CmbAgrupar.ItemsSource = new[]{ Lang.Get("ParamGen_GroupByCategory"),
                Lang.Get("ParamGen_GroupByMaterial"),
                Lang.Get("ParamGen_GroupByType") };
            // A strategy missing from Estrategias gives an IndexOf of -1, which Math.Max turns
            // into the first entry.
            CmbAgrupar.SelectedIndex = Math.Max(0, Array.IndexOf(Estrategias, estrategia));
            ChkDesglose.IsChecked = PreferenciasDesglose.DesgloseActivo;
            Cargar(grupos);
            _cargando = false;
        }

        /// <summary>Sustituye los grupos mostrados (reagrupado) y reconstruye la vista y la cuenta.</summary>
        private void Cargar(List<GrupoMetrado> grupos)
        {
            // Se sueltan los suscriptores de los objetos viejos antes de descartarlos.
            foreach (var f in _filas) f.PartidaCambio -= AlCambiarPartida;
            _filas = new ObservableCollection<GrupoMetrado>(grupos);
            foreach (var f in _filas) f.PartidaCambio += AlCambiarPartida;
            // The filter sits on the default view of the new collection, so it has to be set again
            // on every reload.
            _vista = CollectionViewSource.GetDefaultView(_filas);
            _vista.Filter = Pasa;
            DgMapeo.ItemsSource = _vista;
            Refrescar();
        }

        /// <summary>Una partida cambiada re-evalúa su desglose y la cuenta del botón.</summary>
        private void AlCambiarPartida(GrupoMetrado g)
        {
            PreferenciasDesglose.Reevaluar(g, _partidas.Partidas);
            Refrescar();
        }

        /// <summary>
        /// Search filter: when the trimmed box text is empty, every row passes. Otherwise a row
        /// passes if its name or its item label contains the text, ignoring case under the current
        /// culture, and a row with no item can match only by name.
        /// </summary>
        private bool Pasa(object o)
        {
            if (!(o is GrupoMetrado g)) return false;
            string q = TxtBuscar.Text.Trim();
            return q.Length == 0
                || g.Nombre.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (g.Partida?.Etiqueta.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) ?? -1) >= 0;
        }

        private void Refrescar()
        {
            // Only rows that are included and have an item count. For example, included rows with
            // counts 2, 3 and 5 and codes A1, a1 and B2 give 10 volumes and 2 items, because codes
            // are compared ignoring case.
            var marcados = _filas.Where(f => f.Incluir && f.Partida != null).ToList();
            int volumenes = marcados.Sum(f => f.Conteo);
            int partidas = marcados.Select(f => f.Partida.Codigo).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // El botón dice QUÉ partidas se generan y CUÁNTOS volúmenes las alimentan.
            BtnGenerar.Content = marcados.Count == 0 ? Lang.Get("ParamGen_Go")
                : string.Format(Lang.Get("ParamGen_GoN"), partidas, volumenes);
            // With nothing to generate, the button shows the plain label and is disabled.
            BtnGenerar.IsEnabled = marcados.Count > 0;
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhBuscar.Visibility = TxtBuscar.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The view is null until Cargar has run, hence the null check.
            _vista?.Refresh();
        }

        // --- #partidas: corrección manual de la partida de un grupo ---

        private void ElegirPartida(GrupoMetrado g)
        {
            // The group's item changes only when the dialog returns true. Choosing no item returns
            // true with null and clears the item, while cancelling leaves it as it was.
            if (PartidaSelectorWindow.Elegir(this, _partidas.Partidas, g.Partida, g.Nombre, out var p))
                g.Partida = p;
        }

        private void CmbAgrupar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Durante la carga los grupos ya vienen armados; solo un cambio real pasa por el reagrupador.
            if (_cargando || CmbAgrupar.SelectedIndex < 0) return;
            var nuevo = Estrategias[CmbAgrupar.SelectedIndex];
            // Reselecting the strategy already shown does nothing.
            if (nuevo == Estrategia) return;
            using (RalnoVan.Helpers.BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    // The window is disabled while the delegate runs and is re-enabled in finally,
                    // whether or not the delegate throws.
                    IsEnabled = false;
                    var reagrupados = _reagrupar(nuevo);
                    // Estrategia is set only after the delegate returns, so after a failure it
                    // still names the groups on screen.
                    Estrategia = nuevo;
                    Cargar(reagrupados);
                }
                catch (Exception e2)
                {
                    // After a failure the error is logged and the grid keeps its previous rows.
                    Helpers.Log.Error("CJ_PARAMGEN: fallo el reagrupado", e2);
                    // Sin reagrupar, el combo vuelve a la estrategia vigente — no miente sobre lo mostrado.
                    _cargando = true;
                    // _cargando is raised around this revert so the resulting selection change is
                    // ignored rather than starting another regroup.
                    CmbAgrupar.SelectedIndex = Array.IndexOf(Estrategias, Estrategia);
                    _cargando = false;
                }
                finally { IsEnabled = true; }
            }
        }

        private void BtnPartida_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext of the cell button is the row's group.
            if (sender is FrameworkElement fe && fe.DataContext is GrupoMetrado g)
                ElegirPartida(g);
        }

        /// <summary>
        /// Uses the grid's current cell, so a double click elsewhere in a row does nothing.
        /// </summary>
        private void DgMapeo_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Doble clic sobre una celda de Partida abre el mismo selector.
            if (DgMapeo.CurrentCell.Column == ColPartida
                && DgMapeo.CurrentCell.Item is GrupoMetrado g)
                ElegirPartida(g);
        }

        /// <summary>Activa/desactiva el desglose y re-evalúa TODOS los grupos con la nueva preferencia.</summary>
        private void ChkDesglose_Click(object sender, RoutedEventArgs e)
        {
            // The preference is stored before the loop so that Reevaluar sees the new value for
            // every row, including rows the search hides.
            PreferenciasDesglose.DesgloseActivo = ChkDesglose.IsChecked == true;
            foreach (var g in _filas) PreferenciasDesglose.Reevaluar(g, _partidas.Partidas);
        }

        /// <summary>
        /// Enumerating _vista yields only the rows that pass the search filter; _filas is used only
        /// when no view exists.
        /// </summary>
        private void BtnTodos_Click(object sender, RoutedEventArgs e)
        {
            // "Lo que se ve": lo que la búsqueda deja pasar, y solo los que tienen partida.
            foreach (GrupoMetrado g in (_vista?.Cast<GrupoMetrado>() ?? _filas)) if (g.Partida != null) g.Incluir = true;
            Refrescar();
        }

        private void BtnNinguno_Click(object sender, RoutedEventArgs e)
        {
            // Clears every visible row, including rows without an item.
            foreach (GrupoMetrado g in (_vista?.Cast<GrupoMetrado>() ?? _filas)) g.Incluir = false;
            Refrescar();
        }

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            // Commits a pending cell edit, such as a checkbox still in edit mode, so its value
            // reaches the group before the caller reads Grupos.
            DgMapeo.CommitEdit();
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller to discard the groups.
            DialogResult = false;
            Close();
        }
    }
}
