/*
 * Loads door, window or fixed-furniture elements for the selected tab through the injected service
 * on the Revit thread, then filters, groups and shows them in the grid with summary chips. _todos
 * holds the full extraction for the current category, and Aplicar derives _elementos from it by
 * running the facet chips, the level and text filters and the grouping. _elementos therefore
 * matches the grid's rows and their order. Select, isolate and export work from _elementos or the
 * grid selection and never re-read the model. _cargado keeps the filter handlers idle until a load
 * finishes, and a tab change clears the chips before reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Addin.BrickPlacement;
using App.Quantities;
using ClosedXML.Excel;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;
using MelmeBex.UI.Views.Metrados;
using Diagnostics2;
using Microsoft.Win32;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Vista de metrado de carpintería (puertas, ventanas y mueble fijo). Listado
    /// de elementos en grid con cantidad, filtro, resumen, selección y
    /// auto-aislamiento en el documento activo.
    /// Convenciones S10: Partida = Tipo + Material.
    /// </summary>
    public partial class CarpinteriaControl : UserControl, IMetradoRefrescable
    {
        /// <summary>
        /// May be null, in which case CargarDatosCore returns without loading anything.
        /// </summary>
        private readonly ICarpinteriaService _carpinteriaService;
        /// <summary>
        /// Required, so the constructor throws on null; used for level ordering, the level list,
        /// grid setup and model selection.
        /// </summary>
        private readonly RevitDocumentService _revitService;

        /// <summary>
        /// Full extraction for _categoriaActual, replaced on each load; chips are built from this
        /// list rather than the filtered one.
        /// </summary>
        private List<ElementoCarpinteria> _todos = new List<ElementoCarpinteria>();
        /// <summary>
        /// The filtered, grouped list returned by Mostrar, in grid order; it stays empty until the
        /// first load, so export warns before then.
        /// </summary>
        private List<ElementoCarpinteria> _elementos = new List<ElementoCarpinteria>();
        private readonly Agrupacion<ElementoCarpinteria> _agrupacion;
        private readonly Facetas<ElementoCarpinteria> _facetas = new Facetas<ElementoCarpinteria>();
        /// <summary>
        /// Matches a TabItem Tag; any value other than VENTANAS or MUEBLES loads doors.
        /// </summary>
        private string _categoriaActual = "PUERTAS";
        /// <summary>
        /// Returns 0 for every level until a load replaces it with MetradosUi.OrdenNiveles, so
        /// levels don't affect sorting before then.
        /// </summary>
        private Func<string, int> _ordenNivel = a => 0;
        /// <summary>
        /// False during extraction and until a load succeeds; the Loaded and filter handlers check
        /// it.
        /// </summary>
        private bool _cargado;

        public CarpinteriaControl(ICarpinteriaService carpinteriaService, RevitDocumentService revitService)
        {
            InitializeComponent();
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));

            // Servicio inyectado (contrato ICarpinteriaService en Models).
            _carpinteriaService = carpinteriaService;

            // Groups by PartidaS10, labelled with type and material. A group of three units where
            // two pass ResumenDashboard.Suma with 1.89 m² each reads "3 und · 3.78 m²". Rows sort
            // by opening area, then size key, level order, name and ElementId as the last
            // tiebreak.
            _agrupacion = new Agrupacion<ElementoCarpinteria>
            {
                Partida = e => e.PartidaS10 ?? "",
                Tipo = e => e.TipoCarpinteria + " · " + e.Material,
                Resumen = l => $"{l.Sum(e => e.Cantidad)} und · {l.Where(ResumenDashboard.Suma).Sum(e => e.Area):N2} m²",
                Orden = OrdenMetrado.Por<ElementoCarpinteria>(e => e.Ancho * e.Alto, e => Medida(e) ?? "", e => _ordenNivel(e.Nivel), e => e.Nombre, e => e.ElementId)
            };
            // Passes the ElementId selector and the names of the quantity-source and quality-note
            // properties.
            MetradosUi.ConfigurarTabla(GridCarpinteria, _revitService, o => ((ElementoCarpinteria)o).ElementId, nameof(ElementoCarpinteria.FuenteCantidad), nameof(ElementoCarpinteria.NotaCalidad));
            // Type and material chips sort alphabetically and size chips sort by the area parsed
            // back from the key; Medida yields null for elements without positive dimensions.
            _facetas.Agregar(new Faceta<ElementoCarpinteria>("tipo", e => e.TipoCarpinteria) { Titulo = Lang.Get("Met_GroupType"), Alfabetico = true })
                    .Agregar(new Faceta<ElementoCarpinteria>("material", e => e.Material) { Titulo = Lang.Get("Met_GroupMaterial"), Alfabetico = true })
                    .Agregar(new Faceta<ElementoCarpinteria>("medida", Medida) { Titulo = Lang.Get("Met_GroupSize"), Orden = m => AreaDeMedida(m) });
            // Hooks the level combo and search text into facet filtering so they combine with the
            // active chips.
            _facetas.Extra = PasaFiltros;
            // Chip values count units as the sum of Cantidad, while the detail shows only the area
            // of elements passing ResumenDashboard.Suma.
            _facetas.Medida = es => es.Sum(e => e.Cantidad);
            _facetas.Formato = v => string.Format("{0:N0} und", v);
            _facetas.DetalleDe = es => string.Format("{0:N2} m²", es.Where(ResumenDashboard.Suma).Sum(e => e.Area));
            _facetas.TooltipTotal = Lang.Get("Met_ClearFiltersTip");
            // A chip click toggles that chip and rebuilds the grid and chips.
            Chips.ChipPulsado += chip => { _facetas.Alternar(chip); Aplicar(); };

            // Loaded can fire again when the control re-enters the tree; the flag skips
            // re-extraction once data is loaded, but a failed load is retried.
            Loaded += (s, e) => { if (!_cargado) CargarDatos(); };
        }

        // Clave de medida "ANCHO × ALTO" (m, dos decimales) al estilo del panel: la ordena por área y no mezcla tamaños distintos.
        private static string Medida(ElementoCarpinteria e) => e.Ancho > 0 && e.Alto > 0
            ? string.Format("{0:0.00} × {1:0.00}", e.Ancho, e.Alto)
            : (string)null;

        /// <summary>
        /// Reverses Medida: "0.90 × 2.10" splits into two parts that are trimmed and parsed, giving
        /// 1.89. Keys that don't give two numbers get double.MaxValue and sort last.
        /// </summary>
        private static double AreaDeMedida(string medida)
        {
            var partes = medida.Split('×');   // el separador visible es '×' U+00D7 (coincide con el formato del panel)
            return partes.Length == 2 && double.TryParse(partes[0].Trim(), out var a) && double.TryParse(partes[1].Trim(), out var b) ? a * b : double.MaxValue;
        }

        #region Datos y filtros

        /// <summary>
        /// IMetradoRefrescable: refresca los datos de carpintería desde Revit.
        /// </summary>
        public void RefrescarDatos() => CargarDatos();

        /// <summary>
        /// The service reads the model, so the work runs through RunOnRevitThread.
        /// </summary>
        private void CargarDatos() => RevitDispatcher2.RunOnRevitThread(CargarDatosCore);

        private void CargarDatosCore()
        {
            // Overlay global durante extracción + cálculo; se apaga al terminar.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    // Leaves the previous data and _cargado unchanged.
                    if (_carpinteriaService == null) return;
                    // Cleared so that SelectionChanged raised while LlenarNiveles refills CmbNivel
                    // doesn't run Aplicar on half-built state. It is set back only on success; if
                    // extraction throws, filter events stay ignored.
                    _cargado = false;
                    switch (_categoriaActual)
                    {
                        case "VENTANAS":   _todos = _carpinteriaService.ExtraerVentanas().ToList(); break;
                        case "MUEBLES":    _todos = _carpinteriaService.ExtraerMuebles().ToList(); break;
                        default:           _todos = _carpinteriaService.ExtraerPuertas().ToList(); break;
                    }

                    // The total chip's title follows the category.
                    _facetas.TituloTotal = _categoriaActual == "VENTANAS" ? Lang.Get("Carp_TotalWindows")
                                         : _categoriaActual == "MUEBLES" ? Lang.Get("Carp_TotalFurniture")
                                         : Lang.Get("Carp_TotalDoors");
                    // Computed before the level combo and Aplicar so sorting uses model level
                    // order.
                    _ordenNivel = MetradosUi.OrdenNiveles(_revitService);
                    MetradosUi.LlenarNiveles(CmbNivel, _todos.Select(e => e.Nivel), _revitService);
                    // Combines the module label with the current tab header; null-safe when no tab
                    // is selected.
                    Chips.Titulo = Lang.Get("Metrados_Carpentry") + " · " + (TabCarpinteria.SelectedItem as TabItem)?.Header?.ToString()?.Trim();
                    _cargado = true;
                    Aplicar();
                }
                catch (Exception ex)
                {
                    // Errors are only logged and no dialog is shown.
                    ErrorLogger.Error("MelmeBex", nameof(CarpinteriaControl) + ".CargarDatos", "Error cargando datos: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Both the level combo and the text search must pass; the search covers name, material,
        /// type, finish, level and element id.
        /// </summary>
        private bool PasaFiltros(ElementoCarpinteria e)
        {
            if (!MetradosUi.PasaNivel(CmbNivel, e.Nivel)) return false;
            return MetradosUi.Contiene(TxtBuscar.Text, e.Nombre, e.Material, e.TipoCarpinteria, e.Acabado, e.Nivel, e.ElementId);
        }

        private void Aplicar()
        {
            // Applies the active chips together with PasaFiltros.
            var filtrados = _facetas.Filtrar(_todos);

            _elementos = _agrupacion.Mostrar(GridCarpinteria, filtrados);
            TxtCantidadElementos.Text = MetradosUi.Elementos(_elementos.Count);
            // Chips are recomputed from the full list after each change.
            Chips.Mostrar(_facetas.Chips(_todos));
        }

        private void TabCarpinteria_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores SelectionChanged events bubbling from other selectors and those raised
            // before Loaded, when the Loaded handler does the first load.
            if (!ReferenceEquals(e.OriginalSource, TabCarpinteria) || !IsLoaded) return;
            // Reselecting the current category does nothing.
            if (TabCarpinteria.SelectedItem is TabItem tab && tab.Tag is string tag && tag != _categoriaActual)
            {
                _categoriaActual = tag;
                // Chips are cleared because their values belong to the previous category.
                _facetas.Limpiar();
                CargarDatos();
            }
        }

        private void Filtro_Changed(object sender, RoutedEventArgs e) { if (_cargado) Aplicar(); }
        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) { if (_cargado) Aplicar(); }
        /// <summary>
        /// Re-reads the model for the current category while keeping the chips and filters.
        /// </summary>
        private void BtnExtraer_Click(object sender, RoutedEventArgs e) => CargarDatos();
        #endregion

        #region Auto-aislamiento y selección en el modelo activo

        /// <summary>
        /// A non-empty grid selection wins; otherwise every listed, filtered element is targeted.
        /// </summary>
        private List<long> IdsObjetivo() => GridCarpinteria.SelectedItems.Count > 0
            ? GridCarpinteria.SelectedItems.Cast<ElementoCarpinteria>().Select(x => x.ElementId).ToList()
            : _elementos.Select(x => x.ElementId).ToList();

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            _revitService?.ShowElements(IdsObjetivo());
        }

        private void BtnAislar_Click(object sender, RoutedEventArgs e)
        {
            _revitService?.AislarElementos(IdsObjetivo());
        }
        #endregion

        #region Exportar a Excel

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing listed, only a warning is shown and no file is written.
                if (_elementos.Count == 0)
                {
                    Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Costos_NoBudgetToExport"), Dialogs.MessageIcon.Warning);
                    return;
                }

                // The default name carries the category and a timestamp.
                var dlg = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = $"Metrado_Carpinteria_{_categoriaActual}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    Title = Lang.Get("Carp_ExportTitle")
                };
                // Cancelling returns without creating a file.
                if (dlg.ShowDialog() != true) return;

                using (var wb = new XLWorkbook())
                {
                    var ws = wb.AddWorksheet("Carpintería " + _categoriaActual);

                    ws.Cell(1, 1).Value = "METRADO DE CARPINTERÍA (" + _categoriaActual + ") - EVVILIN";
                    // The title spans the twelve data columns.
                    ws.Range(1, 1, 1, 12).Merge().Style.Font.Bold = true;
                    ws.Cell(1, 1).Style.Font.FontSize = 14;
                    ws.Cell(2, 1).Value = $"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}";
                    ws.Range(2, 1, 2, 3).Merge();

                    var cabeceras = new[]
                    {
                        "Element ID", "Nombre", "Tipo", "Material", "Nivel",
                        "Ancho (m)", "Alto (m)", "Área (m²)", "Cantidad",
                        "Acabado", "Partida S10", "Origen del dato"
                    };

                    // Headers go on row 4, leaving row 3 blank.
                    for (int c = 0; c < cabeceras.Length; c++)
                    {
                        ws.Cell(4, c + 1).Value = cabeceras[c];
                        ws.Cell(4, c + 1).Style.Font.Bold = true;
                        ws.Cell(4, c + 1).Style.Fill.BackgroundColor = XLColor.LightBrown;
                    }

                    int fila = 5;
                    // Encabezado de grupo sólo cuando cambia el valor del criterio (las
                    // filas ya vienen ordenadas).
                    string grupo = null;
                    foreach (var item in _elementos)
                    {
                        // _elementos comes in grouped order, so each label forms one contiguous
                        // block and gets one header row.
                        var etiqueta = _agrupacion.Etiqueta(item);
                        if (etiqueta != grupo)
                        {
                            MetradosUi.EncabezadoGrupo(ws, fila, cabeceras.Length, etiqueta);
                            grupo = etiqueta;
                            fila++;
                        }

                        ws.Cell(fila, 1).Value = item.ElementId;
                        ws.Cell(fila, 2).Value = item.Nombre ?? "";
                        ws.Cell(fila, 3).Value = item.TipoCarpinteria ?? "";
                        ws.Cell(fila, 4).Value = item.Material ?? "";
                        ws.Cell(fila, 5).Value = item.Nivel ?? "";
                        ws.Cell(fila, 6).Value = item.Ancho;
                        ws.Cell(fila, 7).Value = item.Alto;
                        ws.Cell(fila, 8).Value = item.Area;
                        ws.Cell(fila, 9).Value = item.Cantidad;
                        ws.Cell(fila, 10).Value = item.Acabado ?? "";
                        ws.Cell(fila, 11).Value = item.PartidaS10 ?? "";
                        // Shows FuenteCantidad alone, or as "FuenteCantidad: NotaCalidad" when a
                        // note exists.
                        ws.Cell(fila, 12).Value = string.IsNullOrEmpty(item.NotaCalidad)
                            ? item.FuenteCantidad
                            : item.FuenteCantidad + ": " + item.NotaCalidad;

                        fila++;
                    }

                    // Resumen y conteo por material y medida
                    fila += 2;
                    ws.Cell(fila, 1).Value = "RESUMEN";
                    ws.Cell(fila, 1).Style.Font.Bold = true;
                    ws.Cell(fila + 1, 1).Value = "Área Total:";
                    // Sums Area over all listed elements, without the ResumenDashboard.Suma filter
                    // used on screen.
                    ws.Cell(fila + 1, 2).Value = $"{_elementos.Sum(c => c.Area):N2} m²";
                    ws.Cell(fila + 2, 1).Value = "Total Elementos:";
                    ws.Cell(fila + 2, 2).Value = _elementos.Sum(c => c.Cantidad);
                    // The breakdown starts after one blank row below the totals.
                    var filaPartida = fila + 4;
                    // Keys look like "Madera 0.90 × 2.10", with "sin medida" for elements without
                    // a size, and are sorted by key text.
                    foreach (var partida in _elementos.GroupBy(c => c.Material + " " + (Medida(c) ?? "sin medida")).OrderBy(g => g.Key))
                    {
                        ws.Cell(filaPartida, 1).Value = partida.Key;
                        ws.Cell(filaPartida, 2).Value = $"{partida.Sum(c => c.Cantidad)} und";
                        filaPartida++;
                    }

                    ws.Columns().AdjustToContents();
                    // Saves to the chosen path before the workbook is disposed.
                    wb.SaveAs(dlg.FileName);
                    Dialogs.Show(Lang.Get("Common_Success"),
                        string.Format(Lang.Get("Common_ExportSuccess"), dlg.FileName, _elementos.Count), Dialogs.MessageIcon.Success);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the save, ends in an error dialog with the exception
                // message.
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }
        #endregion
    }
}
