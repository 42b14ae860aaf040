/*
 * Lists the masonry walls from the masonry service in a grouped grid, filters them by level,
 * search text and facet chips, and exports the shown rows to a spreadsheet. Loading runs on the
 * Revit thread: on the first Loaded event, on refresh, or from the extract button. It maps each
 * element to an AlbanileriaItemDto, fills the level combo and then calls Aplicar. Aplicar is the
 * single path from _todos to the grid: the facets filter the full list, the grouping shows it, and
 * the shown list is kept in _muros. Select, isolate and export act on _muros, or on the grid
 * selection when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using MelmeBex.UI.Views.Metrados;
using Evvilin.Core.Services;
using MelmeBex.Localization;
using Microsoft.Win32;
using App.Quantities;
using Addin.BrickPlacement;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    public partial class AlbanileriaControl : UserControl, Models.Metrados.IMetradoRefrescable
    {
        private readonly Models.Metrados.IAlbanileriaService _albanileriaService;
        private readonly RevitDocumentService _revitService;

        /// <summary>
        /// Every extracted wall, before any filter. Facet chips are always built from this list,
        /// while _muros holds only the rows that passed the filters, in the order the grouping
        /// returned them.
        /// </summary>
        private List<AlbanileriaItemDto> _todos = new List<AlbanileriaItemDto>();
        private readonly Facetas<AlbanileriaItemDto> _facetas = new Facetas<AlbanileriaItemDto>();
        /// <summary>
        /// Maps a level name to its sort position. Before the first load it returns 0 for every
        /// level, so the sort still works; each load replaces it with the model's level order.
        /// </summary>
        private Func<string, int> _ordenNivel = _ => 0;
        /// <summary>
        /// Stays false until a load finishes, and is cleared again at the start of each load, so
        /// filter events during loading skip Aplicar.
        /// </summary>
        private bool _cargado;

        private List<AlbanileriaItemDto> _muros = new List<AlbanileriaItemDto>();
        private readonly Agrupacion<AlbanileriaItemDto> _agrupacion;

        public AlbanileriaControl(Models.Metrados.IAlbanileriaService albanileriaService, RevitDocumentService revitService)
        {
            // Must run before any use of the named controls (GridAlbanileria, CmbNivel, Chips)
            // further down.
            InitializeComponent();
            _albanileriaService = albanileriaService ?? throw new ArgumentNullException(nameof(albanileriaService));
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));

            // El catálogo S10 es el orden natural de un cuaderno de obra: por partida.
            _agrupacion = new Agrupacion<AlbanileriaItemDto>
            {
                Partida = m => m.CodigoS10 ?? "",
                Tipo = m => $"{m.TipoLadrillo} · {m.Aparejo}",
                Resumen = l => string.Format("{0} · {1:N2} m² · {2:N0} und",
                    MetradosUi.Conteo(l.Count),
                    l.Where(m => m.FuenteCantidad != "Sin dato").Sum(m => m.Area),
                    l.Where(m => m.FuenteCantidad != "Sin dato").Sum(m => m.CantidadLadrillos)),
                Orden = OrdenMetrado.Por<AlbanileriaItemDto>(
                    m => _ordenNivel(m.Nivel),
                    m => m.Clase,
                    m => m.Nombre,
                    m => m.ElementoId)
            };

            // The grouping above reads _ordenNivel through a lambda, so sorting always uses the
            // level order stored by the latest load. Its summary adds area and bricks only for
            // rows whose FuenteCantidad is not "Sin dato".
            MetradosUi.ConfigurarTabla(GridAlbanileria, _revitService, o => ((AlbanileriaItemDto)o).ElementoId,
                "FuenteCantidad", "NotaCalidad");

            // Three facets: brick type sorted alphabetically, and bond and wall class each given a
            // fixed order list.
            _facetas
                .Agregar(new Faceta<AlbanileriaItemDto>("unidad", m => m.TipoLadrillo) { Titulo = Lang.Get("Met_GroupUnit"), Alfabetico = true })
                .Agregar(new Faceta<AlbanileriaItemDto>("aparejo", m => m.Aparejo) { Titulo = Lang.Get("Met_GroupBond"), Orden = MetradosUi.OrdenFijo("Cabeza", "Soga", "Canto") })
                .Agregar(new Faceta<AlbanileriaItemDto>("clase", m => m.Clase) { Titulo = Lang.Get("Met_GroupWallType"), Orden = MetradosUi.OrdenFijo("Portante", "Tabique") });
            // Level and text criteria reach the facet set through Extra, because Aplicar itself
            // only calls Filtrar.
            _facetas.Extra = PasaFiltros;
            // Example: facet rows of 10.00 m² and 4.50 m², the second marked "Sin dato", show
            // 10.00 m².
            _facetas.Medida = l => l.Where(m => m.FuenteCantidad != "Sin dato").Sum(m => m.Area);
            _facetas.Formato = v => $"{v:N2} m²";
            _facetas.Detalle = MetradosUi.Conteo;
            _facetas.TituloTotal = Lang.Get("Albanileria_TotalArea");
            _facetas.TooltipTotal = Lang.Get("Met_ClearFiltersTip");
            // A chip click toggles that chip and reapplies at once; this handler has no _cargado
            // check.
            Chips.ChipPulsado += chip => { _facetas.Alternar(chip); Aplicar(); };

            // Loads only while _cargado is false, so a failed load is retried on the next Loaded
            // event.
            Loaded += (s, e) => { if (!_cargado) CargarMuros(); };
        }

        /// <summary>Vuelve a extraer los muros del modelo.</summary>
        public void RefrescarDatos() => CargarMuros();

        /// <summary>Extrae y filtra contra el documento Revit: cede a la cola de Revit antes de cargar la vista.</summary>
        private void CargarMuros() => RevitDispatcher2.RunOnRevitThread(CargarMurosCore);

        private void CargarMurosCore()
        {
            // Disposed when the method exits, on success and on exception alike.
            using var ocupado = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            try
            {
                // Cleared first, so SelectionChanged events raised while the level combo is
                // refilled do not run Aplicar against a half-built list.
                _cargado = false;
                // Lengths, heights and area are rounded to 2 decimals and thickness to 3, so the
                // grid, totals and export all add rounded figures; 12.3456 m² is stored as 12.35.
                // A null level gets the localized no-level text, so those walls still group,
                // filter and sort.
                _todos = (_albanileriaService?.ExtraerElementos() ?? Enumerable.Empty<Models.Metrados.ElementoAlbanileria>())
                    .Select(e => new AlbanileriaItemDto
                    {
                        ElementoId = e.ElementId,
                        Nombre = e.Nombre,
                        TipoMuro = e.Nombre,
                        Clase = e.TipoMuro, // Portante/Tabique
                        Nivel = e.Nivel ?? Lang.Get("Dashboard_NoLevel"),
                        Largo = Math.Round(e.Longitud, 2),
                        Alto = Math.Round(e.Altura, 2),
                        Espesor = Math.Round(e.Espesor, 3),
                        Area = Math.Round(e.Area, 2),
                        TipoLadrillo = e.TipoLadrillo,
                        Aparejo = e.Aparejo,
                        RendimientoM2 = e.RendimientoLadrilloM2,
                        CantidadLadrillos = e.CantidadLadrillos,
                        VolumenMortero = e.VolumenMortero,
                        CodigoS10 = e.PartidaS10 ?? string.Empty,
                        FuenteCantidad = e.FuenteCantidad,
                        NotaCalidad = e.NotaCalidad
                    })
                    .ToList();

                // Refreshed before Aplicar, so the grouping sorts by the current model's levels.
                _ordenNivel = MetradosUi.OrdenNiveles(_revitService);
                MetradosUi.LlenarNiveles(CmbNivel, _todos.Select(m => m.Nivel), _revitService);

                // Reached only when extraction and level filling both succeeded.
                _cargado = true;
                Aplicar();
            }
            catch (Exception ex)
            {
                // Failures are only logged. Aplicar is not reached, so the grid keeps what it
                // showed before, and _cargado stays false.
                ErrorLogger.Error("MelmeBex", "AlbanileriaControl.CargarMuros",
                    $"Error cargando muros: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Used as the facet set's Extra predicate. A wall must match the level combo, and the
        /// search text is checked with Contiene against name, brick type, bond, class, level and
        /// element id.
        /// </summary>
        private bool PasaFiltros(AlbanileriaItemDto m) =>
            MetradosUi.PasaNivel(CmbNivel, m.Nivel)
            && MetradosUi.Contiene(TxtBuscar.Text, m.Nombre, m.TipoLadrillo, m.Aparejo,
                m.Clase, m.Nivel, m.ElementoId);

        private void Aplicar()
        {
            // Facet selections and PasaFiltros narrow _todos. Mostrar fills the grid and returns
            // the shown rows, which every later action reads from _muros.
            var filtrados = _facetas.Filtrar(_todos);
            _muros = _agrupacion.Mostrar(GridAlbanileria, filtrados);

            TxtCantidadElementos.Text = MetradosUi.Elementos(_muros.Count);
            // Chips are built from the unfiltered list, not from the rows just shown.
            Chips.Mostrar(_facetas.Chips(_todos));
        }

        /// <summary>
        /// Both handlers ignore events until a load has set _cargado.
        /// </summary>
        private void Filtro_Changed(object sender, RoutedEventArgs e) { if (_cargado) Aplicar(); }
        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) { if (_cargado) Aplicar(); }

        private void BtnExtraer_Click(object sender, RoutedEventArgs e) => CargarMuros();

        // Lo seleccionado gana. Sin selección, lo filtrado.
        private List<long> IdsObjetivo() =>
            GridAlbanileria.SelectedItems.Count > 0
                ? GridAlbanileria.SelectedItems.Cast<AlbanileriaItemDto>().Select(m => m.ElementoId).ToList()
                : _muros.Select(m => m.ElementoId).ToList();

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            // With no selection and no filtered rows, an empty id list is passed.
            _revitService?.ShowElements(IdsObjetivo());
        }

        /// <summary>
        /// Isolate the target masonry elements in the view.
        /// </summary>
        private void BtnAislar_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same target ids as selection: the selected rows if any, otherwise all shown
            // rows.
            _revitService?.AislarElementos(IdsObjetivo());
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the shown rows are exported, so an empty filter result exports nothing.
                if (_muros.Count == 0)
                {
                    Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Costos_NoBudgetToExport"), Dialogs.MessageIcon.Warning);
                    return;
                }

                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = $"Metrado_Albanileria_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    Title = Lang.Get("Albanileria_ExportTitle")
                };

                // ShowDialog returns a nullable bool; both false and null count as cancel.
                if (saveDialog.ShowDialog() != true) return;

                // The workbook is disposed after SaveAs, at the end of the try block.
                using var workbook = new XLWorkbook();
                var ws = workbook.AddWorksheet("Metrado Albañilería");

                // Header
                ws.Cell(1, 1).Value = "METRADO DE ALBAÑILERÍA - EVVILIN";
                // The merge spans 13 columns to match the header count.
                ws.Range(1, 1, 1, 13).Merge().Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;

                ws.Cell(2, 1).Value = $"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}";
                ws.Range(2, 1, 2, 3).Merge();

                // Column headers
                var headers = new[] { "Element ID", "Nombre", "Unidad", "Aparejo", "Tipo", "Nivel", "Largo (m)", "Alto (m)", "Espesor (m)", "Área (m²)", "Cant. Ladrillos", "Mortero (m³)", "Origen del dato" };
                // Headers go on row 4, leaving row 3 empty; data starts on row 5.
                for (int i = 0; i < headers.Length; i++)
                {
                    ws.Cell(4, i + 1).Value = headers[i];
                    ws.Cell(4, i + 1).Style.Font.Bold = true;
                    ws.Cell(4, i + 1).Style.Fill.BackgroundColor = XLColor.Orange;
                }

                // Data
                int row = 5;
                // A group header row is written each time the label differs from the previous
                // row's. Labels A, A, B give a header on row 5, data on rows 6–7, a header on row
                // 8 and data on row 9. A group forms one block only if _muros keeps its members
                // together.
                string grupoAbierto = null;
                foreach (var m in _muros)
                {
                    var grupo = _agrupacion.Etiqueta(m);
                    if (grupo != grupoAbierto)
                    {
                        MetradosUi.EncabezadoGrupo(ws, row, headers.Length, grupo);
                        grupoAbierto = grupo;
                        row++;
                    }
                    ws.Cell(row, 1).Value = m.ElementoId;
                    ws.Cell(row, 2).Value = m.Nombre ?? "";
                    ws.Cell(row, 3).Value = m.TipoLadrillo ?? "";
                    ws.Cell(row, 4).Value = m.Aparejo ?? "";
                    ws.Cell(row, 5).Value = m.Clase ?? "";
                    ws.Cell(row, 6).Value = m.Nivel ?? "";
                    ws.Cell(row, 7).Value = m.Largo;
                    ws.Cell(row, 8).Value = m.Alto;
                    ws.Cell(row, 9).Value = m.Espesor;
                    ws.Cell(row, 10).Value = m.Area;
                    ws.Cell(row, 11).Value = m.CantidadLadrillos;
                    ws.Cell(row, 12).Value = m.VolumenMortero;
                    // Gives "Modelo" alone, or "Modelo: note" when a quality note exists.
                    ws.Cell(row, 13).Value = string.IsNullOrEmpty(m.NotaCalidad) ? m.FuenteCantidad : $"{m.FuenteCantidad}: {m.NotaCalidad}";
                    row++;
                }

                // Summary
                var conDatos = _muros.Where(m => m.FuenteCantidad != "Sin dato").ToList();
                // If the last data row was 9, row is 10 here, becomes 12, and the totals fill rows
                // 13–16, leaving rows 10–11 blank.
                row += 2;
                ws.Cell(row, 1).Value = "RESUMEN";
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row + 1, 1).Value = "Área Total:";
                // Area, bricks and mortar leave out "Sin dato" rows, while Total Muros counts
                // every exported wall.
                ws.Cell(row + 1, 2).Value = $"{conDatos.Sum(m => m.Area):N2} m²";
                ws.Cell(row + 2, 1).Value = "Total Ladrillos:";
                ws.Cell(row + 2, 2).Value = $"{conDatos.Sum(m => m.CantidadLadrillos):N0} und";
                ws.Cell(row + 3, 1).Value = "Mortero:";
                ws.Cell(row + 3, 2).Value = $"{conDatos.Sum(m => m.VolumenMortero):N3} m³";
                ws.Cell(row + 4, 1).Value = "Total Muros:";
                ws.Cell(row + 4, 2).Value = _muros.Count;

                // Run after all cells are written, so the widths fit the final content.
                ws.Columns().AdjustToContents();
                workbook.SaveAs(saveDialog.FileName);

                // The message is formatted with the file path and the number of exported walls.
                Dialogs.Show(Lang.Get("Common_Success"), string.Format(Lang.Get("Common_ExportSuccess"), saveDialog.FileName, _muros.Count), Dialogs.MessageIcon.Success);
            }
            catch (Exception ex)
            {
                // Any failure, including dialog or file errors, is shown with its exception
                // message.
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }
    }

    /// <summary>
    /// One grid and export row per masonry element; its Nombre and ElementoId feed search, sorting
    /// and model selection.
    /// </summary>
    public class AlbanileriaItemDto
    {
        public long ElementoId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Filled from the same element name as Nombre. The element's wall type goes into Clase
        /// instead.
        /// </summary>
        public string TipoMuro { get; set; } = string.Empty;
        public string Clase { get; set; } = string.Empty; // Portante o Tabique
        public string Nivel { get; set; } = string.Empty;
        public double Largo { get; set; }
        public double Alto { get; set; }
        public double Espesor { get; set; }
        public double Area { get; set; }
        public string TipoLadrillo { get; set; } = string.Empty;
        public string Aparejo { get; set; } = string.Empty;
        public double RendimientoM2 { get; set; }
        public int CantidadLadrillos { get; set; }
        public double VolumenMortero { get; set; }
        public string CodigoS10 { get; set; } = string.Empty;
        /// <summary>
        /// "Sin dato" in this field removes a row from the area, brick and mortar totals, but not
        /// from counts.
        /// </summary>
        public string FuenteCantidad { get; set; } = "Modelo";
        public string? NotaCalidad { get; set; }
    }
}
