/*
 * Loads formwork elements from the model into one master list and turns each into a row whose net
 * area is its gross area divided by the chosen number of reuses. It then shows the filtered,
 * grouped rows in the grid. Every load, filter change, search keystroke or chip click ends in
 * Aplicar, which filters the master list _todos into the visible list _encofrados. Selecting,
 * isolating and exporting all work on that visible list. The _cargado flag keeps the change
 * handlers idle until a load has finished. Export writes the visible rows to one sheet and adds a
 * parts sheet built from a second service call.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;
using MelmeBex.UI.Views.Metrados;
using Microsoft.Win32;
using Addin.BrickPlacement;
using App.Quantities;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Control WPF para el metrado de encofrado.
    /// El area neta se calcula dividiendo el area bruta entre el numero de usos.
    /// </summary>
    public partial class EncofradoControl : UserControl, IMetradoRefrescable
    {
        private readonly IEncofradoService _encofradoService;
        private readonly RevitDocumentService _revitService;
        /// <summary>
        /// Stays false until a load succeeds, so the change handlers do nothing before then and the
        /// Loaded handler tries the load again the next time the tab is shown.
        /// </summary>
        private bool _cargado = false;
        /// <summary>
        /// Holds the rows that passed the filters, in the order Aplicar got back from
        /// _agrupacion.Mostrar; selection and export read this list, not _todos.
        /// </summary>
        private List<EncofradoItemDto> _encofrados = new();
        private readonly Agrupacion<EncofradoItemDto> _agrupacion;
        /// <summary>
        /// Puts every level at the same position until a load replaces it with the order from
        /// MetradosUi.OrdenNiveles.
        /// </summary>
        private Func<string, int> _ordenNivel = _ => 0;
        /// <summary>
        /// Holds every extracted row, whatever the filters; the chips are always computed from this
        /// full set.
        /// </summary>
        private List<EncofradoItemDto> _todos = new();
        private readonly Facetas<EncofradoItemDto> _facetas = new();
        /// <summary>
        /// Holds the current reuse count, always 1 or more, which divides the gross area.
        /// </summary>
        private int _numeroUsos = 1;
        /// <summary>
        /// Holds the unrounded gross area of each row, in the same order as _todos.
        /// </summary>
        private List<double> _areasCrudas = new();

        public EncofradoControl(IEncofradoService encofradoService, RevitDocumentService revitService)
        {
            // While the XAML is loaded, the SelectedIndex="0" on CmbNumeroUsos can raise
            // Filtro_Changed; it returns early because _cargado is still false.
            InitializeComponent();
            _encofradoService = encofradoService ?? throw new ArgumentNullException(nameof(encofradoService));
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));
            // The group summary counts every row, but its area adds up only rows whose
            // FuenteCantidad is not "Sin dato". Rows are ordered by level position, then family,
            // name and element id.
            _agrupacion = new Agrupacion<EncofradoItemDto>
            {
                Partida = e => e.CodigoS10 ?? "",
                Tipo = e => e.TipoEncofrado,
                Resumen = l => $"{MetradosUi.Conteo(l.Count)} · {l.Where(e => e.FuenteCantidad != "Sin dato").Sum(e => e.AreaNeta):N2} m²",
                Orden = OrdenMetrado.Por<EncofradoItemDto>(
                    e => _ordenNivel(e.Nivel), e => e.Familia, e => e.Nombre, e => e.ElementoId)
            };

            MetradosUi.ConfigurarTabla(GridEncofrado, _revitService,
                o => ((EncofradoItemDto)o).ElementoId, "FuenteCantidad", "NotaCalidad");
            // Adds two chip facets: element type in a fixed structural order, and family in
            // alphabetical order.
            _facetas.Agregar(new Faceta<EncofradoItemDto>("tipo", e => e.TipoEncofrado)
                    { Titulo = Lang.Get("Met_GroupElement"), Orden = MetradosUi.OrdenFijo(MetradosUi.OrdenEstructural) })
                .Agregar(new Faceta<EncofradoItemDto>("familia", e => e.Familia)
                    { Titulo = Lang.Get("Met_GroupFamily"), Alfabetico = true });
            // Adds the level combo and search box as an extra test on top of the chip facets, so
            // Filtrar applies both.
            _facetas.Extra = PasaFiltros;
            // Uses the same rule as the group summary: rows marked "Sin dato" do not count toward
            // the chip totals.
            _facetas.Medida = l => l.Where(e => e.FuenteCantidad != "Sin dato").Sum(e => e.AreaNeta);
            _facetas.Formato = v => $"{v:N2} m²";
            _facetas.Detalle = MetradosUi.Conteo;
            _facetas.TituloTotal = Lang.Get("Encofrado_TotalArea");
            _facetas.TooltipTotal = Lang.Get("Met_ClearFiltersTip");
            // A chip click toggles that facet value and then refilters right away.
            Chips.ChipPulsado += chip => { _facetas.Alternar(chip); Aplicar(); };
            // Los datos se cargan al mostrar la pestana: evita leer el modelo al abrir.
            Loaded += (s, e) => { if (!_cargado) CargarEncofrados(); };
        }

        /// <summary>Recarga los datos al volver a la pestana tras subir el modelo.</summary>
        public void RefrescarDatos() => CargarEncofrados();

        /// <summary>
        /// The Loaded handler, RefrescarDatos and the Extraer button all come here, so the model is
        /// read only by CargarEncofradosCore, handed to RevitDispatcher2.RunOnRevitThread.
        /// </summary>
        private void CargarEncofrados()
        {
            RevitDispatcher2.RunOnRevitThread(CargarEncofradosCore);
        }

        private void CargarEncofradosCore()
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            try
            {
                // Refilling the level combo can raise SelectionChanged; with _cargado false those
                // calls return early, and Aplicar runs once at the end.
                _cargado = false; // Evita re-aplicar filtros durante la carga

                // Reads the reuse count before mapping, so every new row gets the value currently
                // chosen in the combo.
                _numeroUsos = ObtenerNumeroUsos();
                var extraidos = _encofradoService?.ExtraerElementos(null)?.ToList();
                _areasCrudas = extraidos?.Select(e => e.AreaEncofrado).ToList() ?? new List<double>();
                // A null result from the service gives an empty list. A missing level gets a
                // localized placeholder. The gross area is rounded to 2 decimals. The net area
                // uses the unrounded area divided by at least 1, for example 12.5 / 3 = 4.1667,
                // shown as 4.17.
                _todos = extraidos?
                    .Select(e => new EncofradoItemDto
                    {
                        ElementoId = e.ElementId,
                        TipoEncofrado = e.TipoEstructura,
                        Nombre = e.Nombre,
                        Familia = e.TipoEncofrado,
                        Nivel = e.Nivel ?? Lang.Get("Dashboard_NoLevel"),
                        AreaBruta = Math.Round(e.AreaEncofrado, 2),
                        NumeroUsos = _numeroUsos,
                        AreaNeta = Math.Round(e.AreaEncofrado / Math.Max(1, _numeroUsos), 2),
                        CodigoS10 = e.PartidaS10 ?? string.Empty,
                        FuenteCantidad = e.FuenteCantidad,
                        NotaCalidad = e.NotaCalidad
                    }).ToList() ?? new List<EncofradoItemDto>();

                _ordenNivel = MetradosUi.OrdenNiveles(_revitService);
                MetradosUi.LlenarNiveles(CmbNivel, _todos.Select(e => e.Nivel), _revitService);
                _cargado = true;
                Aplicar();
            }
            catch (Exception ex)
            {
                // On failure the error is logged and _cargado stays false, so the grid keeps its
                // old rows and the next Loaded event loads again.
                ErrorLogger.Error("MelmeBex", "EncofradoControl.CargarEncofrados", $"Error cargando encofrados: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Falls back to 1 when nothing is selected, the Tag is not an integer, or it is 0 or less,
        /// so callers always get a positive divisor.
        /// </summary>
        private int ObtenerNumeroUsos()
        {
            if (CmbNumeroUsos?.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out int usos) && usos > 0)
                return usos;
            return 1;
        }

        // --- Filtros ---

        private bool PasaFiltros(EncofradoItemDto e) =>
            MetradosUi.PasaNivel(CmbNivel, e.Nivel)
            && MetradosUi.Contiene(TxtBuscar.Text, e.Nombre, e.Familia, e.TipoEncofrado, e.Nivel, e.ElementoId);

        /// <summary>
        /// Chips are built from _todos and not from the filtered rows, so each chip keeps its
        /// totals even when its own facet is switched off.
        /// </summary>
        private void Aplicar()
        {
            var vistos = _facetas.Filtrar(_todos);
            _encofrados = _agrupacion.Mostrar(GridEncofrado, vistos);
            TxtCantidadElementos.Text = MetradosUi.Elementos(_encofrados.Count);
            Chips.Mostrar(_facetas.Chips(_todos));
        }

        private void Filtro_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_cargado) return;
            // Only a change in the reuse count recalculates the areas. A level change just
            // refilters.
            if (sender == CmbNumeroUsos)
            {
                _numeroUsos = ObtenerNumeroUsos();
                for (int i = 0; i < _todos.Count; i++)
                {
                    var item = _todos[i];
                    item.NumeroUsos = _numeroUsos;
                    // Uses the unrounded gross area, as the load does. For example, gross 10.00
                    // with 4 reuses gives a net area of 2.50. The divisor comes from
                    // ObtenerNumeroUsos, so it is at least 1.
                    item.AreaNeta = Math.Round(_areasCrudas[i] / _numeroUsos, 2);
                }
            }
            Aplicar();
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_cargado) Aplicar();
        }

        private void BtnExtraer_Click(object sender, RoutedEventArgs e) => CargarEncofrados();

        /// <summary>
        /// Acts on the rows selected in the grid, or on every visible row when nothing is selected.
        /// </summary>
        private List<long> IdsObjetivo() => GridEncofrado.SelectedItems.Count > 0
            ? GridEncofrado.SelectedItems.Cast<EncofradoItemDto>().Select(x => x.ElementoId).ToList()
            : _encofrados.Select(x => x.ElementoId).ToList();

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            _revitService?.ShowElements(IdsObjetivo());
        }

        private void BtnAislar_Click(object sender, RoutedEventArgs e)
        {
            _revitService?.AislarElementos(IdsObjetivo());
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e) => BtnExportar_Click(sender, e);

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When no rows are visible it warns and returns before the save dialog opens.
                if (_encofrados.Count == 0) { Dialogs.Notify(Lang.Get("Common_Warning"), Lang.Get("Costos_NoBudgetToExport"), Dialogs.MessageIcon.Warning); return; }

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = $"Metrado_Encofrado_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    Title = Lang.Get("Encofrado_ExportTitle")
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    using var workbook = new ClosedXML.Excel.XLWorkbook();
                    var ws = workbook.AddWorksheet("Metrado Encofrado");
                    ws.Cell(1, 1).Value = "METRADO DE ENCOFRADO - EVVILIN";
                    // Rows 1 and 2 hold the title, merged across the eight data columns, the date,
                    // and the reuse count in E2. Headers go in row 4 and data starts at row 5.
                    ws.Range(1, 1, 1, 8).Merge().Style.Font.Bold = true;
                    ws.Cell(1, 1).Style.Font.FontSize = 14;
                    ws.Cell(2, 1).Value = "Fecha: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                    ws.Range(2, 1, 2, 3).Merge();
                    ws.Cell(2, 5).Value = "N° Usos: " + _numeroUsos;

                    string[] headers = { "Element ID", "Tipo", "Nombre", "Familia", "Nivel", "área Bruta (m²)", "área Neta (m²)", "N° Usos" };
                    for (int i = 0; i < headers.Length; i++)
                    {
                        ws.Cell(4, i + 1).Value = headers[i];
                        ws.Cell(4, i + 1).Style.Font.Bold = true;
                        ws.Cell(4, i + 1).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGreen;
                    }

                    int row = 5;
                    string? grupoExp = null;
                    foreach (var item in _encofrados)
                    {
                        var g = _agrupacion.Etiqueta(item);
                        // A group header row is written only when the label differs from the
                        // previous row's label, so each run of equal labels gets one header and
                        // the rows below move down by one.
                        if (g != grupoExp) { MetradosUi.EncabezadoGrupo(ws, row, headers.Length, g); grupoExp = g; row++; }
                        ws.Cell(row, 1).Value = item.ElementoId;
                        ws.Cell(row, 2).Value = item.TipoEncofrado ?? "";
                        ws.Cell(row, 3).Value = item.Nombre ?? "";
                        ws.Cell(row, 4).Value = item.Familia ?? "";
                        ws.Cell(row, 5).Value = item.Nivel ?? "";
                        ws.Cell(row, 6).Value = item.AreaBruta;
                        ws.Cell(row, 7).Value = item.AreaNeta;
                        ws.Cell(row, 8).Value = item.NumeroUsos;
                        row++;
                    }

                    // After the loop, row points to the first empty row; adding 2 leaves two blank
                    // rows. For example, with one header and three rows filling 5–8, RESUMEN goes
                    // in row 11 and the totals in rows 12–14.
                    row += 2;
                    ws.Cell(row, 1).Value = "RESUMEN";
                    ws.Cell(row, 1).Style.Font.Bold = true;
                    ws.Cell(row + 1, 1).Value = "área Bruta Total:";
                    // These totals add up every visible row, including rows marked "Sin dato", and
                    // write the result as formatted text.
                    ws.Cell(row + 1, 2).Value = $"{_encofrados.Sum(b => b.AreaBruta):N2} m²";
                    ws.Cell(row + 2, 1).Value = "área Neta Total:";
                    ws.Cell(row + 2, 2).Value = $"{_encofrados.Sum(c => c.AreaNeta):N2} m²";
                    ws.Cell(row + 3, 1).Value = "Total Elementos:";
                    ws.Cell(row + 3, 2).Value = _encofrados.Count;

                    ws.Columns().AdjustToContents();

                    // Adds the parts sheet before saving; it returns 0 when there is nothing to
                    // add or it fails, and the main sheet is saved in either case.
                    var extraLines = ExportarTakeoffLod400(workbook);

                    workbook.SaveAs(saveFileDialog.FileName);
                    // The note shows only when the parts sheet added at least one piece.
                    var extra = extraLines > 0 ? $"\n+ {extraLines} pieza(s) LOD 400 del modelo." : "";
                    Dialogs.Notify(Lang.Get("Common_Success"),
                        string.Format(Lang.Get("Common_ExportSuccess"), saveFileDialog.FileName, _encofrados.Count) + extra,
                        Dialogs.MessageIcon.Success);
                }
            }
            catch (Exception ex)
            {
                Dialogs.Notify(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>Agrega una hoja con el despiece LOD 400 del modelo y devuelve el numero de piezas.</summary>
        private int ExportarTakeoffLod400(ClosedXML.Excel.XLWorkbook workbook)
        {
            try
            {
                if (_encofradoService == null) return 0;
                var features = _encofradoService.ExtraerTakeoffDesdeModelo();
                // With no service result, or an empty one, no second sheet is added.
                if (features == null || features.Count == 0) return 0;

                var ws = workbook.AddWorksheet("Materiales LOD 400");
                ws.Cell(1, 1).Value = "DESPIECE DE ENCOFRADO Y NAVES — MODELO LOD 400";
                // The title is merged across the six columns, headers go in row 3, and parts start
                // at row 4.
                ws.Range(1, 1, 1, 6).Merge().Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;

                string[] headers = { "Elemento", "Pieza", "Cantidad", "Volumen (m³)", "Peso (kg)", "Sección típica" };
                for (int j = 0; j < headers.Length; j++)
                {
                    ws.Cell(3, j + 1).Value = headers[j];
                    ws.Cell(3, j + 1).Style.Font.Bold = true;
                    ws.Cell(3, j + 1).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightBlue;
                }

                int r = 4;
                int uds = 0;
                double vol = 0, peso = 0;
                foreach (var x in features)
                {
                    ws.Cell(r, 1).Value = x.Elemento;
                    ws.Cell(r, 2).Value = x.Pieza;
                    ws.Cell(r, 3).Value = x.Cantidad;
                    ws.Cell(r, 4).Value = x.VolumenTotalM3;
                    ws.Cell(r, 5).Value = x.PesoTotalKg;
                    ws.Cell(r, 6).Value = x.SeccionTipica;
                    // Quantity, volume and weight are added up as the rows are written, so the
                    // total row needs no second pass.
                    uds += x.Cantidad; vol += x.VolumenTotalM3; peso += x.PesoTotalKg;
                    r++;
                }
                // Leaves one blank row before TOTAL. The volume is rounded to 4 decimals and the
                // weight to 2.
                r++;
                ws.Cell(r, 1).Value = "TOTAL"; ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 3).Value = uds; ws.Cell(r, 3).Style.Font.Bold = true;
                ws.Cell(r, 4).Value = Math.Round(vol, 4); ws.Cell(r, 4).Style.Font.Bold = true;
                ws.Cell(r, 5).Value = Math.Round(peso, 2); ws.Cell(r, 5).Style.Font.Bold = true;
                ws.Columns().AdjustToContents();
                // Returns the sum of Cantidad, which is the number of pieces and not the number of
                // rows written.
                return uds;
            }
            catch (Exception ex)
            {
                // Logs the error and returns 0 so the caller still saves the workbook; anything
                // already written to this sheet stays in it.
                ErrorLogger.Error("MelmeBex", "EncofradoControl.ExportarTakeoffLod400", $"Error exportando takeoff LOD 400: {ex.Message}", ex);
                return 0;
            }
        }
    }
}
