/*
 * Drives the finishes take-off panel. On first show or on demand, it extracts plaster, paint and
 * floor rows once on the Revit thread into _modelados. It then narrows them to the open surface
 * tab in _todos, and through the side facets, level box and search text, into the grouped grid
 * rows kept in _acabados. Each row is one element and one layer, so an element can appear several
 * times. The _cargado flag stops the change handlers from redrawing while lists are rebuilt, and
 * every redraw goes through Aplicar. Selection, isolation and export read these cached rows and
 * never extract again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;
using MelmeBex.UI.Views.Metrados;

namespace MelmeBex.UI.Views
{
    public partial class AcabadosControl : UserControl, IMetradoRefrescable
    {
        private readonly IAcabadosService _acabadosService;
        private readonly global::App.Quantities.RevitDocumentService _revitService;
        /// <summary>
        /// Holds the grid's grouping (by CodigoS10 and layer), its summary text and its sort order;
        /// the export reuses its Ordenar and Etiqueta so the sheet follows the same order and
        /// labels as the grid.
        /// </summary>
        private readonly Agrupacion<AcabadoItemDto> _agrupacion;
        private List<AcabadoItemDto> _acabados = new();   // tabla (filtros + chips)
        private List<AcabadoItemDto> _modelados = new();  // lo extraído del modelo
        private List<AcabadoItemDto> _todos = new();      // la superficie en curso, sin más filtros
        // Facetas laterales: cada filtro lateral es un tipo, no un código nuevo.
        private readonly Facetas<AcabadoItemDto> _facetas = new();
        private OrigenAcabadosDto _origen = new();
        /// <summary>
        /// True only after a load or tab switch has finished; while false, the level box and search
        /// handlers skip Aplicar, and Loaded tries the load again.
        /// </summary>
        private bool _cargado;
        private string _superficie = "Muro";
        /// <summary>
        /// Gives 0 for every level until the first load replaces it; the grouping's sort lambda
        /// reads this field at sort time, so the replacement takes effect without rebuilding
        /// _agrupacion.
        /// </summary>
        private Func<string, int> _ordenNivel = _ => 0;

        public AcabadosControl(IAcabadosService acabadosService, global::App.Quantities.RevitDocumentService revitService)
        {
            InitializeComponent();

            _acabadosService = acabadosService ?? throw new ArgumentNullException(nameof(acabadosService));
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));

            // Counts include unmeasured rows but sums skip them: a group with areas 10 and 5 plus
            // one "Sin dato" row shows a count of 3 with 15.00 m².
            _agrupacion = new Agrupacion<AcabadoItemDto>
            {
                Partida = a => a.CodigoS10 ?? "",
                Tipo = a => a.TipoAcabado,
                Resumen = l => string.Format("{0} · {1:N2} m² · {2:N3} m³",
                    MetradosUi.Conteo(l.Count),
                    l.Where(Medido).Sum(a => a.Area),
                    l.Where(Medido).Sum(a => a.Volumen)),
                Orden = OrdenMetrado.Por<AcabadoItemDto>(
                    a => _ordenNivel(a.Nivel),
                    a => a.Ambiente ?? "",
                    a => a.TipoRevit,
                    a => a.ElementoId)
            };
            MetradosUi.ConfigurarTabla(GridAcabados, _revitService, o => ((AcabadoItemDto)o).ElementoId,
                "FuenteCantidad", "NotaCalidad");

            // Layer values follow the fixed OrdenCapas order, room and material sort
            // alphabetically; a blank room or material maps to null rather than an empty value.
            _facetas
                .Agregar(new Faceta<AcabadoItemDto>("capa", a => a.TipoAcabado)
                    { Titulo = Lang.Get("Met_GroupType"), Orden = MetradosUi.OrdenFijo(OrdenCapas) })
                .Agregar(new Faceta<AcabadoItemDto>("ambiente", a => string.IsNullOrWhiteSpace(a.Ambiente) ? null : a.Ambiente)
                    { Titulo = Lang.Get("Met_GroupRoom"), Alfabetico = true })
                .Agregar(new Faceta<AcabadoItemDto>("material", a => string.IsNullOrWhiteSpace(a.Material) ? null : a.Material)
                    { Titulo = Lang.Get("Met_GroupMaterial"), Alfabetico = true });
            // The level box and search text act as an extra predicate inside the facet filter, and
            // chip figures sum only measured area.
            _facetas.Extra = PasaFiltros;
            _facetas.Medida = es => es.Where(Medido).Sum(a => a.Area);
            _facetas.Formato = v => string.Format("{0:N2} m²", v);
            _facetas.Detalle = MetradosUi.Conteo;
            _facetas.TituloTotal = Lang.Get("Acabados_TotalArea");
            _facetas.TooltipTotal = Lang.Get("Met_ClearFiltersTip");
            // Chip toggles redraw at once, without the _cargado check.
            Chips.ChipPulsado += chip => { _facetas.Alternar(chip); Aplicar(); };
            ConfigurarColumnas();

            // Loads lazily on first show; a failed load leaves _cargado false, so a later Loaded
            // retries.
            Loaded += (_, __) =>
            {
                if (!_cargado) CargarAcabados();
            };
        }

        /// <summary>
        /// Rows with this source stay visible and counted but are left out of every area and volume
        /// sum.
        /// </summary>
        private static bool Medido(AcabadoItemDto a) => a.FuenteCantidad != "Sin dato";

        public void RefrescarDatos() => CargarAcabados();

        /// <summary>
        /// The first load, the refresh call and the extract button all enter here.
        /// </summary>
        private void CargarAcabados() => global::Addin.BrickPlacement.RevitDispatcher2.RunOnRevitThread(CargarAcabadosCore);

        // Pasada única: se extrae al cargar y se reutiliza al cambiar de superficie.
        private void CargarAcabadosCore()
        {
            using (global::ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Failures are only logged, not shown; the panel keeps whatever it displayed
                // before.
                try
                {
                    // Cleared first so selection changes raised while Filtrar refills CmbNivel
                    // don't run Aplicar on half-built data; a single Aplicar runs at the end.
                    _cargado = false;
                    _modelados = Extraer().ToList();
                    // _origen and _ordenNivel are set before MostrarOrigen, Filtrar and Aplicar,
                    // which read them.
                    _origen = _acabadosService?.ObtenerOrigen() ?? new OrigenAcabadosDto();
                    _ordenNivel = MetradosUi.OrdenNiveles(_revitService);
                    MostrarOrigen();
                    Filtrar();
                    _cargado = true;
                    Aplicar();
                }
                catch (Exception ex) { global::Diagnostics2.ErrorLogger.Registrar("MelmeBex", "AcabadosControl.CargarAcabados", "Error cargando acabados: " + ex.Message, ex); }
            }
        }

        // Solo la superficie en curso: sus niveles y sus conteos, sin los filtros laterales.
        private void Filtrar()
        {
            // Exact string match on the open tab's Tag; rows whose Superficie matches no tab never
            // reach the grid, but the export still includes them.
            _todos = _modelados.Where(a => a.Superficie == _superficie).ToList();
            // The level box offers only levels found on the current surface.
            MetradosUi.LlenarNiveles(CmbNivel, _todos.Select(a => a.Nivel), _revitService);
            Chips.Titulo = Lang.Get("Metrados_Finishes") + " · " + (TabAcabados.SelectedItem as TabItem)?.Header?.ToString()?.Trim();
        }

        private IEnumerable<AcabadoItemDto> Extraer()
        {
            if (_acabadosService == null) return Enumerable.Empty<AcabadoItemDto>();
            // Item gives every row with a null level this localized label, so such rows group and
            // filter under one shared level.
            string sinNivel = Lang.Get("Dashboard_NoLevel");

            // Select is deferred: the three service calls run here, but Item runs per row only
            // when CargarAcabadosCore calls ToList.
            var tarrajeo = _acabadosService.ExtraerTarrajeo().Select(t => Item(t, t.TipoTarrajeo, t.TipoRevit,
                t.Material, t.Superficie, t.Ambiente, t.EspesorCm,
                t.Largo, t.Alto, t.Perimetro, t.Area, t.Volumen,
                t.Origen, sinNivel));
            // Every paint subtype other than "Sellador" collapses into the single "Pintura" layer,
            // and the paint colour fills the Material column.
            var pintura = _acabadosService.ExtraerPintura().Select(p => Item(p,
                p.TipoPintura == "Sellador" ? "Sellador" : "Pintura", p.TipoRevit,
                p.Color, p.Superficie, p.Ambiente, p.EspesorCm,
                p.Largo, p.Alto, p.Perimetro, p.Area, p.Volumen,
                p.Origen, sinNivel));
            var pisos = _acabadosService.ExtraerPisos().Select(p => Item(p, p.TipoPiso, p.TipoRevit,
                p.Material, p.Superficie, p.Ambiente, p.EspesorCm,
                p.Largo, p.Alto, p.Perimetro, p.Area, p.Volumen,
                p.Origen, sinNivel));

            // Rows come out plaster first, then paint, then floors. Item rounds each dimension and
            // the area to two decimals but keeps volume unrounded, so two 1.234 m² rows show 1.23
            // each and sum to 2.46.
            return tarrajeo.Concat(pintura).Concat(pisos);
        }

        // Una fila por elemento y por capa: TipoAcabado es la capa (tarrajeo, pintura...).
        private static AcabadoItemDto Item(ElementoBase e, string capa, string tipoRevit, string material,
            string superficie, string ambiente, double espesorCm, double largo, double alto,
            double perimetro, double area, double volumen, string origen, string sinNivel) => new AcabadoItemDto
        {
            ElementoId = e.ElementId,
            Nombre = e.Nombre,
            TipoAcabado = capa,
            TipoRevit = tipoRevit,
            Material = material,
            Superficie = superficie,
            Ambiente = ambiente,
            Nivel = e.Nivel ?? sinNivel,
            Espesor = Math.Round(espesorCm, 2),
            Largo = Math.Round(largo, 2),
            Alto = Math.Round(alto, 2),
            Perimetro = Math.Round(perimetro, 2),
            Area = Math.Round(area, 2),
            Volumen = volumen,
            Origen = origen ?? "",
            CodigoS10 = e.PartidaS10 ?? "",
            FuenteCantidad = e.FuenteCantidad,
            NotaCalidad = e.NotaCalidad
        };

        // Cada superficie lleva su propia geometría: muros, columnas y vigas se miden
        // por largo y alto; cielos y pisos por perímetro.
        private void ConfigurarColumnas()
        {
            // Rebuilt from scratch on each tab change, because the geometry columns differ by
            // surface; the origin column always comes first.
            GridAcabados.Columns.Clear();
            MetradosUi.AgregarColumnaOrigen(GridAcabados, "FuenteCantidad", "NotaCalidad");
            // "Cielo", "Piso" and any other tag take the perimeter branch.
            bool vertical = _superficie is "Muro" or "Columna" or "Viga";

            Columna(Lang.Get("Acabados_Layer"), "TipoAcabado", 0.75, 70);
            Columna(Lang.Get("Acabados_RevitType"), "TipoRevit", 1.1, 90);
            Columna(Lang.Get("Acabados_Material"), "Material", 1.1, 80);
            Columna(Lang.Get("Acabados_Room"), "Ambiente", 1.0, 80);
            Columna(Lang.Get("Inst_HeaderLevel"), "Nivel", 0.85, 70);
            Columna(Lang.Get("Acabados_ThicknessCm"), "Espesor", 0.5, 45, "N2", numero: true);

            if (vertical)
            {
                Columna(Lang.Get("Acabados_LengthM"), "Largo", 0.5, 45, "N2", numero: true);
                Columna(Lang.Get("Acabados_HeightM"), "Alto", 0.5, 45, "N2", numero: true);
            }
            else
            {
                Columna(Lang.Get("Acabados_PerimeterM"), "Perimetro", 0.6, 55, "N2", numero: true);
            }

            // Only the area column uses the strong numeric style.
            Columna("m²", "Area", 0.55, 50, "N2", numero: true, fuerte: true);
            Columna("m³", "Volumen", 0.55, 50, "N3", numero: true);
            Columna(Lang.Get("Acabados_Source"), "Origen", 0.7, 60);
            Columna(Lang.Get("Acabados_ColCodigoS10"), "CodigoS10", 0.55, 55);
            Columna("ID", "ElementoId", 0.5, 55, numero: true);
        }

        /// <summary>
        /// fuerte wins over numero when both are set; FindResource throws if the chosen style key
        /// can't be found.
        /// </summary>
        private void Columna(string encabezado, string ruta, double ancho, double minimo, string formato = null, bool numero = false, bool fuerte = false) =>
            GridAcabados.Columns.Add(new DataGridTextColumn
            {
                Header = encabezado,
                Binding = new System.Windows.Data.Binding(ruta) { StringFormat = formato },
                Width = new DataGridLength(ancho, DataGridLengthUnitType.Star),
                MinWidth = minimo,
                SortMemberPath = ruta,
                ElementStyle = (Style)FindResource(fuerte ? "MetNumeroFuerte" : numero ? "MetNumero" : "MetTexto")
            });

        /// <summary>
        /// A row passes only if it matches the level box and the search text appears in one of
        /// these fields, including the element id.
        /// </summary>
        private bool PasaFiltros(AcabadoItemDto a) =>
            MetradosUi.PasaNivel(CmbNivel, a.Nivel) &&
            MetradosUi.Contiene(TxtBuscar.Text, a.Nombre, a.TipoAcabado, a.TipoRevit, a.Material,
                                a.Ambiente, a.Nivel, a.ElementoId);

        private void MostrarOrigen()
        {
            // The format receives the two counts DeAcabados and DeAcabadosAu.
            if (_origen.HayModelados)
            {
                TxtOrigen.Text = string.Format(
                    Lang.Get("Acabados_OriginModeled"),
                    _origen.DeAcabados, _origen.DeAcabadosAu);
                BadgeOrigen.SetResourceReference(Border.BackgroundProperty, "BadgeGreenBg");
                TxtOrigen.SetResourceReference(TextBlock.ForegroundProperty, "BadgeGreenFg");
            }
            else
            {
                TxtOrigen.Text = Lang.Get("Acabados_OriginNone");
                BadgeOrigen.SetResourceReference(Border.BackgroundProperty, "BadgeOrangeBg");
                TxtOrigen.SetResourceReference(TextBlock.ForegroundProperty, "BadgeOrangeFg");
            }
            BadgeOrigen.ToolTip = Lang.Get(_origen.HayModelados ? "Acabados_OriginModeledTip" : "Acabados_OriginNoneTip");
        }

        private void Aplicar()
        {
            // Facets, level and search apply only to the current surface's rows.
            var filtrados = _facetas.Filtrar(_todos);
            // _acabados keeps exactly what the grid shows, and IdsObjetivo reads it.
            _acabados = _agrupacion.Mostrar(GridAcabados, filtrados);
            TxtCantidadElementos.Text = MetradosUi.Elementos(_acabados.Count);
            // Chips are built from all of _todos, not from the filtered rows.
            Chips.Mostrar(_facetas.Chips(_todos));
        }

        /// <summary>
        /// Fixes the order of layer values in the layer facet.
        /// </summary>
        private static readonly string[] OrdenCapas =
            { "Tarrajeo", "Pasta mural", "Pintura", "Sellador", "Zócalo", "Contrazócalo",
              "Contrapiso", "Pegamento", "Cerámica", "Porcelanato", "Cielo raso" };

        /// <summary>
        /// Array.IndexOf returns -1 for a surface not listed here, so such rows sort ahead of
        /// "Muro" in the export.
        /// </summary>
        private static readonly string[] OrdenFamilias = { "Muro", "Columna", "Viga", "Cielo", "Piso" };

        private void TabAcabados_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so events from nested selectors are ignored, as is the
            // initial selection made before load.
            if (e.OriginalSource != TabAcabados || !IsLoaded) return;

            if (TabAcabados.SelectedItem is TabItem tab
                && tab.Tag is string superficie && superficie != _superficie)
            {
                _superficie = superficie;
                _facetas.Limpiar();       // un filtro de una superficie no aplica a otra
                ConfigurarColumnas();
                // Same guard as in CargarAcabadosCore while the level box is refilled.
                _cargado = false;
                Filtrar();
                _cargado = true;
                Aplicar();
            }
        }
        private void Filtro_Changed(object sender, RoutedEventArgs e) { if (_cargado) Aplicar(); }
        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) { if (_cargado) Aplicar(); }

        private void BtnExtraer_Click(object sender, RoutedEventArgs e) => CargarAcabados();

        /// <summary>
        /// Uses the selected rows, or every shown row when nothing is selected.
        /// </summary>
        private List<long> IdsObjetivo()
        {
            var lista = GridAcabados.SelectedItems.Count > 0
                ? GridAcabados.SelectedItems.OfType<AcabadoItemDto>()
                : (IEnumerable<AcabadoItemDto>)_acabados;
            // A wall with plaster and paint is two rows but one id, so duplicates are removed.
            return lista.Select(a => a.ElementoId).Distinct().ToList();
        }

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e) =>
            _revitService?.ShowElements(IdsObjetivo());

        private void BtnAislar_Click(object sender, RoutedEventArgs e) =>
            _revitService?.AislarElementos(IdsObjetivo());

        // Agrupado por superficie: una fila por elemento y capa, así que el mismo muro
        // aparece una vez con su tarrajeo y otra con su pintura. Ordena el agrupador
        // (nivel natural) dentro de cada superficie y ancla el área a lo medido, no 0 m².
        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Todas las superficies, no sólo la pestaña abierta: el inventario es un entregable.
                var datos = _modelados.OrderBy(a => Array.IndexOf(OrdenFamilias, a.Superficie)).ToList();
                // Checks every surface, so the warning appears only when nothing at all was
                // extracted.
                if (datos.Count == 0)
                {
                    global::Diagnostics2.Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Acabados_Empty"), global::Diagnostics2.Dialogs.MessageIcon.Warning);
                    return;
                }

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = Lang.Get("Filtro_Excel"),
                    FileName = $"Metrado_Acabados_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    Title = Lang.Get("Acabados_ExportTitle")
                };
                // Cancelling the dialog writes nothing.
                if (dialog.ShowDialog() != true) return;

                // Disposed when the try block ends, after SaveAs.
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var ws = workbook.AddWorksheet("Acabados");
                ws.Cell(1, 1).Value = "METRADO DE ACABADOS - EVVILIN";
                // The title spans the 16 header columns.
                ws.Range(1, 1, 1, 16).Merge().Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;
                ws.Cell(2, 1).Value = $"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}";
                ws.Range(2, 1, 2, 3).Merge();

                // Header order matches the data columns 1 to 16 written below.
                var headers = new[] { "Element ID", "Superficie", "Capa", "Tipo Revit", "Material",
                    "Ambiente", "Nivel", "Espesor (cm)", "Largo (m)", "Alto (m)", "Perímetro (m)",
                    "Área (m²)", "Volumen (m³)", "Origen", "Código S10", "Origen del dato" };
                for (int i = 0; i < headers.Length; i++)
                {
                    ws.Cell(4, i + 1).Value = headers[i];
                    ws.Cell(4, i + 1).Style.Font.Bold = true;
                    ws.Cell(4, i + 1).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightPink;
                }

                int fila = 5;
                // GroupBy keeps first-appearance order, so surfaces follow the OrdenFamilias sort
                // above.
                foreach (var superficie in datos.GroupBy(a => a.Superficie))
                {
                    // Each surface takes one header row before its data.
                    MetradosUi.EncabezadoGrupo(ws, fila++, headers.Length, superficie.Key.ToUpperInvariant());
                    string ultimaPartida = null;
                    foreach (var a in _agrupacion.Ordenar(superficie))
                    {
                        string partida = _agrupacion.Etiqueta(a);
                        // A label row is added only when the label changes: labels A, A, B give a
                        // label row, two rows, a label row and one row.
                        if (partida != ultimaPartida)
                        {
                            ws.Cell(fila, 2).Value = partida;
                            ws.Cell(fila, 2).Style.Font.Bold = true;
                            ultimaPartida = partida;
                            fila++;
                        }

                        ws.Cell(fila, 1).Value = a.ElementoId;
                        ws.Cell(fila, 2).Value = a.Superficie;
                        ws.Cell(fila, 3).Value = a.TipoAcabado;
                        ws.Cell(fila, 4).Value = a.TipoRevit;
                        ws.Cell(fila, 5).Value = a.Material;
                        ws.Cell(fila, 6).Value = a.Ambiente ?? "";
                        ws.Cell(fila, 7).Value = a.Nivel;
                        ws.Cell(fila, 8).Value = a.Espesor;
                        ws.Cell(fila, 9).Value = a.Largo;
                        ws.Cell(fila, 10).Value = a.Alto;
                        ws.Cell(fila, 11).Value = a.Perimetro;
                        ws.Cell(fila, 12).Value = a.Area;
                        ws.Cell(fila, 13).Value = a.Volumen;
                        ws.Cell(fila, 14).Value = a.Origen;
                        ws.Cell(fila, 15).Value = a.CodigoS10;
                        // A source "X" with note "Y" is written as "X: Y"; with no note only "X".
                        ws.Cell(fila, 16).Value = string.IsNullOrEmpty(a.NotaCalidad)
                            ? a.FuenteCantidad : a.FuenteCantidad + ": " + a.NotaCalidad;
                        fila++;
                    }
                }

                // The layer summary uses only measured rows.
                var medidos = datos.Where(Medido).ToList();
                fila += 2;
                ws.Cell(fila, 1).Value = "RESUMEN POR CAPA";
                ws.Cell(fila, 1).Style.Font.Bold = true;
                // Keys sort as plain strings, not by OrdenFamilias, so "Cielo · …" lands before
                // "Muro · …".
                foreach (var grupo in medidos.GroupBy(a => a.Superficie + " · " + a.TipoAcabado).OrderBy(g => g.Key))
                {
                    fila++;
                    ws.Cell(fila, 1).Value = grupo.Key;
                    // Totals are written as formatted text with the unit appended, not as numbers.
                    ws.Cell(fila, 2).Value = $"{grupo.Sum(a => a.Area):N2} m²";
                    ws.Cell(fila, 3).Value = $"{grupo.Sum(a => a.Volumen):N3} m³";
                }

                ws.Columns().AdjustToContents();
                workbook.SaveAs(dialog.FileName);
                // datos.Count counts rows (element by layer), not distinct elements.
                global::Diagnostics2.Dialogs.Show(Lang.Get("Common_Success"), string.Format(Lang.Get("Common_ExportSuccess"), dialog.FileName, datos.Count), global::Diagnostics2.Dialogs.MessageIcon.Success);
            }
            catch (Exception ex)
            {
                // This catch also covers save failures, such as a file open elsewhere.
                global::Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message), global::Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
    }
}
