/*
 * Drives the supplies view. On load it builds a SupplyCatalog and copies its supplies into
 * _todosInsumos, and from that list it derives the grid rows, the counter text and the per-type
 * totals. Every change made through the new, edit, delete, double-click or import handlers goes to
 * the catalog first and is followed by CargarDatos, which builds a fresh catalog and reloads
 * everything, so the grid shows what the catalog returns and not a locally edited list. The type
 * and search filters live in two string fields that survive reloads and are reapplied each time.
 * Export writes the full unfiltered list to JSON or to an Excel sheet.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Budgeting;
using ClosedXML.Excel;
using MelmeBex.Localization;
using MelmeBex.Models.Costos;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace MelmeBex.UI.Views
{
    public partial class CostosInsumosControl : UserControl
    {
        /// <summary>
        /// Replaced on every CargarDatos call and used for all edits; while it is null, the ?.
        /// calls below do nothing.
        /// </summary>
        private SupplyCatalog? _insumoService;
        /// <summary>
        /// Full list taken from the catalog; the per-type totals and both exports read this list,
        /// never the filtered one.
        /// </summary>
        private List<Insumo> _todosInsumos = new List<Insumo>();
        /// <summary>
        /// Rows currently bound to the grid, rebuilt on each AplicarFiltros call.
        /// </summary>
        private List<Insumo> _insumosFiltrados = new List<Insumo>();
        /// <summary>
        /// Holds the Tag of the selected combo item, such as "Material"; an empty value means no
        /// type filter.
        /// </summary>
        private string _filtroTipo = "";
        /// <summary>
        /// Raw search text, matched as a case-insensitive substring.
        /// </summary>
        private string _filtroBusqueda = "";

        /// <summary>
        /// If InitializeComponent or the handler hookup throws, the error is logged and swallowed,
        /// and the Loaded handler is then not attached.
        /// </summary>
        public CostosInsumosControl()
        {
            try
            {
                InitializeComponent();
                Loaded += InsumosControl_Loaded;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.CostosInsumosControl", "Error en constructor CostosInsumosControl: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Data is loaded on Loaded rather than in the constructor, so the named elements exist
        /// when the grid and labels are written. Any error that reaches this point is logged and
        /// also shown to the user as a warning.
        /// </summary>
        private void InsumosControl_Loaded(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    CargarDatos();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.InsumosControl_Loaded", "Error en Loaded: " + ex.Message, ex);
                    Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_InsumosLoadError"), ex.Message), Dialogs.MessageIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Builds a new catalog on each call and takes its supplies, then refreshes the grid and
        /// the totals in that order, using the current filter fields. If this fails, both lists are
        /// emptied, the grid and totals are redrawn empty, and the error goes on to the caller.
        /// </summary>
        private void CargarDatos()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    _insumoService = new SupplyCatalog();
                    _todosInsumos = _insumoService.CloneSupplies();
                    AplicarFiltros();
                    ActualizarEstadisticas();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.CargarDatos", "Error cargando datos: " + ex.Message, ex);
                    _todosInsumos = new List<Insumo>();
                    _insumosFiltrados = new List<Insumo>();
                    AplicarFiltros();
                    ActualizarEstadisticas();
                    throw;
                }
            }
        }

        /// <summary>
        /// Composes the two filters lazily and materialises the result once with ToList. The type
        /// filter applies only when the tag parses as a TipoInsumo; a tag that does not parse
        /// leaves all types visible. Example: with type "Equipo" and search "cem", only Equipo rows
        /// whose code, description or category contains "cem" in any letter case are kept.
        /// </summary>
        private void AplicarFiltros()
        {
            try
            {
                IEnumerable<Insumo> consulta = _todosInsumos.AsEnumerable();

                if (!string.IsNullOrEmpty(_filtroTipo))
                {
                    if (Enum.TryParse(_filtroTipo, out TipoInsumo tipo))
                    {
                        consulta = consulta.Where(i => i.Tipo == tipo);
                    }
                }

                if (!string.IsNullOrEmpty(_filtroBusqueda))
                {
                    // The search text is lowercased once here and each field is lowercased in the
                    // lambda, so "CEM" matches "cemento"; a null field counts as no match.
                    string busqueda = _filtroBusqueda.ToLower();
                    consulta = consulta.Where(i =>
                        (i.Codigo?.ToLower().Contains(busqueda) ?? false) ||
                        (i.Descripcion?.ToLower().Contains(busqueda) ?? false) ||
                        (i.Categoria?.ToLower().Contains(busqueda) ?? false));
                }

                _insumosFiltrados = consulta.ToList();
                // A new list instance is assigned each time, so the grid rebinds and does not need
                // change notification.
                DgInsumos.ItemsSource = _insumosFiltrados;
                // The format receives the filtered count as {0} and the full count as {1}.
                TxtContador.Text = string.Format(Lang.Get("Costos_InsumosContador"), _insumosFiltrados.Count, _todosInsumos.Count);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.AplicarFiltros", "Error aplicando filtros: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The totals always count the full list, so the type and search filters do not change
        /// them. A supply whose type is none of the four listed values appears only in the overall
        /// total.
        /// </summary>
        private void ActualizarEstadisticas()
        {
            try
            {
                int manoObra = _todosInsumos.Count(i => i.Tipo == TipoInsumo.ManoObra);
                int materiales = _todosInsumos.Count(i => i.Tipo == TipoInsumo.Material);
                int equipos = _todosInsumos.Count(i => i.Tipo == TipoInsumo.Equipo);
                int subcontratos = _todosInsumos.Count(i => i.Tipo == TipoInsumo.Subcontrato);

                TxtManoObra.Text = manoObra.ToString();
                TxtMateriales.Text = materiales.ToString();
                TxtEquipos.Text = equipos.ToString();
                TxtSubcontratos.Text = subcontratos.ToString();
                TxtResumen.Text = string.Format(Lang.Get("Costos_InsumosTotal"), _todosInsumos.Count);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.ActualizarEstadisticas", "Error actualizando estadísticas: " + ex.Message, ex);
            }
        }

        private void CmbTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CmbTipo?.SelectedItem is ComboBoxItem item)
                {
                    _filtroTipo = item.Tag?.ToString() ?? "";
                    AplicarFiltros();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.CmbTipo_SelectionChanged", "Error en filtro tipo: " + ex.Message, ex);
            }
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Filtering runs on every keystroke; an empty box clears the search filter.
                _filtroBusqueda = TxtBuscar?.Text ?? "";
                AplicarFiltros();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.TxtBuscar_TextChanged", "Error en búsqueda: " + ex.Message, ex);
            }
        }

        private void BtnNuevo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes null instead of an existing supply; the catalog change is followed by a
                // full reload.
                var dialogo = new CostosInsumoDialog(null);
                if (dialogo.ShowDialog() == true && dialogo.Insumo != null)
                {
                    _insumoService?.AddSupply(dialogo.Insumo);
                    CargarDatos();
                    Dialogs.Show(Lang.Get("Common_Success"), Lang.Get("Costos_InsumoAgregado"), Dialogs.MessageIcon.Success);
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_InsumoAgregarError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each row's buttons inherit that row's supply as their DataContext, and this is
                // how the handler knows which supply to act on.
                if (sender is Button boton && boton.DataContext is Insumo insumo)
                {
                    var dialogo = new CostosInsumoDialog(insumo);
                    if (dialogo.ShowDialog() == true && dialogo.Insumo != null)
                    {
                        _insumoService?.UpdateSupply(dialogo.Insumo);
                        CargarDatos();
                        Dialogs.Show(Lang.Get("Common_Success"), Lang.Get("Costos_InsumoActualizado"), Dialogs.MessageIcon.Success);
                    }
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_InsumoEditarError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        private void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button boton && boton.DataContext is Insumo insumo)
                {
                    // Only one option is offered, so index 0 means the user confirmed; any other
                    // result leaves the supply in place.
                    int opcion = OpcionesWindow.Preguntar(
                        Window.GetWindow(this),
                        Lang.Get("Costos_EliminarInsumoTitulo"),
                        string.Format(Lang.Get("Costos_EliminarInsumoPregunta"), insumo.Codigo, insumo.Descripcion),
                        new (string, string?)[] { (Lang.Get("Costos_EliminarInsumoTitulo"), null) });

                    if (opcion == 0)
                    {
                        // Removal is keyed by code, not by the object instance.
                        _insumoService?.RemoveSupply(insumo.Codigo);
                        CargarDatos();
                        Dialogs.Show(Lang.Get("Common_Success"), Lang.Get("Costos_InsumoEliminado"), Dialogs.MessageIcon.Success);
                    }
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_InsumoEliminarError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        private void DgInsumos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double-click edits the selected row in the same way as the Editar button, but
                // it reloads without a success message and only logs errors.
                if (DgInsumos.SelectedItem is Insumo insumo)
                {
                    var dialogo = new CostosInsumoDialog(insumo);
                    if (dialogo.ShowDialog() == true && dialogo.Insumo != null)
                    {
                        _insumoService?.UpdateSupply(dialogo.Insumo);
                        CargarDatos();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "CostosInsumosControl.DgInsumos_MouseDoubleClick", "Error en doble clic: " + ex.Message, ex);
            }
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The default name carries today's date as yyyyMMdd.
                var dialogo = new SaveFileDialog
                {
                    Filter = "JSON|*.json|Excel|*.xlsx",
                    Title = Lang.Get("Costos_ExportInsumos"),
                    FileName = string.Format("Insumos_{0:yyyyMMdd}", DateTime.Now)
                };

                if (dialogo.ShowDialog() == true)
                {
                    // FilterIndex counts from 1: index 1 is the JSON filter, and any other value
                    // is treated as Excel.
                    if (dialogo.FilterIndex == 1)
                    {
                        // Serializes _todosInsumos, so the current filters have no effect on the
                        // exported file.
                        string json = JsonConvert.SerializeObject(_todosInsumos, Formatting.Indented);
                        File.WriteAllText(dialogo.FileName, json);
                    }
                    else
                    {
                        ExportarInsumosExcel(dialogo.FileName);
                    }

                    Dialogs.Show(Lang.Get("Common_Success"), string.Format(Lang.Get("Costos_ExportedTo"), dialogo.FileName), Dialogs.MessageIcon.Success);
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Writes one header row, then one row per supply sorted by type and then by code. The
        /// price header names the currency taken from CurrencyService.Codigo.
        /// </summary>
        private void ExportarInsumosExcel(string ruta)
        {
            using (var libro = new XLWorkbook())
            {
                IXLWorksheet hoja = libro.Worksheets.Add(Lang.Get("Costos_SectionInsumos"));

                string[] encabezados =
                {
                    Lang.Get("Costos_ColCodigo"),
                    Lang.Get("Costos_HeaderDescription"),
                    Lang.Get("Costos_Unit"),
                    Lang.Get("Costos_Tipo"),
                    Lang.Get("Costos_UnitPrice") + " (" + CurrencyService.Codigo + ")",
                    Lang.Get("Costos_Categoria")
                };

                // Cell indices start at 1, hence col + 1.
                for (int col = 0; col < encabezados.Length; col++)
                    hoja.Cell(1, col + 1).Value = encabezados[col];

                hoja.Range(1, 1, 1, encabezados.Length).Style.Font.SetBold(true);

                int fila = 2;
                foreach (Insumo insumo in _todosInsumos.OrderBy(x => x.Tipo).ThenBy(x => x.Codigo))
                {
                    hoja.Cell(fila, 1).Value = insumo.Codigo;
                    hoja.Cell(fila, 2).Value = insumo.Descripcion;
                    hoja.Cell(fila, 3).Value = insumo.Unidad;

                    // Maps the type to a localized label; any value other than the three listed
                    // falls back to the materials label.
                    string claveTipo = insumo.Tipo switch
                    {
                        TipoInsumo.ManoObra => "Costos_ManoObra",
                        TipoInsumo.Equipo => "Costos_Equipos",
                        TipoInsumo.Subcontrato => "Costos_Subcontratos",
                        _ => "Costos_Materiales"
                    };
                    hoja.Cell(fila, 4).Value = Lang.Get(claveTipo);

                    // The price stays numeric and gets a two-decimal display format, so the sheet
                    // can still calculate with it.
                    hoja.Cell(fila, 5).Value = insumo.PrecioUnitario;
                    hoja.Cell(fila, 5).Style.NumberFormat.Format = "#,##0.00";
                    hoja.Cell(fila, 6).Value = insumo.Categoria;
                    fila++;
                }

                // Column sizing and row freezing run after all rows are written, so the widths fit
                // the data and the header stays visible when scrolling.
                hoja.Columns().AdjustToContents();
                hoja.SheetView.FreezeRows(1);
                libro.SaveAs(ruta);
            }
        }

        /// <summary>
        /// Reads the whole file as a JSON array of supplies; a null or empty result does nothing
        /// and shows no message.
        /// </summary>
        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialogo = new OpenFileDialog
                {
                    Filter = "JSON|*.json",
                    Title = Lang.Get("Costos_ImportInsumos")
                };

                if (dialogo.ShowDialog() == true)
                {
                    string json = File.ReadAllText(dialogo.FileName);
                    List<Insumo>? importados = JsonConvert.DeserializeObject<List<Insumo>>(json);

                    if (importados != null && importados.Count > 0)
                    {
                        // Option 0 updates supplies whose code already exists and adds the rest.
                        // Option 1 only adds codes that are not yet in the catalog. Any other
                        // result cancels before the reload. Example: with catalog A,B and file
                        // B,C, option 0 updates B and adds C, while option 1 adds only C.
                        int opcion = OpcionesWindow.Preguntar(
                            Window.GetWindow(this),
                            Lang.Get("Costos_ImportInsumos"),
                            string.Format(Lang.Get("Costos_ImportInsumosPregunta"), importados.Count),
                            new (string, string?)[]
                            {
                                (Lang.Get("Costos_ImportReemplazar"), Lang.Get("Costos_ImportReemplazarDetalle")),
                                (Lang.Get("Costos_ImportAgregar"), Lang.Get("Costos_ImportAgregarDetalle"))
                            });

                        if (opcion == 0)
                        {
                            foreach (Insumo insumo in importados)
                            {
                                Insumo? existente = _insumoService?.FindSupplyByCode(insumo.Codigo);
                                if (existente != null)
                                    _insumoService?.UpdateSupply(insumo);
                                else
                                    _insumoService?.AddSupply(insumo);
                            }
                        }
                        else if (opcion == 1)
                        {
                            foreach (Insumo insumo in importados)
                            {
                                // Codes that already exist are skipped, so the file's version of
                                // those supplies is discarded.
                                if (_insumoService?.FindSupplyByCode(insumo.Codigo) == null)
                                    _insumoService?.AddSupply(insumo);
                            }
                        }
                        else
                        {
                            // Returning here skips both the reload and the success message.
                            return;
                        }

                        // The reload runs once after the whole batch, not after each supply.
                        CargarDatos();
                        Dialogs.Show(Lang.Get("Common_Success"), Lang.Get("Costos_ImportacionCompletada"), Dialogs.MessageIcon.Success);
                    }
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_ImportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }
    }
}
