/*
 * Shows every budget item from the title tree as one flat list that can be filtered and sorted,
 * with a side panel that breaks down the selected item's unit-price analysis. A budget passed to
 * CargarPresupuesto is flattened depth-first into view models, and AplicarFiltros turns that list
 * into the rows on screen. The new, edit, duplicate and delete actions change the Titulo
 * collections directly. After each change the code rebuilds the flat list, refilters it and raises
 * PresupuestoCambiado. Requests to open the analysis editor go to the host through
 * APUEditarSolicitado, since this control has no editor of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelmeBex.Models.Costos;
using Budgeting;
using Finishes;
using FileLogger = Budgeting.FileLogger;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Control para la tabla de partidas del presupuesto
    /// </summary>
    public partial class CostosPartidasControl : UserControl
    {
        /// <summary>
        /// Budget being shown; null until CargarPresupuesto runs, and every action that changes
        /// data checks it first.
        /// </summary>
        private Presupuesto? _presupuesto;
        private readonly FileLogger _logger;
        /// <summary>
        /// Flat list of every item in the title tree, rebuilt from scratch after each change so it
        /// always matches the model.
        /// </summary>
        private List<PartidaViewModel> _todasPartidas = new();
        /// <summary>
        /// Subset of _todasPartidas that passes the current search, filter and sort; it is bound to
        /// LvPartidas and drives the counter.
        /// </summary>
        private List<PartidaViewModel> _partidasFiltradas = new();
        /// <summary>
        /// Set by MostrarDetalleAPU and cleared by LimpiarDetalleAPU; the Editar APU button and
        /// double-click act on this instead of reading the list selection.
        /// </summary>
        private Partida? _partidaSeleccionada;

        /// <summary>
        /// Raised with the item whose unit-price analysis should be opened; the host must handle
        /// it, because this control never opens an editor itself.
        /// </summary>
        public event EventHandler<Partida>? APUEditarSolicitado;
        /// <summary>
        /// Raised after any add, edit, move, duplicate or delete so the host can react to the
        /// changed budget.
        /// </summary>
        public event EventHandler? PresupuestoCambiado;

        public CostosPartidasControl()
        {
            InitializeComponent();
            _logger = new FileLogger();
        }

        /// <summary>
        /// Errors here are only logged, so a failed load leaves the previous rows on screen without
        /// telling the user.
        /// </summary>
        public void CargarPresupuesto(Presupuesto presupuesto)
        {
            try
            {
                _presupuesto = presupuesto;
                CargarTodasLasPartidas();
                AplicarFiltros();
                ActualizarContador();
            }
            catch (Exception ex)
            {
                _logger.Error("Error al cargar partidas: " + ex.Message);
            }
        }

        private void CargarTodasLasPartidas()
        {
            // Clearing first keeps repeated calls from adding items twice; a null budget leaves
            // the list empty.
            _todasPartidas.Clear();
            if (_presupuesto == null) return;

            foreach (var titulo in _presupuesto.Titulos)
            {
                AgregarPartidasDeTitulo(titulo);
            }
        }

        /// <summary>
        /// Walks depth-first and adds a title's own items before its subtitles' items. Example:
        /// title A holding a1, a2 with subtitle B holding b1 gives a1, a2, b1.
        /// </summary>
        private void AgregarPartidasDeTitulo(Titulo titulo)
        {
            foreach (var partida in titulo.Partidas)
            {
                _todasPartidas.Add(new PartidaViewModel(partida));
            }
            foreach (var subtitulo in titulo.SubTitulos)
            {
                AgregarPartidasDeTitulo(subtitulo);
            }
        }

        private void AplicarFiltros()
        {
            // Does nothing until the control is loaded, so filtering never runs while named
            // controls may still be unassigned.
            if (!this.IsLoaded) return;
            
            // Both sides are lowercased with the invariant culture to make the match
            // case-insensitive; a missing or whitespace-only search box skips the text filter.
            string filtro = TxtBuscar?.Text?.ToLowerInvariant() ?? "";
            var filtradas = _todasPartidas.AsEnumerable();

            // Filtro por texto de busqueda
            if (!string.IsNullOrWhiteSpace(filtro))
            {
                // Substring match on code or description, e.g. "conc" matches code "CONC-01" or a
                // description starting "Concreto".
                filtradas = filtradas.Where(p =>
                    p.Codigo.ToLowerInvariant().Contains(filtro) ||
                    p.Descripcion.ToLowerInvariant().Contains(filtro));
            }

            // Filtro por APU
            if (RbConAPU?.IsChecked == true)
                filtradas = filtradas.Where(p => p.TieneAPU);
            else if (RbSinAPU?.IsChecked == true)
                filtradas = filtradas.Where(p => !p.TieneAPU);
            else if (RbVinculados?.IsChecked == true)
                filtradas = filtradas.Where(p => p.TieneVinculacion);

            // Ordenamiento
            filtradas = (CmbOrden?.SelectedIndex ?? 0) switch
            {
                1 => filtradas.OrderBy(p => p.Descripcion),
                2 => filtradas.OrderByDescending(p => p.Total),
                3 => filtradas.OrderByDescending(p => p.Metrado),
                _ => filtradas.OrderBy(p => p.Codigo)
            };

            // Materialising here runs the deferred filters once and keeps a stable snapshot for
            // binding and counting.
            _partidasFiltradas = filtradas.ToList();
            if (LvPartidas != null)
            {
                // An empty result hides the list and shows PanelVacio, which has its own new-item
                // button.
                if (_partidasFiltradas.Any())
                {
                    LvPartidas.ItemsSource = _partidasFiltradas;
                    LvPartidas.Visibility = System.Windows.Visibility.Visible;
                    if (PanelVacio != null) PanelVacio.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    LvPartidas.ItemsSource = null;
                    LvPartidas.Visibility = System.Windows.Visibility.Collapsed;
                    if (PanelVacio != null) PanelVacio.Visibility = System.Windows.Visibility.Visible;
                }
            }

            ActualizarContador();
        }

        /// <summary>
        /// Counts only the filtered rows, e.g. 12 matches out of 40 items shows 12, using the
        /// localized format string as the pattern.
        /// </summary>
        private void ActualizarContador()
        {
            if (TxtTotalPartidas != null)
                TxtTotalPartidas.Text = string.Format(Localization.Lang.Get("Costos_NPartidas"), _partidasFiltradas.Count());
        }

        private void MostrarDetalleAPU(Partida partida)
        {
            // The selection is recorded before the early return, so the Editar APU button still
            // works when the detail panel is not built.
            _partidaSeleccionada = partida;
            // A null TxtAPUCodigo is taken to mean the detail panel does not exist; once it is
            // present, the other detail fields are used without checks.
            if (TxtAPUCodigo == null) return;
            TxtAPUCodigo.Text = partida.Codigo;
            TxtAPUDescripcion.Text = partida.Descripcion;
            TxtAPUUnidad.Text = partida.Unidad;

            // An item without an analysis shows placeholders and zero totals instead of leaving
            // the previous item's values.
            if (partida.APU != null)
            {
                // N2 gives two decimals with culture separators, e.g. a yield of 25 shows as
                // "25.00" followed by its unit.
                TxtAPURendimiento.Text = $"{partida.APU.Rendimiento:N2} {partida.APU.UnidadRendimiento}";
                IcManoObra.ItemsSource = partida.APU.ManoObra;
                IcMateriales.ItemsSource = partida.APU.Materiales;
                IcEquipos.ItemsSource = partida.APU.Equipos;
                TxtTotalMO.Text = partida.APU.TotalManoObra.ToString("N2");
                TxtTotalMat.Text = partida.APU.TotalMateriales.ToString("N2");
                TxtTotalEq.Text = partida.APU.TotalEquipos.ToString("N2");
                // Only the unit price goes through CurrencyService; the three subtotals are plain
                // N2 numbers.
                TxtPrecioUnitario.Text = CurrencyService.FormatAmount(partida.APU.PrecioUnitarioTotal);
            }
            else
            {
                TxtAPURendimiento.Text = "--";
                IcManoObra.ItemsSource = null;
                IcMateriales.ItemsSource = null;
                IcEquipos.ItemsSource = null;
                TxtTotalMO.Text = "0.00";
                TxtTotalMat.Text = "0.00";
                TxtTotalEq.Text = "0.00";
                TxtPrecioUnitario.Text = CurrencyService.FormatAmount(0m);
            }
        }

        private void LimpiarDetalleAPU()
        {
            // Each field is checked for null on its own, so this can be called when only part of
            // the panel exists.
            _partidaSeleccionada = null;
            if (TxtAPUCodigo == null) return;
            TxtAPUCodigo.Text = "--";
            TxtAPUDescripcion.Text = Localization.Lang.Get("Costos_SelectPartida");
            TxtAPUUnidad.Text = "--";
            TxtAPURendimiento.Text = "--";
            if (IcManoObra != null) IcManoObra.ItemsSource = null;
            if (IcMateriales != null) IcMateriales.ItemsSource = null;
            if (IcEquipos != null) IcEquipos.ItemsSource = null;
            if (TxtTotalMO != null) TxtTotalMO.Text = "0.00";
            if (TxtTotalMat != null) TxtTotalMat.Text = "0.00";
            if (TxtTotalEq != null) TxtTotalEq.Text = "0.00";
            if (TxtPrecioUnitario != null) TxtPrecioUnitario.Text = CurrencyService.FormatAmount(0m);
        }

        // ==================== EVENTOS ====================

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltros();
        }

        /// <summary>
        /// Wired only to Checked, so switching radio buttons refilters once rather than also on
        /// Unchecked.
        /// </summary>
        private void Filtro_Changed(object sender, RoutedEventArgs e)
        {
            if (IsLoaded)
            {
                AplicarFiltros();
            }
        }

        private void CmbOrden_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                AplicarFiltros();
            }
        }

        private void LvPartidas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Losing the selection, for example when the rows are replaced or emptied, resets the
            // detail panel.
            if (LvPartidas.SelectedItem is PartidaViewModel vm)
            {
                MostrarDetalleAPU(vm.Partida);
            }
            else
            {
                LimpiarDetalleAPU();
            }
        }

        private void BtnNuevaPartida_Click(object sender, RoutedEventArgs e)
        {
            // Wired to both the header button and the button inside PanelVacio; a new item needs a
            // loaded budget and at least one title to go into.
            if (_presupuesto == null)
            {
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_PrimeroPresupuesto"), Diagnostics2.Dialogs.MessageIcon.Information);
                return;
            }

            if (_presupuesto.Titulos.Count == 0)
            {
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_PrimeroTitulo"), Diagnostics2.Dialogs.MessageIcon.Information);
                return;
            }

            try
            {
                var dialog = new CostosPartidaDialog(_presupuesto);
                // Both ShowDialog returning true and Guardado must hold before anything is added.
                if (dialog.ShowDialog() == true && dialog.Guardado)
                {
                    var partida = dialog.ObtenerPartida();
                    var titulo = dialog.TituloSeleccionado;

                    // If the dialog returns no title, nothing is added and no events are raised.
                    if (titulo != null)
                    {
                        // Agregar partida al título seleccionado
                        titulo.Partidas.Add(partida);
                        CargarTodasLasPartidas();
                        AplicarFiltros();
                        ActualizarContador();

                        // Si el usuario quiere abrir el editor APU
                        if (dialog.AbrirEditorAPU)
                        {
                            // The editor request is raised before PresupuestoCambiado, so the host
                            // sees the new item before the change notice.
                            APUEditarSolicitado?.Invoke(this, partida);
                        }

                        PresupuestoCambiado?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al crear partida: " + ex.Message);
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Error"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        private void BtnEditarAPU_Click(object sender, RoutedEventArgs e)
        {
            if (_partidaSeleccionada == null)
            {
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_SeleccionePartida"), Diagnostics2.Dialogs.MessageIcon.Information);
                return;
            }

            // Uses the stored selection, so it matches what the detail panel is showing.
            APUEditarSolicitado?.Invoke(this, _partidaSeleccionada);
        }

        private void LvPartidas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only raises the request when an item is currently selected.
            if (_partidaSeleccionada != null)
            {
                APUEditarSolicitado?.Invoke(this, _partidaSeleccionada);
            }
        }

        private void MenuEditarPartida_Click(object sender, RoutedEventArgs e)
        {
            if (LvPartidas.SelectedItem is PartidaViewModel vm && _presupuesto != null)
            {
                // The owning title is found by Id in the live tree; if none is found, the menu
                // action quietly does nothing.
                var titulo = BuscarTituloDePartida(_presupuesto.Titulos, vm.Partida);
                if (titulo != null)
                {
                    var dialog = new CostosPartidaDialog(_presupuesto, vm.Partida, titulo);
                    if (dialog.ShowDialog() == true && dialog.Guardado)
                    {
                        var tituloNuevo = dialog.TituloSeleccionado;
                        // Titles are compared by Id; when the dialog picked a different one, the
                        // item moves to the end of the new title's list.
                        if (tituloNuevo != null && tituloNuevo.Id != titulo.Id)
                        {
                            titulo.Partidas.Remove(vm.Partida);
                            tituloNuevo.Partidas.Add(vm.Partida);
                        }
                        // The list is rebuilt even when the item did not move, so changes made in
                        // the dialog show up in the rows.
                        CargarTodasLasPartidas();
                        AplicarFiltros();
                        PresupuestoCambiado?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            else
            {
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_SeleccionePartidaEditar"), Diagnostics2.Dialogs.MessageIcon.Information);
            }
        }

        private void MenuEditarAPU_Click(object sender, RoutedEventArgs e)
        {
            // Reads the list selection directly, unlike BtnEditarAPU, which uses
            // _partidaSeleccionada.
            if (LvPartidas.SelectedItem is PartidaViewModel vm)
            {
                APUEditarSolicitado?.Invoke(this, vm.Partida);
            }
            else
            {
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_SeleccionePartidaApu"), Diagnostics2.Dialogs.MessageIcon.Information);
            }
        }

        private void MenuDuplicarPartida_Click(object sender, RoutedEventArgs e)
        {
            if (LvPartidas.SelectedItem is PartidaViewModel vm && _presupuesto != null)
            {
                var titulo = BuscarTituloDePartida(_presupuesto.Titulos, vm.Partida);
                if (titulo != null)
                {
                    DuplicarPartida(vm.Partida, titulo);
                }
            }
            else
            {
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_SeleccionePartidaDuplicar"), Diagnostics2.Dialogs.MessageIcon.Information);
            }
        }

        private void MenuEliminarPartida_Click(object sender, RoutedEventArgs e)
        {
            if (LvPartidas.SelectedItem is PartidaViewModel vm && _presupuesto != null)
            {
                var titulo = BuscarTituloDePartida(_presupuesto.Titulos, vm.Partida);
                if (titulo != null)
                {
                    EliminarPartida(vm.Partida, titulo);
                }
            }
            else
            {
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_SeleccionePartidaEliminar"), Diagnostics2.Dialogs.MessageIcon.Information);
            }
        }

        /// <summary>
        /// Depth-first search that returns the title directly holding the item, matched by Id.
        /// Example: item in subtitle B of A; A's own items miss, recursion into A.SubTitulos finds
        /// B. The first match wins if Ids repeat.
        /// </summary>
        private Titulo? BuscarTituloDePartida(List<Titulo> titulos, Partida partida)
        {
            foreach (var titulo in titulos)
            {
                if (titulo.Partidas.Any(p => p.Id == partida.Id))
                    return titulo;

                var subtitulo = BuscarTituloDePartida(titulo.SubTitulos, partida);
                if (subtitulo != null)
                    return subtitulo;
            }
            return null;
        }

        private void EliminarPartida(Partida partida, Titulo titulo)
        {
            var result = OpcionesWindow.Preguntar(Window.GetWindow(this), Localization.Lang.Get("Costos_EliminarPartidaTitulo"),
                string.Format(Localization.Lang.Get("Costos_EliminarPartidaPregunta"), partida.Codigo, partida.Descripcion),
                (Localization.Lang.Get("Costos_EliminarPartidaTitulo"), (string?)null));
            // Only a result of 0, matching the single option passed, goes on to delete; any other
            // value returns without changing anything.
            if (result != 0) return;

            try
            {
                titulo.Partidas.Remove(partida);
                CargarTodasLasPartidas();
                AplicarFiltros();
                // The deleted item may be the one in the detail panel, so the panel and the stored
                // selection are reset.
                LimpiarDetalleAPU();
                PresupuestoCambiado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error("Error al eliminar partida: " + ex.Message);
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Error"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Builds a new item with fresh Ids for the item, its analysis and every resource, so the
        /// copy shares no Id with the source. The code gets "-" plus the uppercased localized copy
        /// word, and Orden is one past the title's current count. Example: a title with 3 items
        /// gives the copy Orden 4, placed last.
        /// </summary>
        private void DuplicarPartida(Partida partida, Titulo titulo)
        {
            try
            {
                var nuevaPartida = new Partida
                {
                    Id = Guid.NewGuid().ToString(),
                    Codigo = partida.Codigo + "-" + Localization.Lang.Get("Costos_Copia").ToUpperInvariant(),
                    Descripcion = partida.Descripcion + " " + Localization.Lang.Get("Costos_Copia"),
                    Unidad = partida.Unidad,
                    Metrado = partida.Metrado,
                    PrecioUnitario = partida.PrecioUnitario,
                    Orden = titulo.Partidas.Count + 1,
                    TipoElementoRevit = partida.TipoElementoRevit
                };

                if (partida.APU != null)
                {
                    // The copied analysis takes the new item's code and description and links back
                    // through PartidaId to the new item's Id.
                    nuevaPartida.APU = new AnalisisPrecioUnitario
                    {
                        Id = Guid.NewGuid().ToString(),
                        Codigo = nuevaPartida.Codigo,
                        Descripcion = nuevaPartida.Descripcion,
                        Unidad = partida.APU.Unidad,
                        Rendimiento = partida.APU.Rendimiento,
                        JornadaHoras = partida.APU.JornadaHoras,
                        UnidadRendimiento = partida.APU.UnidadRendimiento,
                        PartidaId = nuevaPartida.Id,
                        Recursos = partida.APU.Recursos.Select(r => new RecursoAPU
                        {
                            Id = Guid.NewGuid().ToString(),
                            InsumoId = r.InsumoId,
                            Codigo = r.Codigo,
                            Descripcion = r.Descripcion,
                            Unidad = r.Unidad,
                            Tipo = r.Tipo,
                            Cantidad = r.Cantidad,
                            Cuadrilla = r.Cuadrilla,
                            PrecioUnitario = r.PrecioUnitario
                        }).ToList()
                    };
                }

                titulo.Partidas.Add(nuevaPartida);
                CargarTodasLasPartidas();
                AplicarFiltros();
                PresupuestoCambiado?.Invoke(this, EventArgs.Empty);

                // The success message is shown only after the list is refreshed and the change
                // event has been raised.
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Success"), Localization.Lang.Get("Costos_PartidaDuplicada"), Diagnostics2.Dialogs.MessageIcon.Information);
            }
            catch (Exception ex)
            {
                _logger.Error("Error al duplicar partida: " + ex.Message);
                Diagnostics2.Dialogs.Mostrar(Localization.Lang.Get("Common_Error"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
    }
}
