/*
 * Lists the model's reinforcing steel in a grouped, filterable grid, keeping three views of the
 * data in step: `_todos` holds everything the service extracted, the facet set filters it, and the
 * grouping's `Mostrar` fills the grid and returns the visible rows as `_elementos`. Extraction
 * runs through `RunOnRevitThread` and toggles `_cargado`, so filter events re-run `Aplicar` only
 * once data is in place. Selecting, isolating and exporting all work from `_elementos` or the
 * grid's selection. Weights in group summaries, facet totals and the spreadsheet summary keep only
 * rows passing `ResumenDashboard.Suma` and are scaled by `Factor` when the waste box is ticked.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using MelmeBex.UI.Views.Metrados;
using Microsoft.Win32;

namespace MelmeBex.UI.Views
{
    public partial class AceroControl : UserControl, IMetradoRefrescable
    {
        private readonly IAceroService _aceroService;
        private readonly global::App.Quantities.RevitDocumentService _revitService;

        private readonly Agrupacion<ElementoAcero> _agrupacion;
        private readonly Facetas<ElementoAcero> _facetas = new Facetas<ElementoAcero>();
        /// <summary>
        /// Placeholder that ranks every level as 0 until `ExtraerDatosCore` replaces it; the
        /// grouping's `Orden` lambda reads this field at call time, so the new ranking takes effect
        /// without rebuilding `_agrupacion`.
        /// </summary>
        private Func<string, int> _ordenNivel = n => 0;
        /// <summary>
        /// The rows currently shown, in the order `Mostrar` returned them; target of select,
        /// isolate and export.
        /// </summary>
        private System.Collections.Generic.List<ElementoAcero> _elementos = new System.Collections.Generic.List<ElementoAcero>();
        /// <summary>
        /// Everything from the last successful extraction; facets and chips always start from this
        /// full list.
        /// </summary>
        private System.Collections.Generic.List<ElementoAcero> _todos = new System.Collections.Generic.List<ElementoAcero>();
        /// <summary>
        /// False until an extraction finishes, and set back to false at the start of each one, so
        /// `Filtro_Changed` and `TxtBuscar_TextChanged` skip `Aplicar` while data is being
        /// replaced.
        /// </summary>
        private bool _cargado;

        /// <summary>Desperdicio efectivo (perfil regional, fila de referencia).</summary>
        private static double Desperdicio => RegionProfileContext.Current.Waste.Acero;
        /// <summary>
        /// Read on every use, so ticking the box changes totals at the next `Aplicar`; with a waste
        /// of 0.05, 100 kg is reported as 105 kg.
        /// </summary>
        private double Factor => ChkDesperdicio.IsChecked == true ? 1.0 + Desperdicio : 1.0;

        /// <summary>Diámetro en mm para ordenar por precisión, aunque el
        /// perfil muestre la varilla en pulgadas («1"», «3/4"»). El ancho
        /// canónico de la regional (ø12 mm) manda; una clave desconocida
        /// cae al número en mm del texto o se ordena al final.</summary>
        private static double DiametroMm(string etiqueta)
        {
            // A designation found in the regional profile wins, even if its text also contains an
            // "mm" value.
            var talla = RegionProfileContext.Current.Rebar.Sizes
                .FirstOrDefault(s => s.Designation == etiqueta);
            if (talla != null) return talla.DiameterMm;
            // Fallback: "12,5 mm" captures "12,5", the comma becomes a dot, and it parses
            // invariantly to 12.5; text without an "mm" number returns double.MaxValue and sorts
            // after every known size.
            var m = Regex.Match(etiqueta ?? "", @"(\d+(?:[.,]\d+)?)\s*mm");
            return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var mm) ? mm : double.MaxValue;
        }

        public AceroControl(IAceroService aceroService, global::App.Quantities.RevitDocumentService revitService)
        {
            InitializeComponent();

            _aceroService = aceroService ?? throw new ArgumentNullException(nameof(aceroService));
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));

            // A waste of 0.075 is shown as "7.5" with the "0.#" format, using the current
            // culture's decimal separator.
            ChkDesperdicio.Content = string.Format(Localization.Lang.Get("Met_Waste"), (Desperdicio * 100).ToString("0.#"));

            // Bars are grouped by host element (falling back to the type when the host is null),
            // while other steel types group by type; summaries count all rows but sum only those
            // passing `ResumenDashboard.Suma`, times `Factor`. Ordering keys are diameter, level
            // rank, name, then element id.
            _agrupacion = new Agrupacion<ElementoAcero>
            {
                Partida = e => e.PartidaS10 ?? "",
                Tipo = e => e.TipoAcero == "Varilla" ? (e.ElementoHost ?? e.TipoAcero) : e.TipoAcero,
                Resumen = l => string.Format("{0} · {1:N1} kg",
                    MetradosUi.Conteo(l.Count), l.Where(ResumenDashboard.Suma).Sum(e => e.PesoTotal) * Factor),
                Orden = OrdenMetrado.Por<ElementoAcero>(
                    e => OrdenMetrado.DiametroMm(e.Diametro),
                    e => _ordenNivel(e.Nivel), e => e.Nombre, e => e.ElementId)
            };

            MetradosUi.ConfigurarTabla(DataGridAcero, _revitService, o => ((ElementoAcero)o).ElementId,
                "FuenteCantidad", "NotaCalidad");

            _facetas
                .Agregar(new Faceta<ElementoAcero>("tipo", e => e.TipoAcero)
                {
                    Titulo = Localization.Lang.Get("Met_GroupType"),
                    Orden = MetradosUi.OrdenFijo("Varilla", "Malla")
                })
                .Agregar(new Faceta<ElementoAcero>("diametro", e => e.TipoAcero == "Varilla" ? e.Diametro : null)
                {
                    Titulo = Localization.Lang.Get("Met_GroupDiameter"),
                    Orden = DiametroMm
                })
                .Agregar(new Faceta<ElementoAcero>("host", e => e.ElementoHost)
                {
                    Titulo = Localization.Lang.Get("Met_GroupElement"),
                    Orden = MetradosUi.OrdenFijo(MetradosUi.OrdenEstructural)
                });
            // The level combo and search box reach the facet filtering through `Extra` instead of
            // being chips.
            _facetas.Extra = PasaFiltros;
            _facetas.Medida = es => es.Where(ResumenDashboard.Suma).Sum(e => e.PesoTotal) * Factor;
            _facetas.Formato = v => string.Format("{0:N1} kg", v);
            _facetas.Detalle = MetradosUi.Conteo;
            _facetas.TituloTotal = Localization.Lang.Get("Acero_TotalWeight");
            _facetas.TooltipTotal = Localization.Lang.Get("Met_ClearFiltersTip");

            // A chip click toggles that facet value, then re-filters and redraws grid, count and
            // chips together.
            Chips.ChipPulsado += chip =>
            {
                _facetas.Alternar(chip);
                Aplicar();
            };

            // WPF can raise `Loaded` more than once, for example when the control is re-attached;
            // the flag stops a repeat extraction, while a failed one leaves it false so the next
            // load retries.
            Loaded += (_, _) => { if (!_cargado) ExtraerDatos(); };
        }

        public void RefrescarDatos() => ExtraerDatos();

        private void ExtraerDatos() => Addin.BrickPlacement.RevitDispatcher2.RunOnRevitThread(ExtraerDatosCore);

        private void ExtraerDatosCore()
        {
            // The `using` block closes the busy indicator even when extraction throws.
            using (ContractDocuments.BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            {
                try
        {
                    _cargado = false;
                    // If the service throws, `_todos` keeps its previous contents and `_cargado`
                    // stays false, so filter changes do nothing until a reload succeeds.
                    _todos = _aceroService.ExtraerElementos(new FiltroMetradoDto()).ToList();
                    _ordenNivel = MetradosUi.OrdenNiveles(_revitService);
                    // The level combo is refilled before `_cargado` becomes true, so any selection
                    // change it raises is ignored rather than filtering half-loaded state.
                    MetradosUi.LlenarNiveles(CmbNivel, _todos.Select(e => e.Nivel), _revitService);
                    _cargado = true;
                    Aplicar();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(string.Format(Localization.Lang.Get("Common_ExtractError"), ex.Message), Localization.Lang.Get("Common_Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// A row must pass both the level combo and the free-text match over type, diameter, grade,
        /// host, level, name and id.
        /// </summary>
        private bool PasaFiltros(ElementoAcero e)
            => MetradosUi.PasaNivel(CmbNivel, e.Nivel)
               && MetradosUi.Contiene(TxtBuscar.Text, e.TipoAcero, e.Diametro, e.Grado,
                                      e.ElementoHost, e.Nivel, e.Nombre, e.ElementId);

        private void Aplicar()
        {
            // Chips are built from `_todos`, not from the filtered rows.
            var filtrados = _facetas.Filtrar(_todos);
            _elementos = _agrupacion.Mostrar(DataGridAcero, filtrados);
            TxtCantidadElementos.Text = MetradosUi.Elementos(_elementos.Count);
            Chips.Mostrar(_facetas.Chips(_todos));
        }

        private void Filtro_Changed(object sender, RoutedEventArgs e) { if (_cargado) Aplicar(); }
        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) { if (_cargado) Aplicar(); }

        private void BtnExtraer_Click(object sender, RoutedEventArgs e) => ExtraerDatos();

        /// <summary>
        /// Selected rows win; with no selection every visible row is targeted, and an empty grid
        /// yields an empty list.
        /// </summary>
        private System.Collections.Generic.List<long> IdsObjetivo()
            => DataGridAcero.SelectedItems.Count > 0
                ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<ElementoAcero>(DataGridAcero.SelectedItems), el => el.ElementId))
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_elementos, el => el.ElementId));

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _revitService.ShowElements(IdsObjetivo());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(string.Format(Localization.Lang.Get("Common_SelectError"), ex.Message), Localization.Lang.Get("Common_Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnAislar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _revitService.AislarElementos(IdsObjetivo());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(string.Format(Localization.Lang.Get("Common_IsolateError"), ex.Message), Localization.Lang.Get("Common_Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing visible means nothing to export, so the user is warned and no dialog
                // opens.
                if (_elementos.Count == 0)
                {
                    MessageBox.Show(Localization.Lang.Get("Costos_NoBudgetToExport"), Localization.Lang.Get("Common_Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var dialog = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = string.Format("Metrado_Acero_{0:yyyyMMdd_HHmmss}.xlsx", DateTime.Now),
                    Title = Localization.Lang.Get("Acero_ExportTitle")
                };

                // Cancelling the dialog leaves before any workbook is built.
                if (dialog.ShowDialog() != true)
                    return;

                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var worksheet = workbook.AddWorksheet("Metrado Acero");

                worksheet.Cell(1, 1).Value = "METRADO DE ACERO - EVVILIN";
                // The merge spans 11 columns, matching the header count below.
                worksheet.Range(1, 1, 1, 11).Merge().Style.Font.Bold = true;
                worksheet.Cell(1, 1).Style.Font.FontSize = 14;

                worksheet.Cell(2, 1).Value = $"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}";
                worksheet.Range(2, 1, 2, 3).Merge();

                string[] headers = { "Element ID", "Tipo", "Diámetro", "Grado", "Longitud (m)", "Peso Unit. (kg/m)", "Peso Total (kg)", "Cantidad", "Host", "Nivel", "Origen del dato" };
                for (int i = 0; i < headers.Length; i++)
                {
                    worksheet.Cell(4, i + 1).Value = headers[i];
                    worksheet.Cell(4, i + 1).Style.Font.Bold = true;
                    worksheet.Cell(4, i + 1).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightBlue;
                }

                // Data starts at row 5: title in row 1, date in row 2, row 3 blank, headers in row
                // 4.
                int row = 5;
                string ultimoGrupo = null;
                foreach (var el in _elementos)
                {
                    var grupo = _agrupacion.Etiqueta(el);
                    // A header row is written whenever the label differs from the previous row's,
                    // giving one header per run of equal labels in `_elementos` order.
                    if (grupo != ultimoGrupo)
                    {
                        MetradosUi.EncabezadoGrupo(worksheet, row, headers.Length, grupo);
                        ultimoGrupo = grupo;
                        row++;
                    }
                    worksheet.Cell(row, 1).Value = el.ElementId;
                    worksheet.Cell(row, 2).Value = el.TipoAcero ?? "";
                    worksheet.Cell(row, 3).Value = el.Diametro ?? "";
                    worksheet.Cell(row, 4).Value = el.Grado ?? "";
                    // Row cells hold raw values; only the summary below applies `Factor`.
                    worksheet.Cell(row, 5).Value = el.Longitud;
                    worksheet.Cell(row, 6).Value = el.PesoUnitario;
                    worksheet.Cell(row, 7).Value = el.PesoTotal;
                    worksheet.Cell(row, 8).Value = el.Cantidad;
                    worksheet.Cell(row, 9).Value = el.ElementoHost ?? "";
                    worksheet.Cell(row, 10).Value = el.Nivel ?? "";
                    // Column 11 shows the source alone, or the source followed by ": " and the
                    // quality note when a note exists.
                    worksheet.Cell(row, 11).Value = string.IsNullOrEmpty(el.NotaCalidad)
                        ? el.FuenteCantidad
                        : el.FuenteCantidad + ": " + el.NotaCalidad;
                    row++;
                }

                // Los totales siguen la misma red que la pantalla: solo
                // entran las partidas y la peladura sin partida se aparta.
                var filtradosXls = _elementos.Where(ResumenDashboard.Suma).ToList();
                // Leaves two blank rows between the last data row and the summary.
                row += 2;
                // Example: 1250 kg of summed rows with a 0.05 waste gives 1312.50 kg, written as
                // "1,312.50 kg (1.31 tn)" under an en-US culture.
                double totalKg = filtradosXls.Sum(el => el.PesoTotal) * Factor;
                worksheet.Cell(row, 1).Value = "RESUMEN";
                worksheet.Cell(row, 1).Style.Font.Bold = true;
                worksheet.Cell(row + 1, 1).Value = "Peso Total:";
                worksheet.Cell(row + 1, 2).Value = $"{totalKg:N2} kg ({totalKg / 1000.0:N2} tn)";

                int resumenRow = row + 2;
                // Bars are keyed by "Ø " plus diameter and other types by type name, then sorted
                // as text rather than by `DiametroMm`.
                foreach (var group in filtradosXls.GroupBy(el => el.TipoAcero == "Varilla" ? "Ø " + el.Diametro : el.TipoAcero).OrderBy(g => g.Key))
                {
                    worksheet.Cell(resumenRow, 1).Value = group.Key;
                    worksheet.Cell(resumenRow, 2).Value = $"{group.Sum(el => el.PesoTotal) * Factor:N2} kg";
                    resumenRow++;
                }

                // The waste note goes on the row after the last breakdown line and appears only
                // when the totals include waste.
                if (ChkDesperdicio.IsChecked == true)
                {
                    worksheet.Cell(resumenRow, 1).Value = string.Format(Localization.Lang.Get("Acero_IncludeWaste"), (Desperdicio * 100).ToString("0.#"));
                    worksheet.Cell(resumenRow, 1).Style.Font.Italic = true;
                }

                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(dialog.FileName);

                    // The reported count is every exported row, including those left out of the
                    // totals.
                    System.Windows.MessageBox.Show(string.Format(Localization.Lang.Get("Common_ExportSuccess"), dialog.FileName, _elementos.Count), Localization.Lang.Get("Common_Success"), MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure while building or saving, such as a file held open elsewhere, ends
                // here with no partial success message.
                System.Windows.MessageBox.Show(string.Format(Localization.Lang.Get("Common_ExportError"), ex.Message), Localization.Lang.Get("Common_Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
