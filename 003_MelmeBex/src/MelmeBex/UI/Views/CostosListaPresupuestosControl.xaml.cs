/*
 * Shows the saved budgets from BudgetStore as clickable cards, with search, a sort selector,
 * summary figures and a details pane for the selected one. Loading reads the active budgets, keeps
 * one per Codigo, copies them into a filtered list, then sorts, counts and draws it. Search and
 * sort rework only the filtered list, while total, monthly count and average always use the full
 * list. Clicking a card sets _presupuestoSeleccionado, fills the details and enables open,
 * duplicate and delete. Open and new requests leave through the two events; duplicate and delete
 * ask for confirmation first and reload afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ContractDocuments;
using Finishes;
using MelmeBex.Localization;
using MelmeBex.Models.Costos;
using Newtonsoft.Json;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Control de lista de presupuestos guardados
    /// </summary>
    public partial class CostosListaPresupuestosControl : UserControl
    {
        /// <summary>
        /// Every budget from the last load, one per Codigo; it is the source for search and for the
        /// total, monthly count and average.
        /// </summary>
        private System.Collections.Generic.List<MelmeBex.Models.Costos.Presupuesto> _presupuestos;
        /// <summary>
        /// The subset currently drawn, after search and sort; it is always rebuilt from
        /// _presupuestos, so it never holds budgets outside that list.
        /// </summary>
        private System.Collections.Generic.List<MelmeBex.Models.Costos.Presupuesto> _presupuestosFiltrados;
        /// <summary>
        /// Null when the constructor failed; CargarPresupuestos then shows the empty state instead
        /// of reading.
        /// </summary>
        private readonly BudgetStore _storageService;
        /// <summary>
        /// Set only by clicking a card and cleared on refresh and delete; open, duplicate and
        /// delete act on it, and MouseLeave compares against it to keep the selected card
        /// highlighted.
        /// </summary>
        private MelmeBex.Models.Costos.Presupuesto _presupuestoSeleccionado;

        // Eventos
        public event EventHandler<MelmeBex.Models.Costos.Presupuesto> PresupuestoSeleccionado;

        /// <summary>
        /// Raised by both new-budget buttons, the header one and the one inside the empty panel.
        /// </summary>
        public event EventHandler NuevoPresupuestoSolicitado;

        /// <summary>
        /// The lists are created before InitializeComponent so that XAML-raised handlers and any
        /// later call never see null. If initialization throws, the error is logged,
        /// _storageService stays null and Loaded is never wired, so nothing loads automatically.
        /// </summary>
        public CostosListaPresupuestosControl()
        {
            _presupuestos = new List<Presupuesto>();
            _presupuestosFiltrados = new List<Presupuesto>();
            
            try
            {
                this.InitializeComponent();
                _storageService = new BudgetStore();
                this.Loaded += ListaPresupuestosControl_Loaded;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Error("MelmeBex", "CostosListaPresupuestosControl.CostosListaPresupuestosControl", "Error en constructor CostosListaPresupuestosControl: " + ex.Message, ex);
                _storageService = null;
            }
        }

        /// <summary>
        /// Loaded can fire each time the control re-enters the visual tree, so the list is reread
        /// from storage on every such load.
        /// </summary>
        private void ListaPresupuestosControl_Loaded(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    CargarPresupuestos();
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.Error("MelmeBex", "CostosListaPresupuestosControl.ListaPresupuestosControl_Loaded", "Error en Loaded CostosListaPresupuestosControl: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Carga los presupuestos desde el almacenamiento
        /// </summary>
        public void CargarPresupuestos()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            try
            {
                // Without a store there is nothing to read; both lists are reset so later searches
                // work on zero items.
                if (_storageService == null)
                {
                    _presupuestos = new List<Presupuesto>();
                    _presupuestosFiltrados = new List<Presupuesto>();
                    MostrarEstadoVacio();
                    return;
                }
                
                // A null result from the store is treated as no budgets.
                var datos = _storageService.GetActiveBudgets() ?? new List<Presupuesto>();
                
                // Deduplicar por Codigo: ante duplicados, quedarnos con el mas reciente
                _presupuestos = datos
                    .GroupBy(p => p.Codigo)
                    .Select(g => g.OrderByDescending(p => p.FechaModificacion).First())
                    .ToList();
                    
                // Example: two records with Codigo A, one modified earlier and one later, leave
                // only the later one; records with a null Codigo fall into a single group too. The
                // filtered list then restarts from the full list, keeping the text TxtBuscar holds.
                string filtro = TxtBuscar?.Text?.ToLower() ?? "";
                _presupuestosFiltrados = string.IsNullOrWhiteSpace(filtro)
                    ? new List<Presupuesto>(_presupuestos)
                    : _presupuestos.Where(p =>
                        (p.Codigo?.ToLower().Contains(filtro) ?? false) ||
                        (p.Nombre?.ToLower().Contains(filtro) ?? false) ||
                        (p.Cliente?.ToLower().Contains(filtro) ?? false)).ToList();
                // Order matters: sort first, then compute stats, then draw the cards in the sorted
                // order.
                AplicarOrden();
                ActualizarEstadisticas();
                GenerarTarjetas();
            }
            catch (Exception ex)
            {
                // Any failure while reading or sorting falls back to empty lists and the empty
                // panel; the summary texts keep their previous values.
                Diagnostics2.ErrorLogger.Error("MelmeBex", "CostosListaPresupuestosControl.CargarPresupuestos", "Error en CargarPresupuestos: " + ex.Message, ex);
                _presupuestos = new List<Presupuesto>();
                _presupuestosFiltrados = new List<Presupuesto>();
                MostrarEstadoVacio();
            }
            }
        }

        /// <summary>
        /// CargarPresupuestos is public and can run even when InitializeComponent failed, so the
        /// named panels may be null here.
        /// </summary>
        private void MostrarEstadoVacio()
        {
            if (PanelPresupuestos != null) PanelPresupuestos.Visibility = Visibility.Collapsed;
            if (PanelVacio != null) PanelVacio.Visibility = Visibility.Visible;
        }

        private void MostrarLista()
        {
            if (PanelPresupuestos != null) PanelPresupuestos.Visibility = Visibility.Visible;
            if (PanelVacio != null) PanelVacio.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The counter uses the filtered list, while value, month count and average use the full
        /// list. Example: totals 100, 200 and 300 with a search matching one budget show a counter
        /// of 1, a total of 600 and an average of 200.
        /// </summary>
        private void ActualizarEstadisticas()
        {
            TxtContador.Text = string.Format(Lang.Get("Costos_NProyectos"), _presupuestosFiltrados.Count);
            
            var valorTotal = _presupuestos.Sum(p => p.Total);
            TxtValorTotal.Text = CurrencyService.FormatAmount(valorTotal);
            
            // A budget counts as this month when both its creation month and year match the local
            // clock; modification dates play no part.
            var esteMes = _presupuestos.Count(p => p.FechaCreacion.Month == DateTime.Now.Month && 
                                                   p.FechaCreacion.Year == DateTime.Now.Year);
            TxtEsteMes.Text = string.Format(Lang.Get("Costos_NNuevos"), esteMes);
            
            // Average throws on an empty sequence, so zero budgets show 0 instead.
            var promedio = _presupuestos.Count > 0 ? _presupuestos.Average(p => p.Total) : 0;
            TxtPromedio.Text = CurrencyService.FormatAmount(promedio);
        }

        /// <summary>
        /// Cards are recreated from scratch on every search, sort or load, so the old cards and
        /// their handlers are discarded together.
        /// </summary>
        private void GenerarTarjetas()
        {
            PanelPresupuestos.Children.Clear();
            
            if (_presupuestosFiltrados.Count == 0)
            {
                MostrarEstadoVacio();
                return;
            }

            MostrarLista();

            foreach (var presupuesto in _presupuestosFiltrados)
            {
                var tarjeta = CrearTarjetaPresupuesto(presupuesto);
                PanelPresupuestos.Children.Add(tarjeta);
            }
        }

        /// <summary>
        /// Builds one card with code, date, name and optional client on the left and direct cost on
        /// the right. The budget sits in Tag and is captured by the handlers, so each card always
        /// acts on its own budget.
        /// </summary>
        private Border CrearTarjetaPresupuesto(MelmeBex.Models.Costos.Presupuesto p)
        {
            var tarjeta = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = Cursors.Hand,
                Tag = p
            }.ApplyBrush("BorderBrush", "MacOSGray3").ApplyBrush("Background", "CardBackground");

            // Efecto hover y seleccion con colores dinamicos
            tarjeta.MouseEnter += (s, e) => { tarjeta.ApplyBrush("BorderBrush", "MacOSBlue"); tarjeta.ApplyBrush("Background", "MacOSBlueLight"); };
            tarjeta.MouseLeave += (s, e) => {
                // Solo resetear si no esta seleccionado
                if (_presupuestoSeleccionado != p) { tarjeta.ApplyBrush("BorderBrush", "MacOSGray3"); tarjeta.ApplyBrush("Background", "CardBackground"); }
            };

            tarjeta.MouseLeftButtonDown += (s, e) => SeleccionarPresupuesto(p, tarjeta);
            // Handlers run in the order they were added, so on a double-click the card is selected
            // first and CargarPresupuestoActual then raises PresupuestoSeleccionado with it.
            tarjeta.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) { CargarPresupuestoActual(); } };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Panel de info
            var infoPanel = new StackPanel();
            
            var codigoPanel = new StackPanel { Orientation = Orientation.Horizontal };
            codigoPanel.Children.Add(new TextBlock
            {
                Text = p.Codigo,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            }.ApplyBrush("Foreground", "MacOSBlue"));
            codigoPanel.Children.Add(new TextBlock
            {
                Text = $"• {p.FechaCreacion:dd/MM/yyyy}",
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            }.ApplyBrush("Foreground", "MacOSTextSecondary"));
            infoPanel.Children.Add(codigoPanel);

            infoPanel.Children.Add(new TextBlock
            {
                Text = p.Nombre,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // The client row is added only for a non-empty client, so cards without one are
            // shorter.
            if (!string.IsNullOrEmpty(p.Cliente))
            {
                var clientePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                clientePanel.Children.Add(new TextBlock { Text = "👤", FontSize = 11 });
                clientePanel.Children.Add(new TextBlock
                {
                    Text = p.Cliente,
                    FontSize = 11,
                    Margin = new Thickness(4, 0, 0, 0)
                }.ApplyBrush("Foreground", "MacOSTextSecondary"));
                infoPanel.Children.Add(clientePanel);
            }

            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            // Panel de monto
            var montoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The card shows the direct cost, not Total; Total appears only in the details pane
            // and the summary.
            montoPanel.Children.Add(new TextBlock
            {
                Text = CurrencyService.FormatAmount(p.CostoDirecto),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Right
            }.ApplyBrush("Foreground", "MacOSGreen"));
            montoPanel.Children.Add(new TextBlock
            {
                Text = MelmeBex.Localization.Lang.Get("Costos_CostoDirecto"),
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Right
            }.ApplyBrush("Foreground", "MacOSTextSecondary"));
            Grid.SetColumn(montoPanel, 1);
            grid.Children.Add(montoPanel);

            tarjeta.Child = grid;
            return tarjeta;
        }

        /// <summary>
        /// The cast to Border holds because PanelPresupuestos only receives cards from
        /// CrearTarjetaPresupuesto; any other child type would throw InvalidCastException here.
        /// </summary>
        private void SeleccionarPresupuesto(Presupuesto p, Border tarjeta)
        {
            // Resetear todas las tarjetas
            foreach (Border child in PanelPresupuestos.Children)
            {
                child.ApplyBrush("BorderBrush", "MacOSGray3");
                child.ApplyBrush("Background", "CardBackground");
                child.BorderThickness = new Thickness(1);
            }
            
            // Marcar la seleccionada
            tarjeta.ApplyBrush("BorderBrush", "MacOSBlue");
            tarjeta.ApplyBrush("Background", "MacOSBlueLight");
            // The thicker border sets the selection apart from hover, which uses the same brushes;
            // MouseLeave now leaves this card colored because it matches _presupuestoSeleccionado.
            tarjeta.BorderThickness = new Thickness(2);
            
            _presupuestoSeleccionado = p;
            MostrarDetalles(p);
            
            // The action buttons become usable only once something is selected; refresh and delete
            // disable them again.
            BtnCargarSeleccionado.IsEnabled = true;
            BtnDuplicar.IsEnabled = true;
            BtnEliminar.IsEnabled = true;
        }

        /// <summary>
        /// The amounts come precomputed from the budget, and each percentage is printed as stored,
        /// so GastosGenerales 10 appears as (10%) next to MontoGastosGenerales.
        /// </summary>
        private void MostrarDetalles(Presupuesto p)
        {
            PanelSinSeleccion.Visibility = Visibility.Collapsed;
            PanelInfoPresupuesto.Visibility = Visibility.Visible;
            
            TxtDetalleCodigo.Text = p.Codigo;
            TxtDetalleNombre.Text = p.Nombre;
            // An empty client or location shows a localized placeholder instead of a blank line.
            TxtDetalleCliente.Text = string.IsNullOrEmpty(p.Cliente) ? MelmeBex.Localization.Lang.Get("Costos_SinCliente") : p.Cliente;
            TxtDetalleUbicacion.Text = string.IsNullOrEmpty(p.Ubicacion) ? MelmeBex.Localization.Lang.Get("Costos_SinUbicacion") : p.Ubicacion;
            TxtDetalleCostoDirecto.Text = CurrencyService.FormatAmount(p.CostoDirecto);
            TxtDetalleGG.Text = $"{CurrencyService.FormatAmount(p.MontoGastosGenerales)} ({p.GastosGenerales}%)";
            TxtDetalleUtilidad.Text = $"{CurrencyService.FormatAmount(p.MontoUtilidad)} ({p.Utilidad}%)";
            TxtDetalleIGV.Text = $"{CurrencyService.FormatAmount(p.MontoIGV)} ({p.IGV}%)";
            TxtDetalleTotal.Text = CurrencyService.FormatAmount(p.Total);
            TxtDetalleFechaCreacion.Text = p.FechaCreacion.ToString("dd/MM/yyyy HH:mm");
            TxtDetalleFechaModif.Text = p.FechaModificacion.ToString("dd/MM/yyyy HH:mm");

            // The Revit block is hidden again when there is no project name, so a previous
            // selection's value is not left visible.
            if (!string.IsNullOrEmpty(p.RevitProjectName))
            {
                PanelRevitInfo.Visibility = Visibility.Visible;
                TxtDetalleRevit.Text = p.RevitProjectName;
            }
            else
            {
                PanelRevitInfo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The combo index follows the XAML item order: 0 newest, 1 oldest, 2 name, 3 highest
        /// direct cost, 4 lowest. With no combo or no selection, or any other index, the order
        /// stays as it is. OrderBy is stable, so ties keep their previous order.
        /// </summary>
        private void AplicarOrden()
        {
            if (CmbOrden?.SelectedItem == null) return;
            
            int orden = CmbOrden.SelectedIndex;
            _presupuestosFiltrados = orden switch
            {
                0 => _presupuestosFiltrados.OrderByDescending(p => p.FechaCreacion).ToList(),
                1 => _presupuestosFiltrados.OrderBy(p => p.FechaCreacion).ToList(),
                2 => _presupuestosFiltrados.OrderBy(p => p.Nombre).ToList(),
                3 => _presupuestosFiltrados.OrderByDescending(p => p.CostoDirecto).ToList(),
                4 => _presupuestosFiltrados.OrderBy(p => p.CostoDirecto).ToList(),
                _ => _presupuestosFiltrados
            };
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both sides are lowercased for a case-insensitive match, and the text is not trimmed,
            // so a trailing space must also appear in the field.
            string filtro = TxtBuscar.Text?.ToLower() ?? "";
            
            if (string.IsNullOrWhiteSpace(filtro))
            {
                _presupuestosFiltrados = new List<Presupuesto>(_presupuestos);
            }
            else
            {
                // A budget matches on code, name or client; null fields count as no match. Every
                // search starts from the full list, so the sort must be reapplied before drawing.
                _presupuestosFiltrados = _presupuestos.Where(p => 
                    (p.Codigo?.ToLower().Contains(filtro) ?? false) ||
                    (p.Nombre?.ToLower().Contains(filtro) ?? false) ||
                    (p.Cliente?.ToLower().Contains(filtro) ?? false)
                ).ToList();
            }
            
            AplicarOrden();
            ActualizarEstadisticas();
            GenerarTarjetas();
        }

        private void CmbOrden_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The XAML sets SelectedIndex, which can raise this during InitializeComponent before
            // PanelPresupuestos exists; waiting for IsLoaded avoids that, and the first load sorts
            // on its own. Stats stay unchanged because order does not affect them.
            if (_presupuestosFiltrados != null && this.IsLoaded)
            {
                AplicarOrden();
                GenerarTarjetas();
            }
        }

        private void BtnNuevo_Click(object sender, RoutedEventArgs e)
        {
            NuevoPresupuestoSolicitado?.Invoke(this, EventArgs.Empty);
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            // The selection is cleared before reloading because the cards are rebuilt and the
            // selected card would no longer exist.
            _presupuestoSeleccionado = null;
            PanelSinSeleccion.Visibility = Visibility.Visible;
            PanelInfoPresupuesto.Visibility = Visibility.Collapsed;
            BtnCargarSeleccionado.IsEnabled = false;
            BtnDuplicar.IsEnabled = false;
            BtnEliminar.IsEnabled = false;
            CargarPresupuestos();
            }
        }

        private void BtnCargarSeleccionado_Click(object sender, RoutedEventArgs e)
        {
            CargarPresupuestoActual();
        }

        /// <summary>
        /// Shared by the Load button and a card double-click; it does nothing without a selection.
        /// </summary>
        private void CargarPresupuestoActual()
        {
            if (_presupuestoSeleccionado != null)
            {
                PresupuestoSeleccionado?.Invoke(this, _presupuestoSeleccionado);
            }
        }

        private void BtnDuplicar_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuestoSeleccionado == null) return;

            // Pedir confirmacion antes de duplicar
            var original = _presupuestoSeleccionado;
            var confirm = OpcionesWindow.Preguntar(System.Windows.Window.GetWindow(this),
                Lang.Get("Costos_DuplicarTitulo"),
                string.Format(Lang.Get("Costos_DuplicarPregunta"), original.Nombre),
                (Lang.Get("Costos_DuplicarTitulo"), null));
            // Only result 0, the confirm option, proceeds; any other result cancels.
            if (confirm != 0) return;

            try
            {
                // Example: Codigo P-01 with a localized copy word of Copia becomes P-01-COPIA, and
                // the name gets (Copia) appended. Codigo is the key loading deduplicates on. Only
                // the fields set here carry over, and both dates restart at now.
                var codigoBase = $"{original.Codigo}-{Lang.Get("Costos_Copia").ToUpperInvariant()}";
                var codigoCopia = codigoBase;
                for (int n = 2; _presupuestos.Any(p => p.Codigo == codigoCopia); n++) codigoCopia = $"{codigoBase}-{n}";
                var copia = new Presupuesto
                {
                    Codigo = codigoCopia,
                    Nombre = $"{original.Nombre} ({Lang.Get("Costos_Copia")})",
                    Cliente = original.Cliente,
                    Ubicacion = original.Ubicacion,
                    FechaCreacion = DateTime.Now,
                    FechaModificacion = DateTime.Now,
                    GastosGenerales = original.GastosGenerales,
                    Utilidad = original.Utilidad,
                    IGV = original.IGV,
                    Titulos = CopiaProfunda(original.Titulos),
                };

                // Save and reload run inside the try, so a failure in either shows the error
                // dialog instead of the success message.
                _storageService.Save(copia);
                CargarPresupuestos();
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Success"), Lang.Get("Costos_DuplicatedOk"), Diagnostics2.Dialogs.MessageIcon.Success);
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_DuplicateError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// A JSON round-trip gives titles that share no objects with the original, so editing the
        /// copy leaves the original untouched; only members Json.NET serializes survive. Null input
        /// or a null result becomes an empty list.
        /// </summary>
        private static List<Titulo> CopiaProfunda(List<Titulo> titulos)
        {
            if (titulos == null) return new List<Titulo>();
            var json = JsonConvert.SerializeObject(titulos);
            var copia = JsonConvert.DeserializeObject<List<Titulo>>(json) ?? new List<Titulo>();
            AssignNewIds(copia);
            return copia;
        }

        // Una copia con los mismos Id chocaria con el original en el almacenamiento:
        // se asignan Id nuevos a titulos, partidas y APU.
        internal static void AssignNewIds(System.Collections.Generic.IEnumerable<Titulo> nivel)
        {
            // Recurses through SubTitulos to any depth; Partidas and SubTitulos must be non-null
            // at every level, since foreach over null throws.
            foreach (var t in nivel)
            {
                t.Id = Guid.NewGuid().ToString();
                foreach (var p in t.Partidas)
                {
                    p.Id = Guid.NewGuid().ToString();
                    if (p.APU != null)
                    {
                        p.APU.Id = Guid.NewGuid().ToString();
                        // This runs after the partida gets its new Id, so the APU points at the
                        // copied partida and not the original.
                        p.APU.PartidaId = p.Id;
                    }
                }
                AssignNewIds(t.SubTitulos);
            }
        }

        private void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuestoSeleccionado == null) return;
            // The target is captured before the dialog, so the budget confirmed is the one closed.
            var target = _presupuestoSeleccionado;
            var confirm = OpcionesWindow.Preguntar(System.Windows.Window.GetWindow(this),
                Lang.Get("Costos_EliminarPresupuestoTitulo"),
                string.Format(Lang.Get("Costos_EliminarPresupuestoPregunta"), target.Nombre),
                (Lang.Get("Costos_EliminarPresupuestoTitulo"), Lang.Get("Costos_EliminarPresupuestoDetalle")));
            if (confirm != 0) return;
            try
            {
                // The store is addressed by Codigo, the same key loading groups on.
                _storageService.CloseByCode(target.Codigo);
                // Selection and buttons are reset before reloading because the closed budget's
                // card will be gone.
                _presupuestoSeleccionado = null;
                PanelSinSeleccion.Visibility = Visibility.Visible;
                PanelInfoPresupuesto.Visibility = Visibility.Collapsed;
                BtnCargarSeleccionado.IsEnabled = false;
                BtnDuplicar.IsEnabled = false;
                BtnEliminar.IsEnabled = false;
                CargarPresupuestos();
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Success"), Lang.Get("Costos_DeletedOk"), Diagnostics2.Dialogs.MessageIcon.Success);
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_DeleteError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
    }
}
