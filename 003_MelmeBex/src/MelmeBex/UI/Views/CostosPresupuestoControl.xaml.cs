/*
 * Shows one cost estimate (Presupuesto) and lets the user change its chapters and items.
 * CargarPresupuesto stores the estimate, then fills the header, the totals strip, the chapter tree
 * and the footer counts; each of these shows placeholders when no estimate is loaded. Selecting a
 * chapter node records that chapter in _tituloSeleccionado and its sorted items in
 * _partidasActuales, and the search box and every item action work on that shared selection. Each
 * change follows the same order: change the in-memory tree, stamp FechaModificacion, save through
 * _storageService, redraw the affected parts, then raise PresupuestoCambiado.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Models.Costos;
using ContractDocuments;
using Budgeting;
using Finishes;
using FileLogger = Budgeting.FileLogger;
using MelmeBex.UI.Views;
using MelmeBex.Localization;
using MessageDialogs = Diagnostics2.Dialogs;

namespace MelmeBex.UI.Views
{
    public partial class CostosPresupuestoControl : UserControl
    {
        /// <summary>
        /// The loaded estimate. It is null until CargarPresupuesto runs, and every action checks it
        /// first, then either shows an info message or returns.
        /// </summary>
        private Presupuesto? _presupuesto;
        /// <summary>
        /// Persists the whole estimate after each change. Every call in this control passes the
        /// full _presupuesto with null as the second argument.
        /// </summary>
        private readonly BudgetStore _storageService;
        private readonly FileLogger _logger;
        /// <summary>
        /// The chapter whose items fill the grid. It is set only by MostrarPartidasDeTitulo and
        /// cleared by EliminarTitulo. Item edit, delete and duplicate act on this chapter's
        /// Partidas list, and the chapter menu entries also act on it rather than on the
        /// right-clicked node.
        /// </summary>
        private Titulo? _tituloSeleccionado;
        /// <summary>
        /// Sorted snapshot of the selected chapter's items. The search filter always starts from
        /// this full list, so typing "mu" and then "mur" filters the whole set each time rather
        /// than the earlier result.
        /// </summary>
        private List<Partida> _partidasActuales = new();

        /// <summary>
        /// Raised with an item when its unit-price analysis should open: on grid double-click, from
        /// the Editar APU menu, or after an add or edit when the dialog's AbrirEditorAPU is set.
        /// This control does not open that editor itself.
        /// </summary>
        public event EventHandler<Partida>? PartidaEditarSolicitada;
        /// <summary>
        /// Raised after every saved change, passing the same estimate instance the control holds.
        /// </summary>
        public event EventHandler<Presupuesto>? PresupuestoCambiado;

        public CostosPresupuestoControl()
        {
            // The store and logger are created here; the estimate itself arrives later through
            // CargarPresupuesto.
            InitializeComponent();
            _storageService = new BudgetStore();
            _logger = new FileLogger();
        }

        /// <summary>
        /// Carga un presupuesto en el control
        /// </summary>
        public void CargarPresupuesto(Presupuesto presupuesto)
        {
            try
            {
                // The field must be set before the refresh calls, because all four read it.
                _presupuesto = presupuesto;
                
                ActualizarHeader();
                ActualizarMetricas();
                ActualizarArbolEstructura();
                ActualizarEstadisticas();
            }
            catch (Exception ex)
            {
                // The exception is only logged. The panel may be left partly refreshed, and the
                // user sees no message.
                _logger.Error($"Error al cargar presupuesto: {ex.Message}");
            }
        }

        /// <summary>
        /// Actualiza la información del header
        /// </summary>
        private void ActualizarHeader()
        {
            // Returns early while the named elements are unassigned; the other refresh methods
            // guard the same way on their first element.
            if (TxtNombrePresupuesto == null) return;

            if (_presupuesto == null)
            {
                TxtNombrePresupuesto.Text = Lang.Get("Costos_NoBudgetActive");
                TxtCodigo.Text = "--";
                TxtCliente.Text = "--";
            }
            else
            {
                TxtNombrePresupuesto.Text = _presupuesto.Nombre;
                // Code and client go through localized format strings, so the label wording lives
                // in the resources and not here.
                TxtCodigo.Text = string.Format(Lang.Get("Costos_CodigoFmt"), _presupuesto.Codigo);
                TxtCliente.Text = string.Format(Lang.Get("Costos_ClienteFmt"), _presupuesto.Cliente);
            }
        }

        /// <summary>
        /// Actualiza las métricas mostradas
        /// </summary>
        private void ActualizarMetricas()
        {
            if (TxtCostoDirecto == null) return;

            if (_presupuesto == null)
            {
                // With no estimate, every amount shows as a formatted zero and every rate as (0%).
                TxtCostoDirecto.Text = CurrencyService.FormatAmount(0m);
                TxtGastosGenerales.Text = CurrencyService.FormatAmount(0m);
                TxtUtilidad.Text = CurrencyService.FormatAmount(0m);
                TxtIGV.Text = CurrencyService.FormatAmount(0m);
                TxtTotal.Text = CurrencyService.FormatAmount(0m);
                
                TxtPorcentajeGG.Text = "(0%)";
                TxtPorcentajeUtilidad.Text = "(0%)";
                TxtPorcentajeIGV.Text = "(0%)";
            }
            else
            {
                // Amounts are read from the estimate's own properties and are never computed here.
                // The strip is therefore current only after this method runs again following a
                // change.
                TxtCostoDirecto.Text = CurrencyService.FormatAmount(_presupuesto.CostoDirecto);
                TxtGastosGenerales.Text = CurrencyService.FormatAmount(_presupuesto.MontoGastosGenerales);
                TxtUtilidad.Text = CurrencyService.FormatAmount(_presupuesto.MontoUtilidad);
                TxtIGV.Text = CurrencyService.FormatAmount(_presupuesto.MontoIGV);
                TxtTotal.Text = CurrencyService.FormatAmount(_presupuesto.Total);
                
                // Rates use the N0 format and are rounded to whole numbers, so a GastosGenerales
                // of 12.4 displays as (12%).
                TxtPorcentajeGG.Text = $"({_presupuesto.GastosGenerales:N0}%)";
                TxtPorcentajeUtilidad.Text = $"({_presupuesto.Utilidad:N0}%)";
                TxtPorcentajeIGV.Text = $"({_presupuesto.IGV:N0}%)";
            }
        }

        /// <summary>
        /// Actualiza el árbol de estructura
        /// </summary>
        private void ActualizarArbolEstructura()
        {
            if (TreeEstructura == null) return;

            // The tree is rebuilt from scratch on every call, so expand and collapse state and the
            // tree's selection are lost. The items grid is not touched.
            TreeEstructura.Items.Clear();

            if (_presupuesto == null) return;

            // Only the display is sorted by Orden; the Titulos list keeps its own order.
            foreach (var titulo in _presupuesto.Titulos.OrderBy(t => t.Orden))
            {
                var tituloItem = CrearNodoTitulo(titulo);
                TreeEstructura.Items.Add(tituloItem);
            }
        }

        /// <summary>
        /// Builds one chapter node and its whole subtree recursively. Tag holds the Titulo so the
        /// selection handler can recover it. Sub-chapters become child nodes in Orden order, and
        /// all nodes start expanded.
        /// </summary>
        private TreeViewItem CrearNodoTitulo(Titulo titulo)
        {

            var item = new TreeViewItem
            {
                Header = $"{titulo.Codigo} {titulo.Descripcion}",
                Tag = titulo,
                IsExpanded = true,
                FontWeight = FontWeights.SemiBold
            };

            // Agregar subtítulos
            foreach (var subtitulo in titulo.SubTitulos.OrderBy(s => s.Orden))
            {
                var subItem = CrearNodoTitulo(subtitulo);
                // The weight is set after the recursive call returns. As a result, every node
                // below the top level ends up Normal, while top-level nodes stay SemiBold.
                subItem.FontWeight = FontWeights.Normal;
                item.Items.Add(subItem);
            }

            // Agregar indicador de partidas
            if (titulo.Partidas.Any())
            {
                // The count node has a null Tag and is disabled, so the selection handler ignores
                // it. It follows the sub-chapter nodes and counts only this chapter's direct
                // items. For example, a chapter with 3 items and one sub-chapter gets the
                // sub-chapter node first, then a node showing the count 3.
                var partidasItem = new TreeViewItem
                {
                    Header = $"({string.Format(Lang.Get("Costos_NPartidas"), titulo.Partidas.Count)})",
                    Tag = null,
                    IsEnabled = false,
                    FontSize = 10
                }.ApplyBrush("Foreground", "MacOSTextTertiary");
                item.Items.Add(partidasItem);
            }

            return item;
        }

        /// <summary>
        /// Actualiza las estadísticas
        /// </summary>
        private void ActualizarEstadisticas()
        {
            if (TxtEstadisticas == null) return;

            if (_presupuesto == null)
            {
                TxtEstadisticas.Text = Lang.Get("Costos_SummaryEmpty");
                TxtUltimaModificacion.Text = Lang.Get("Costos_LastModNone");
            }
            else
            {
                // The three counts walk the chapter tree recursively, so nested sub-chapters and
                // their items are included.
                int totalTitulos = ContarTitulos(_presupuesto.Titulos);
                int totalPartidas = ContarPartidas(_presupuesto.Titulos);
                int totalVinculados = ContarElementosVinculados(_presupuesto.Titulos);

                TxtEstadisticas.Text = string.Format(Lang.Get("Costos_EstadisticasFmt"), totalTitulos, totalPartidas, totalVinculados);
                // The date uses a fixed day/month/year 24-hour pattern inside the localized
                // sentence.
                TxtUltimaModificacion.Text = string.Format(Lang.Get("Costos_UltimaModificacionFmt"), _presupuesto.FechaModificacion.ToString("dd/MM/yyyy HH:mm"));
            }
        }

        /// <summary>
        /// Adds the list's own size to each child's recursive count. For example, two top-level
        /// chapters, the first with two sub-chapters and the second with none, give 2 + 2 + 0 = 4.
        /// An empty list gives 0.
        /// </summary>
        private int ContarTitulos(List<Titulo> titulos)
        {
            int count = titulos.Count;
            foreach (var titulo in titulos)
            {
                count += ContarTitulos(titulo.SubTitulos);
            }
            return count;
        }

        /// <summary>
        /// Sums the item counts of every chapter at every depth; chapters themselves add nothing.
        /// </summary>
        private int ContarPartidas(List<Titulo> titulos)
        {
            int count = 0;
            foreach (var titulo in titulos)
            {
                count += titulo.Partidas.Count;
                count += ContarPartidas(titulo.SubTitulos);
            }
            return count;
        }

        /// <summary>
        /// Sums each item's RevitElementIds count across the tree. There is no de-duplication, so
        /// an element id listed under two items counts twice.
        /// </summary>
        private int ContarElementosVinculados(List<Titulo> titulos)
        {
            int count = 0;
            foreach (var titulo in titulos)
            {
                foreach (var partida in titulo.Partidas)
                {
                    count += partida.RevitElementIds.Count;
                }
                count += ContarElementosVinculados(titulo.SubTitulos);
            }
            return count;
        }

        /// <summary>
        /// Muestra las partidas de un título
        /// </summary>
        private void MostrarPartidasDeTitulo(Titulo titulo)
        {
            // Selection state is set before the UI guards, so it holds even when the grid elements
            // are unassigned.
            _tituloSeleccionado = titulo;
            // A null Partidas list becomes an empty one. The list is a sorted copy, so later
            // changes to the chapter's Partidas are not seen until this method runs again; every
            // item action ends by calling it for that reason.
            _partidasActuales = titulo.Partidas?.OrderBy(p => p.Orden).ToList() ?? new List<Partida>();

            if (TxtTituloSeleccionado == null) return;

            TxtTituloSeleccionado.Text = $"{titulo.Codigo} {titulo.Descripcion}";
            TxtContadorPartidas.Text = $"({string.Format(Lang.Get("Costos_NPartidas"), _partidasActuales.Count)})";

            if (DgPartidas == null) return;

            // Any text still in the search box is not reapplied, so the grid shows the full list.
            // In the empty case, ItemsSource keeps its previous value but is hidden behind
            // PanelVacio.
            if (_partidasActuales.Any())
            {
                DgPartidas.ItemsSource = _partidasActuales;
                DgPartidas.Visibility = Visibility.Visible;
                if (PanelVacio != null)
                    PanelVacio.Visibility = Visibility.Collapsed;
            }
            else
            {
                DgPartidas.Visibility = Visibility.Collapsed;
                if (PanelVacio != null)
                    PanelVacio.Visibility = Visibility.Visible;
            }
        }

        private void TreeEstructura_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only nodes tagged with a Titulo change the grid. The count node and a cleared
            // selection leave the previous chapter on screen.
            if (e.NewValue is TreeViewItem item && item.Tag is Titulo titulo)
            {
                MostrarPartidasDeTitulo(titulo);
            }
        }

        private void DgPartidas_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // SelectedItem is not a Partida when the double-click lands outside a row, and then
            // nothing is raised.
            if (DgPartidas.SelectedItem is Partida partida)
            {
                PartidaEditarSolicitada?.Invoke(this, partida);
            }
        }

        private void TxtBuscarPartida_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing has no effect until a chapter has been selected.
            if (_tituloSeleccionado == null) return;

            // Lowering both sides with the invariant culture makes the match case-insensitive. For
            // example, "Muro" becomes "muro" and matches the description "MURO DE LADRILLO". Text
            // that is empty or only whitespace restores the full list.
            var filtro = TxtBuscarPartida.Text.ToLowerInvariant();
            
            if (string.IsNullOrWhiteSpace(filtro))
            {
                DgPartidas.ItemsSource = _partidasActuales;
            }
            else
            {
                // Keeps items whose code or description contains the text anywhere, building a new
                // list from _partidasActuales on each keystroke.
                var filtrado = _partidasActuales.Where(p =>
                    p.Codigo.ToLowerInvariant().Contains(filtro) ||
                    p.Descripcion.ToLowerInvariant().Contains(filtro)
                ).ToList();

                DgPartidas.ItemsSource = filtrado;
            }
        }

        /// <summary>
        /// Edita las propiedades del presupuesto
        /// </summary>
        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuesto == null)
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_SinPresupuestoEditar"), MessageDialogs.MessageIcon.Info);
                return;
            }

            try
            {
                // The dialog receives the estimate itself. Saving needs both a true ShowDialog
                // result and Guardado, and the save below writes that same instance.
                var editor = new CostosPresupuestoEditorDialog(_presupuesto);
                if (editor.ShowDialog() == true && editor.Guardado)
                {
                    // Guardar los cambios
                    _storageService.Save(_presupuesto, null);
                    
                    // Only the header, the totals and the footer are redrawn; the tree and the
                    // grid stay as they were.
                    ActualizarHeader();
                    ActualizarMetricas();
                    ActualizarEstadisticas();
                    
                    PresupuestoCambiado?.Invoke(this, _presupuesto);
                    
                    MessageDialogs.ShowMessage(Lang.Get("Common_Success"), Lang.Get("Costos_PropiedadesActualizadas"), MessageDialogs.MessageIcon.Info);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al editar presupuesto: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Guarda el presupuesto manualmente
        /// </summary>
        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the busy indicator on every exit, including the early
            // return for a missing estimate.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            if (_presupuesto == null)
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_NoBudgetToSave"), MessageDialogs.MessageIcon.Info);
                return;
            }

            try
            {
                // The timestamp is set before Save, so the stored value matches what the footer
                // shows.
                _presupuesto.FechaModificacion = DateTime.Now;
                _storageService.Save(_presupuesto, null);
                
                // Only the footer is redrawn, because a plain save changes nothing else shown.
                ActualizarEstadisticas();
                
                MessageDialogs.ShowMessage(Lang.Get("Common_Success"), Lang.Get("Costos_BudgetSaved"), MessageDialogs.MessageIcon.Info);
                PresupuestoCambiado?.Invoke(this, _presupuesto);
            }
            catch (Exception ex)
            {
                // Save failures are reported to the user but, unlike the other handlers, not
                // logged.
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_SaveError"), ex.Message), MessageDialogs.MessageIcon.Error);
            }
            }
        }

        /// <summary>
        /// Expande todos los nodos del árbol
        /// </summary>
        private void BtnExpandir_Click(object sender, RoutedEventArgs e)
        {
            // The tree holds TreeViewItem objects directly, so the recursive walk reaches every
            // node, including the disabled count nodes.
            ExpandirTodo(TreeEstructura.Items, true);
        }

        /// <summary>
        /// Colapsa todos los nodos del árbol
        /// </summary>
        private void BtnColapsar_Click(object sender, RoutedEventArgs e)
        {
            ExpandirTodo(TreeEstructura.Items, false);
        }

        /// <summary>
        /// Sets IsExpanded on each node, then recurses into its children; entries that are not a
        /// TreeViewItem are skipped.
        /// </summary>
        private void ExpandirTodo(ItemCollection items, bool expandir)
        {
            foreach (var item in items)
            {
                if (item is TreeViewItem treeItem)
                {
                    treeItem.IsExpanded = expandir;
                    ExpandirTodo(treeItem.Items, expandir);
                }
            }
        }

        /// <summary>
        /// Agrega un nuevo título
        /// </summary>
        private void BtnAgregarTitulo_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuesto == null)
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_PrimeroPresupuesto"), MessageDialogs.MessageIcon.Info);
                return;
            }

            try
            {
                // The dialog chooses the parent chapter; a null parent puts the new chapter at the
                // top level.
                var dialog = new CostosTituloDialog(_presupuesto);
                if (dialog.ShowDialog() == true && dialog.Guardado)
                {
                    var nuevoTitulo = dialog.ObtenerTitulo();
                    var tituloPadre = dialog.TituloPadreSeleccionado;

                    if (tituloPadre != null)
                    {
                        // The chapter is appended to the end of the list, and its place in the
                        // tree comes from its Orden value.
                        tituloPadre.SubTitulos.Add(nuevoTitulo);
                    }
                    else
                    {
                        _presupuesto.Titulos.Add(nuevoTitulo);
                    }

                    _presupuesto.FechaModificacion = DateTime.Now;
                    _storageService.Save(_presupuesto, null);
                    
                    // The grid is not refreshed and the current chapter selection is kept.
                    ActualizarArbolEstructura();
                    ActualizarEstadisticas();
                    PresupuestoCambiado?.Invoke(this, _presupuesto);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al agregar título: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Agrega una nueva partida
        /// </summary>
        private void BtnAgregarPartida_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuesto == null)
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_PrimeroPresupuesto"), MessageDialogs.MessageIcon.Info);
                return;
            }

            // At least one top-level chapter must exist, because every item is added to a chapter.
            if (_presupuesto.Titulos.Count == 0)
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_PrimeroTitulo"), MessageDialogs.MessageIcon.Info);
                return;
            }

            try
            {
                // The current selection, which may be null, is passed as the dialog's default
                // chapter.
                var dialog = new CostosPartidaDialog(_presupuesto, _tituloSeleccionado);
                if (dialog.ShowDialog() == true && dialog.Guardado)
                {
                    var nuevaPartida = dialog.ObtenerPartida();

                    // Usar el título seleccionado del diálogo (puede ser diferente al actual)
                    var tituloParaPartida = dialog.TituloSeleccionado;

                    // If the dialog returns no chapter, nothing is added or saved even though the
                    // user confirmed.
                    if (tituloParaPartida != null)
                    {
                        tituloParaPartida.Partidas.Add(nuevaPartida);
                        _presupuesto.FechaModificacion = DateTime.Now;
                        _storageService.Save(_presupuesto, null);

                        ActualizarArbolEstructura();
                        ActualizarMetricas();
                        ActualizarEstadisticas();
                        // Moves the grid to the chapter that received the item, which also updates
                        // _tituloSeleccionado.
                        MostrarPartidasDeTitulo(tituloParaPartida);

                        // The APU request comes after the save and the redraw, so the host
                        // receives an item that is already stored in the estimate.
                        PresupuestoCambiado?.Invoke(this, _presupuesto);

                        // Si el usuario marcó la casilla, abrir el editor APU
                        if (dialog.AbrirEditorAPU)
                        {
                            // Usar el evento existente para abrir el editor APU
                            PartidaEditarSolicitada?.Invoke(this, nuevaPartida);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al agregar partida: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Edita una partida existente
        /// </summary>
        private void EditarPartida(Partida partida)
        {
            // A selected chapter is required because the item is assumed to belong to it when it
            // is moved.
            if (_presupuesto == null || _tituloSeleccionado == null) return;

            try
            {
                // This overload passes the item being edited together with its current chapter.
                var dialog = new CostosPartidaDialog(_presupuesto, partida, _tituloSeleccionado);
                if (dialog.ShowDialog() == true && dialog.Guardado)
                {
                    // Si se seleccionó un nuevo título, mover la partida
                    if (dialog.TituloSeleccionado != null && dialog.TituloSeleccionado.Id != _tituloSeleccionado.Id)
                    {
                        // Chapters are compared by Id, not by reference. The moved item goes to
                        // the end of the target list with its Orden unchanged.
                        _tituloSeleccionado.Partidas.Remove(partida);
                        dialog.TituloSeleccionado.Partidas.Add(partida);
                    }

                    _presupuesto.FechaModificacion = DateTime.Now;
                    _storageService.Save(_presupuesto, null);
                    
                    ActualizarArbolEstructura();
                    ActualizarMetricas();
                    ActualizarEstadisticas();
                    
                    // The same test runs again here and still sees the original chapter, because
                    // _tituloSeleccionado changes only inside MostrarPartidasDeTitulo below. The
                    // grid follows the item to its new chapter.
                    if (dialog.TituloSeleccionado != null && dialog.TituloSeleccionado.Id != _tituloSeleccionado.Id)
                    {
                        MostrarPartidasDeTitulo(dialog.TituloSeleccionado);
                    }
                    else
                    {
                        MostrarPartidasDeTitulo(_tituloSeleccionado);
                    }

                    PresupuestoCambiado?.Invoke(this, _presupuesto);

                    // Si el usuario marcó la casilla, abrir el editor APU
                    if (dialog.AbrirEditorAPU)
                    {
                        PartidaEditarSolicitada?.Invoke(this, partida);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al editar partida: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Elimina un título
        /// </summary>
        public void EliminarTitulo(Titulo titulo, Titulo? padre = null)
        {
            // The method is public, so the host can call it; it does nothing while no estimate is
            // loaded.
            if (_presupuesto == null) return;

            // A stronger message is used when the chapter has items or sub-chapters, all of which
            // are removed with it.
            var mensaje = titulo.Partidas.Any() || titulo.SubTitulos.Any()
                ? string.Format(Lang.Get("Costos_EliminarTituloConContenido"), titulo.Descripcion)
                : string.Format(Lang.Get("Costos_EliminarTituloPregunta"), titulo.Descripcion);

            // Preguntar returns the index of the chosen option. Only 0, the single delete option,
            // continues; any other result cancels.
            if (OpcionesWindow.Preguntar(Window.GetWindow(this),
                Lang.Get("Costos_EliminarTituloTitulo"),
                mensaje,
                (Lang.Get("Costos_EliminarTituloTitulo"), null)
            ) != 0) return;

            try
            {
                // padre must be the direct parent. Otherwise Remove finds nothing, the tree stays
                // unchanged, and the estimate is still saved.
                if (padre != null)
                {
                    padre.SubTitulos.Remove(titulo);
                }
                else
                {
                    _presupuesto.Titulos.Remove(titulo);
                }

                _presupuesto.FechaModificacion = DateTime.Now;
                _storageService.Save(_presupuesto, null);

                ActualizarArbolEstructura();
                ActualizarMetricas();
                ActualizarEstadisticas();

                // Limpiar panel de partidas
                _tituloSeleccionado = null;
                // The panel is cleared whichever chapter was deleted, so after any deletion the
                // user must pick a chapter again.
                _partidasActuales.Clear();
                DgPartidas.ItemsSource = null;
                DgPartidas.Visibility = Visibility.Collapsed;
                PanelVacio.Visibility = Visibility.Visible;
                TxtTituloSeleccionado.Text = Lang.Get("Costos_SelectTitulo");
                TxtContadorPartidas.Text = "";

                PresupuestoCambiado?.Invoke(this, _presupuesto);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al eliminar título: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Elimina una partida
        /// </summary>
        public void EliminarPartida(Partida partida)
        {
            // The item is removed from _tituloSeleccionado, so it must be one of the rows shown
            // for that chapter.
            if (_presupuesto == null || _tituloSeleccionado == null) return;

            // Same confirmation rule as chapter deletion: only option 0 deletes.
            if (OpcionesWindow.Preguntar(Window.GetWindow(this),
                Lang.Get("Costos_EliminarPartidaTitulo"),
                string.Format(Lang.Get("Costos_EliminarPartidaPregunta"), partida.Codigo, partida.Descripcion),
                (Lang.Get("Costos_EliminarPartidaTitulo"), null)
            ) != 0) return;

            try
            {
                _tituloSeleccionado.Partidas.Remove(partida);
                _presupuesto.FechaModificacion = DateTime.Now;
                _storageService.Save(_presupuesto, null);

                ActualizarArbolEstructura();
                ActualizarMetricas();
                ActualizarEstadisticas();
                MostrarPartidasDeTitulo(_tituloSeleccionado);

                PresupuestoCambiado?.Invoke(this, _presupuesto);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al eliminar partida: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Duplica una partida
        /// </summary>
        public void DuplicarPartida(Partida partida)
        {
            // When called from MenuDuplicarPartida_Click, this opens a second busy indicator
            // inside the first.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            if (_presupuesto == null || _tituloSeleccionado == null) return;

            try
            {
                // The copy gets a new Id and suffixed texts; for example, code 01.02 becomes
                // 01.02-COPIA. Orden is count plus one, so a chapter with 3 items gives the copy
                // Orden 4. This initializer does not set RevitElementIds.
                var nuevaPartida = new Partida
                {
                    Id = Guid.NewGuid().ToString(),
                    Codigo = partida.Codigo + "-COPIA",
                    Descripcion = partida.Descripcion + " (" + Lang.Get("Costos_Copia") + ")",
                    Unidad = partida.Unidad,
                    Metrado = partida.Metrado,
                    PrecioUnitario = partida.PrecioUnitario,
                    Orden = _tituloSeleccionado.Partidas.Count + 1,
                    TipoElementoRevit = partida.TipoElementoRevit
                };

                // Copiar APU si existe
                if (partida.APU != null)
                {
                    // The APU is copied deeply: it and each resource get fresh Ids, and PartidaId
                    // points to the copy. The two items then share no APU or resource objects, so
                    // editing one leaves the other unchanged.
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

                // The copy is added to the chapter currently shown, not necessarily the one the
                // original came from.
                _tituloSeleccionado.Partidas.Add(nuevaPartida);
                _presupuesto.FechaModificacion = DateTime.Now;
                _storageService.Save(_presupuesto, null);

                ActualizarArbolEstructura();
                ActualizarMetricas();
                ActualizarEstadisticas();
                MostrarPartidasDeTitulo(_tituloSeleccionado);

                PresupuestoCambiado?.Invoke(this, _presupuesto);

                MessageDialogs.ShowMessage(Lang.Get("Common_Success"), Lang.Get("Costos_PartidaDuplicada"), MessageDialogs.MessageIcon.Info);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al duplicar partida: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
            }
        }
        private void MenuNuevoTitulo_Click(object sender, RoutedEventArgs e)
        {
            // The context menu reuses the button handler, with the same checks and messages.
            BtnAgregarTitulo_Click(sender, e);
        }

        private void MenuNuevaPartida_Click(object sender, RoutedEventArgs e)
        {
            // Same reuse as above for new items.
            BtnAgregarPartida_Click(sender, e);
        }

        private void MenuEditarTitulo_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuesto == null || _tituloSeleccionado == null)
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_SeleccioneTituloEditar"), MessageDialogs.MessageIcon.Info);
                return;
            }

            try
            {
                // The parent is found by Id before the dialog opens, so the dialog can preselect
                // it and the result can be compared afterwards.
                var padre = BuscarPadre(_presupuesto.Titulos, _tituloSeleccionado);
                var dialog = new CostosTituloDialog(_presupuesto, _tituloSeleccionado, padre);
                
                if (dialog.ShowDialog() == true && dialog.Guardado)
                {
                    var nuevoPadre = dialog.TituloPadreSeleccionado;

                    // Si cambió el padre, mover el título
                    if (padre?.Id != nuevoPadre?.Id)
                    {
                        if (padre != null)
                        {
                            padre.SubTitulos.Remove(_tituloSeleccionado);
                        }
                        else
                        {
                            _presupuesto.Titulos.Remove(_tituloSeleccionado);
                        }

                        if (nuevoPadre != null)
                        {
                            nuevoPadre.SubTitulos.Add(_tituloSeleccionado);
                        }
                        else
                        {
                            _presupuesto.Titulos.Add(_tituloSeleccionado);
                        }
                    }

                    _presupuesto.FechaModificacion = DateTime.Now;
                    _storageService.Save(_presupuesto, null);

                    // Totals are not redrawn, and the grid keeps showing the edited chapter.
                    ActualizarArbolEstructura();
                    ActualizarEstadisticas();
                    PresupuestoCambiado?.Invoke(this, _presupuesto);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al editar título: {ex.Message}");
                MessageDialogs.ShowMessage(Lang.Get("Common_Error"), ex.Message, MessageDialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Depth-first search by Id that returns the first chapter whose direct SubTitulos contain
        /// the target. Null means the target is top-level or was not found, and callers treat both
        /// cases as the root.
        /// </summary>
        private Titulo? BuscarPadre(List<Titulo> titulos, Titulo buscado)
        {
            foreach (var titulo in titulos)
            {
                if (titulo.SubTitulos.Any(s => s.Id == buscado.Id))
                    return titulo;

                var padre = BuscarPadre(titulo.SubTitulos, buscado);
                if (padre != null)
                    return padre;
            }
            return null;
        }

        private void MenuEliminarTitulo_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuesto == null || _tituloSeleccionado == null)
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_SeleccioneTituloEliminar"), MessageDialogs.MessageIcon.Info);
                return;
            }

            // The parent tells EliminarTitulo which list to remove the chapter from.
            var padre = BuscarPadre(_presupuesto.Titulos, _tituloSeleccionado);
            EliminarTitulo(_tituloSeleccionado, padre);
        }

        private void MenuEditarPartida_Click(object sender, RoutedEventArgs e)
        {
            // Every item menu entry requires a selected grid row and shows an info message
            // otherwise.
            if (DgPartidas.SelectedItem is Partida partida)
            {
                EditarPartida(partida);
            }
            else
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_SeleccionePartidaEditar"), MessageDialogs.MessageIcon.Info);
            }
        }

        private void MenuEditarAPU_Click(object sender, RoutedEventArgs e)
        {
            // The editor itself is opened by whoever handles PartidaEditarSolicitada.
            if (DgPartidas.SelectedItem is Partida partida)
            {
                // Notificar al control padre para abrir el editor APU
                PartidaEditarSolicitada?.Invoke(this, partida);
            }
            else
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_SeleccionePartidaApu"), MessageDialogs.MessageIcon.Info);
            }
        }

        private void MenuDuplicarPartida_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            // An indicator is opened here, and DuplicarPartida opens another inside it.
            if (DgPartidas.SelectedItem is Partida partida)
            {
                DuplicarPartida(partida);
            }
            else
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_SeleccionePartidaDuplicar"), MessageDialogs.MessageIcon.Info);
            }
            }
        }

        private void MenuEliminarPartida_Click(object sender, RoutedEventArgs e)
        {
            // EliminarPartida asks for confirmation before anything is removed.
            if (DgPartidas.SelectedItem is Partida partida)
            {
                EliminarPartida(partida);
            }
            else
            {
                MessageDialogs.ShowMessage(Lang.Get("Common_Info"), Lang.Get("Costos_SeleccionePartidaEliminar"), MessageDialogs.MessageIcon.Info);
            }
        }
    }
}
