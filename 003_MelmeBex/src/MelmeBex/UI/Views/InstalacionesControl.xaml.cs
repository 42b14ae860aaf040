/*
 * Loads plumbing or electrical takeoff items from the installations service on the Revit thread,
 * maps them to row DTOs and keeps the unfiltered list in _todos. Every filter or chip change runs
 * Aplicar. Aplicar passes _todos through the facets, which also call PasaFiltros for level and
 * text, groups the result into the grid and keeps it in _elementos. Select, isolate and export all
 * read _elementos or the grid selection, so they follow the last Aplicar. _cargado keeps the
 * filter handlers idle until a load has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Quantities;
using Addin.BrickPlacement;
using ContractDocuments;
using Diagnostics2;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;
using MelmeBex.UI.Views.Metrados;
using ClosedXML.Excel;

namespace MelmeBex.UI.Views
{
    public partial class InstalacionesControl : UserControl, IMetradoRefrescable
    {
        /// <summary>
        /// May be null. In that case CargarDatosCore returns at once and the grid stays empty.
        /// </summary>
        private readonly IInstalacionesService _instalacionesService;
        private readonly RevitDocumentService _revitService;
        private readonly Agrupacion<InstalacionItemDto> _agrupacion;
        private readonly string _categoria;
        /// <summary>
        /// Rows currently shown, after filtering and grouping, in grid order. IdsObjetivo and the
        /// export read this list.
        /// </summary>
        private List<InstalacionItemDto> _elementos = new();
        /// <summary>
        /// Starts as a constant 0 so sorting works before any levels are known. CargarDatosCore
        /// replaces it, and the ordering lambda reads the field each time, so it picks up the new
        /// value.
        /// </summary>
        private Func<string, int> _ordenNivel = _ => 0;

        // Todos los elementos (sin filtro) e interruptores de faceta
        private List<InstalacionItemDto> _todos = new();
        private readonly Facetas<InstalacionItemDto> _facetas = new();
        /// <summary>
        /// Set to false while a load is running and to true only after the level combo is filled.
        /// Handlers check it so events raised while the combo is being refilled do not call
        /// Aplicar.
        /// </summary>
        private bool _cargado;

        /// <summary>
        /// Any categoriaInicial other than "SANITARIO" is treated as electrical: title, extraction
        /// call, file name and header colour.
        /// </summary>
        public InstalacionesControl(IInstalacionesService instalacionesService, RevitDocumentService revitService,
            string categoriaInicial = "SANITARIO")
        {
            InitializeComponent();
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));
            _instalacionesService = instalacionesService;
            _categoria = categoriaInicial;
            TxtTitulo.Text = Localization.Lang.Get(_categoria == "SANITARIO" ? "Metrados_Plumbing" : "Metrados_Electrical");
            Chips.Titulo = TxtTitulo.Text;
            // Rows group by budget code (null becomes ""), then by type, and only linear items
            // carry their system as detail. Sort keys run system order, system name, material,
            // diameter in mm, level order, name, then id. Each later key only breaks ties left by
            // the earlier ones.
            _agrupacion = new Agrupacion<InstalacionItemDto>
            {
                Partida = e => e.CodigoS10 ?? "",
                Tipo = e => e.Tipo,
                Detalle = e => e.EsLineal ? e.Sistema : null,
                Resumen = l => MetradosUi.Conteo(l.Count) + " · " + Valor(l),
                Orden = OrdenMetrado.Por<InstalacionItemDto>(e => OrdenMetrado.Sistema(e.Sistema), e => e.Sistema,
                    e => e.Material, e => OrdenMetrado.DiametroMm(e.Diametro), e => _ordenNivel(e.Nivel), e => e.Nombre, e => e.ElementId)
            };
            MetradosUi.ConfigurarTabla(GridInstalaciones, _revitService, o => ((InstalacionItemDto)o).ElementId,
                "FuenteCantidad", "NotaCalidad");

            // Material and diameter map blank text to null rather than to an empty value. Types
            // are ordered by the fixed list given here.
            _facetas
                .Agregar(new Faceta<InstalacionItemDto>("tipo", e => e.Tipo)
                {
                    Titulo = Localization.Lang.Get("Met_GroupType"),
                    Orden = MetradosUi.OrdenFijo("Tubería", "Accesorio", "Aparato",
                        "Rociador",
                        "Ducto", "Accesorio de ducto", "Terminal de aire", "Equipo HVAC",
                        "Cable", "Tablero", "Luminaria", "Tomacorriente", "Interruptor", "Timbre",
                        "Punto de Red", "Punto Telefónico", "Punto TV/Cable", "Sensor", "Detector de Humo",
                        "Detector/Alarma", "Caja de paso")
                })
                .Agregar(new Faceta<InstalacionItemDto>("sistema", e => e.Sistema)
                {
                    Titulo = Localization.Lang.Get("Met_GroupSystem"), Orden = k => OrdenMetrado.Sistema(k)
                })
                .Agregar(new Faceta<InstalacionItemDto>("material", e => string.IsNullOrWhiteSpace(e.Material) ? null : e.Material)
                {
                    Titulo = Localization.Lang.Get("Met_GroupMaterial"), Alfabetico = true
                })
                .Agregar(new Faceta<InstalacionItemDto>("diametro", e => string.IsNullOrWhiteSpace(e.Diametro) ? null : e.Diametro)
                {
                    Titulo = Localization.Lang.Get("Met_GroupDiameter"), Orden = OrdenMetrado.DiametroMm
                });
            // Each facet filter also applies the panel's level and text filters. Counts are
            // element counts, and the value text comes from Valor.
            _facetas.Extra = PasaFiltros;
            _facetas.Medida = es => es.Count();
            _facetas.ValorDe = Valor;
            _facetas.Detalle = MetradosUi.Conteo;
            _facetas.TituloTotal = Localization.Lang.Get("Inst_TotalElements");
            _facetas.TooltipTotal = Localization.Lang.Get("Met_ClearFiltersTip");

            // A chip click toggles that facet and reapplies at once. Before the first load, _todos
            // is empty, so the result is an empty grid.
            Chips.ChipPulsado += chip => { _facetas.Alternar(chip); Aplicar(); };
            // Loaded can fire again whenever the control is shown. The flag stops a reload once
            // data is in, but a failed load leaves it false, so the next Loaded retries.
            Loaded += (s, e) => { if (!_cargado) CargarDatos(); };
        }

        /// <summary>"32.6 ml · 37 und" — cada especie en su unidad, con la cantidad.</summary>
        private static string Valor(List<InstalacionItemDto> items)
        {
            // Items with that source value count in neither sum. Example: pipes of 12.3 and 20.3 m
            // plus 37 fittings give "32.6 ml · 37 und". Only pipes totalling 12.35 gives "12.35
            // ml" (two decimals when alone). An empty list gives "0 und".
            var utiles = items.Where(i => i.FuenteCantidad != "Sin dato").ToList();
            double ml = utiles.Where(i => i.EsLineal).Sum(i => i.Longitud);
            int und = utiles.Where(i => !i.EsLineal).Sum(i => i.Cantidad);
            if (ml > 0 && und > 0) return $"{ml:N1} ml · {und} und";
            return ml > 0 ? $"{ml:N2} ml" : $"{und} und";
        }

        public void RefrescarDatos() => CargarDatos();

        /// <summary>
        /// Runs on the Revit thread because extraction reads the model.
        /// </summary>
        private void CargarDatos() => RevitDispatcher2.RunOnRevitThread(CargarDatosCore);

        private void CargarDatosCore()
        {
            using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            {
            try
            {
                if (_instalacionesService == null) return;
                // Cleared first so the SelectionChanged events raised by refilling CmbNivel are
                // ignored.
                _cargado = false;
                string sinNivel = Localization.Lang.Get("Dashboard_NoLevel");
                // Lengths are rounded to 2 decimals here, so grid, sums and export all use the
                // same figure. A null level becomes the localized no-level text, so filtering and
                // grouping always have a key. For electrical items, an empty diameter falls back
                // to the calibre, which then feeds the diameter column and facet.
                _todos = _categoria == "SANITARIO"
                    ? _instalacionesService.ExtraerSanitarios(null).Select(i => new InstalacionItemDto
                    {
                        ElementId = i.ElementId, Tipo = i.TipoElemento, Nombre = i.Nombre, Sistema = i.Sistema,
                        Material = i.Material, Diametro = i.Diametro, Longitud = Math.Round(i.Longitud, 2),
                        Cantidad = i.Cantidad, Nivel = i.Nivel ?? sinNivel, CodigoS10 = i.PartidaS10 ?? "",
                        FuenteCantidad = i.FuenteCantidad, NotaCalidad = i.NotaCalidad
                    }).ToList()
                    : _instalacionesService.ExtraerElectricos(null).Select(i => new InstalacionItemDto
                    {
                        ElementId = i.ElementId, Tipo = i.TipoElemento, Nombre = i.Nombre, Sistema = i.Sistema,
                        Material = i.Material, Diametro = string.IsNullOrEmpty(i.Diametro) ? i.Calibre : i.Diametro,
                        Longitud = Math.Round(i.Longitud, 2), Cantidad = i.Cantidad, Nivel = i.Nivel ?? sinNivel, CodigoS10 = i.PartidaS10 ?? "",
                        FuenteCantidad = i.FuenteCantidad, NotaCalidad = i.NotaCalidad
                    }).ToList();
                // Must run before Aplicar so the new level order is used when sorting.
                _ordenNivel = MetradosUi.OrdenNiveles(_revitService);
                MetradosUi.LlenarNiveles(CmbNivel, _todos.Select(e => e.Nivel), _revitService);
                // Set just before Aplicar so later filter events act normally.
                _cargado = true;
                Aplicar();
            }
            catch (Exception ex) { ErrorLogger.Log("MelmeBex", "InstalacionesControl.CargarDatos", $"Error cargando datos: {ex.Message}", ex); }
            }
        }

        /// <summary>Filtros del panel (nivel y búsqueda de texto); las facetas, aparte.</summary>
        private bool PasaFiltros(InstalacionItemDto e)
            => MetradosUi.PasaNivel(CmbNivel, e.Nivel)
               && MetradosUi.Contiene(TxtBuscar.Text, e.Nombre, e.Tipo, e.Sistema, e.Material, e.Diametro, e.Nivel, e.ElementId);

        /// <summary>
        /// The chips get the unfiltered list, and _facetas decides what each chip counts.
        /// </summary>
        private void Aplicar()
        {
            var filtrados = _facetas.Filtrar(_todos);
            _elementos = _agrupacion.Mostrar(GridInstalaciones, filtrados);
            TxtCantidadElementos.Text = MetradosUi.Elementos(_elementos.Count);
            Chips.Mostrar(_facetas.Chips(_todos));
        }

        /// <summary>
        /// Both handlers ignore events until a load completes.
        /// </summary>
        private void Filtro_Changed(object sender, RoutedEventArgs e) { if (_cargado) Aplicar(); }
        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) { if (_cargado) Aplicar(); }
        private void BtnExtraer_Click(object sender, RoutedEventArgs e) => CargarDatos();

        /// <summary>Filas seleccionadas en la grilla; si no hay ninguna, todas las filtradas.</summary>
        private List<long> IdsObjetivo()
            => GridInstalaciones.SelectedItems.Count > 0
                ? GridInstalaciones.SelectedItems.Cast<InstalacionItemDto>().Select(x => x.ElementId).ToList()
                : _elementos.Select(x => x.ElementId).ToList();

        /// <summary>
        /// Targets the grid selection, or every filtered row when nothing is selected.
        /// </summary>
        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            _revitService?.ShowElements(IdsObjetivo());
        }

        private void BtnAislar_Click(object sender, RoutedEventArgs e)
        {
            _revitService?.AislarElementos(IdsObjetivo());
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks the filtered rows, so a filter that hides everything also blocks the
                // export.
                if (_elementos.Count == 0)
                {
                    Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Costos_NoBudgetToExport"), Dialogs.MessageIcon.Warning);
                    return;
                }

                string tipoLabel = _categoria == "SANITARIO" ? "Sanitarias" : "Eléctricas";
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = $"Metrado_Instalaciones_{tipoLabel}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    Title = TxtTitulo.Text
                };
                // Cancelling returns before any workbook is created.
                if (dlg.ShowDialog() != true) return;

                // Disposed when the try block ends, whether it succeeds or fails.
                using var wb = new XLWorkbook();
                var ws = wb.AddWorksheet("Instalaciones " + tipoLabel);

                ws.Cell(1, 1).Value = $"METRADO DE INSTALACIONES {tipoLabel.ToUpper()} - EVVILIN";
                // The merge spans 11 columns to match the header count.
                ws.Range(1, 1, 1, 11).Merge().Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;
                ws.Cell(2, 1).Value = $"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}";
                ws.Range(2, 1, 2, 3).Merge();

                // Cells 1 to 11 written in the loop below follow this order, so a new column must
                // be added in both places.
                string[] headers = { "Element ID", "Tipo", "Nombre", "Sistema", "Material", "Diámetro", 
                                     "Longitud (m)", "Nivel", "Cantidad", "Código S10", "Origen del dato" };
                var headerColor = _categoria == "SANITARIO" ? XLColor.LightCyan : XLColor.LightYellow;
                for (int h = 0; h < headers.Length; h++)
                {
                    ws.Cell(4, h + 1).Value = headers[h];
                    ws.Cell(4, h + 1).Style.Font.Bold = true;
                    ws.Cell(4, h + 1).Style.Fill.BackgroundColor = headerColor;
                }

                // Data starts at row 5, leaving row 3 blank.
                int row = 5;
                string cabecera = null;
                foreach (var item in _elementos)
                {
                    // El Excel replica el corte del informe: la partida y recién por dentro el modelo
                    string cab = _agrupacion.Etiqueta(item);
                    // _elementos is already in grouped order, so a header row is written only when
                    // the label changes. Labels A, A, B give a header, two rows, a header, one
                    // row.
                    if (cab != cabecera) { MetradosUi.EncabezadoGrupo(ws, row, headers.Length, cab); cabecera = cab; row++; }
                    ws.Cell(row, 1).Value = item.ElementId;
                    ws.Cell(row, 2).Value = item.Tipo ?? "";
                    ws.Cell(row, 3).Value = item.Nombre ?? "";
                    ws.Cell(row, 4).Value = item.Sistema ?? "";
                    ws.Cell(row, 5).Value = item.Material ?? "";
                    ws.Cell(row, 6).Value = item.Diametro ?? "";
                    ws.Cell(row, 7).Value = item.Longitud;
                    ws.Cell(row, 8).Value = item.Nivel ?? "";
                    ws.Cell(row, 9).Value = item.Cantidad;
                    ws.Cell(row, 10).Value = item.CodigoS10 ?? "";
                    // Origen del dato y salvedad
                    ws.Cell(row, 11).Value = string.IsNullOrEmpty(item.NotaCalidad)
                        ? item.FuenteCantidad : $"{item.FuenteCantidad}: {item.NotaCalidad}";
                    row++;
                }

                // Leaves two blank rows between the data and the summary.
                row += 2;
                ws.Cell(row, 1).Value = "RESUMEN POR TIPO";
                ws.Cell(row, 1).Style.Font.Bold = true;
                // One line per type, sorted by type name, with the same mixed ml/und text as
                // Valor.
                foreach (var g in _elementos.GroupBy(e => e.Tipo).OrderBy(g => g.Key))
                {
                    row++;
                    ws.Cell(row, 1).Value = g.Key;
                    ws.Cell(row, 2).Value = Valor(g.ToList());
                }

                // Column widths are fitted after all rows exist, so both the data and the summary
                // count.
                ws.Columns().AdjustToContents();
                wb.SaveAs(dlg.FileName);
                // The message reports the summed Cantidad of the exported rows.
                Dialogs.Show(Lang.Get("Common_Success"),
                    string.Format(Lang.Get("Common_ExportSuccess"), dlg.FileName, _elementos.Sum(n => n.Cantidad)),
                    Dialogs.MessageIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure from building or saving the workbook is reported here, and the file
                // may not exist.
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }
    }
}
