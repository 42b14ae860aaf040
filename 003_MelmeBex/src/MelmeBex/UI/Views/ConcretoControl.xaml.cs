/*
 * Shows the concrete elements read from the model in a grouped grid, filtered by level, search
 * text and facet chips, and drives selection, isolation and spreadsheet export from the same
 * visible list. ExtraerDatos hands ExtraerDatosCore to RevitDispatcher2, which loads every element
 * into _todos, rebuilds the level ordering and combo, then calls Aplicar. Aplicar is the single
 * refresh path: it filters _todos through the facets, lets the grouping fill the grid and keeps
 * the ordered result in _elementos, which the buttons and the export read. The _cargado flag stops
 * the filter handlers from applying anything until a load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;
using Addin.BrickPlacement;
using App.Quantities;
using ContractDocuments;
using Diagnostics2;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using MelmeBex.UI.Views.Metrados;

namespace MelmeBex.UI.Views
{
    /// <summary>Concreto: extrae elementos estructurales de concreto con método y aviso de calidad.</summary>
    public partial class ConcretoControl : UserControl, IMetradoRefrescable
    {
        private readonly IConcretoService _concretoService;
        private readonly RevitDocumentService _revitService;
        private readonly Agrupacion<ElementoConcreto> _agrupacion;

        /// <summary>
        /// Read from the current region profile on each access, but used only for the checkbox
        /// label built in the constructor, so that label does not follow later profile changes.
        /// </summary>
        private static double Desperdicio => RegionProfileContext.Current.Waste.Concreto;

        /// <summary>
        /// Ordered visible rows returned by the grouping; the count label, the selection targets
        /// and the export all read this list, not _todos.
        /// </summary>
        private List<ElementoConcreto> _elementos = new List<ElementoConcreto>();
        /// <summary>
        /// Starts as a constant 0 so the grouping's sort works before any load; the Orden lambda
        /// reads this field on every call, so replacing it after extraction changes the sort
        /// without rebuilding _agrupacion.
        /// </summary>
        private Func<string, int> _ordenNivel = _ => 0;
        /// <summary>
        /// Full result of the last extraction, before any level, search or chip filter.
        /// </summary>
        private List<ElementoConcreto> _todos = new List<ElementoConcreto>();
        private readonly Facetas<ElementoConcreto> _facetas = new Facetas<ElementoConcreto>();
        private bool _cargado;

        public ConcretoControl(IConcretoService concretoService, RevitDocumentService revitService)
        {
            InitializeComponent();
            _concretoService = concretoService ?? throw new ArgumentNullException(nameof(concretoService));
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));

            // A null work item becomes an empty string, so all such elements share one group. The
            // group summary counts every row but sums only rows passing ResumenDashboard.Suma,
            // using Volumen so it follows the waste checkbox.
            _agrupacion = new Agrupacion<ElementoConcreto>
            {
                Partida = e => e.PartidaS10 ?? "",
                Tipo = e => e.TipoEstructura,
                Detalle = e => e.ResistenciaConcreto,
                Resumen = l => string.Format("{0} · {1:N2} m³",
                    MetradosUi.Conteo(l.Count), l.Where(ResumenDashboard.Suma).Sum(Volumen)),
                Orden = OrdenMetrado.Por<ElementoConcreto>(
                    e => _ordenNivel(e.Nivel),
                    e => e.ResistenciaConcreto,
                    e => e.Nombre,
                    e => e.ElementId)
            };

            MetradosUi.ConfigurarTabla(DataGridConcreto, _revitService,
                o => ((ElementoConcreto)o).ElementId,
                "FuenteCantidad", "NotaCalidad");
            // A waste fraction of 0.05 gives "5" and 0.075 gives "7.5" through the "0.#" format.
            ChkDesperdicio.Content = string.Format(Lang.Get("Met_Waste"), (Desperdicio * 100).ToString("0.#"));

            _facetas.Agregar(new Faceta<ElementoConcreto>("tipo", e => e.TipoEstructura)
            { Titulo = Lang.Get("Met_GroupElement"), Orden = MetradosUi.OrdenFijo(MetradosUi.OrdenEstructural) });
            _facetas.Agregar(new Faceta<ElementoConcreto>("fc", e => e.ResistenciaConcreto)
            { Titulo = Lang.Get("Met_GroupFc"), Orden = MetradosUi.OrdenNumero });
            // The level and search predicate is given to the facet set, so chip filtering and
            // these filters are combined in Filtrar.
            _facetas.Extra = PasaFiltros;
            // Same Suma rule and Volumen choice as the group summary, so chip totals and group
            // totals agree.
            _facetas.Medida = es => es.Where(ResumenDashboard.Suma).Sum(Volumen);
            _facetas.Formato = v => string.Format("{0:N2} m³", v);
            _facetas.Detalle = MetradosUi.Conteo;
            _facetas.TituloTotal = Lang.Get("Concreto_TotalVolume");
            _facetas.TooltipTotal = Lang.Get("Met_ClearFiltersTip");

            // Not gated by _cargado, since chips are only shown after Aplicar has run on loaded
            // data.
            Chips.ChipPulsado += chip => { _facetas.Alternar(chip); Aplicar(); };
            // Loaded can fire each time the control is shown again; the flag avoids re-extracting
            // then, while a failed load leaves it false so the next Loaded retries.
            Loaded += (s, e) => { if (!_cargado) ExtraerDatos(); };
        }

        /// <summary>
        /// With waste checked, a row with 1.00 m³ and 1.05 m³ with waste gives 1.05; if the waste
        /// volume is 0 it falls back to 1.00.
        /// </summary>
        private double Volumen(ElementoConcreto e)
        {
            return ChkDesperdicio.IsChecked == true && e.VolumenConDesperdicio > 0
                 ? e.VolumenConDesperdicio : e.Volumen;
        }

        /// <summary>
        /// Always re-extracts, even if data is already loaded.
        /// </summary>
        public void RefrescarDatos()
        {
            ExtraerDatos();
        }

        private void ExtraerDatos()
        {
            RevitDispatcher2.RunOnRevitThread(ExtraerDatosCore);
        }

        private void ExtraerDatosCore()
        {
            // The using block ends the busy indicator on both the success and the error path.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    // Cleared first so SelectionChanged events raised while the level combo is
                    // refilled are ignored instead of applying filters to half-built state.
                    _cargado = false;
                    // Waste is always requested, so toggling the checkbox only switches which
                    // stored volume is shown and never triggers a new extraction.
                    _todos = _concretoService.ExtraerElementos(new FiltroMetradoDto { CalcularDesperdicio = true }).ToList();
                    // Must be replaced before Aplicar so the grid is sorted with the levels of the
                    // current model.
                    _ordenNivel = MetradosUi.OrdenNiveles(_revitService);
                    MetradosUi.LlenarNiveles(CmbNivel, _todos.Select(e => e.Nivel), _revitService);

                    _cargado = true;
                    Aplicar();
                }
                catch (Exception ex)
                {
                    // On failure _cargado stays false, so filter changes do nothing until a later
                    // extraction succeeds.
                    Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExtractError"), ex.Message),
                        Dialogs.MessageIcon.Error);
                }
            }
        }

        private bool PasaFiltros(ElementoConcreto e)
        {
            return MetradosUi.PasaNivel(CmbNivel, e.Nivel)
                && MetradosUi.Contiene(TxtBuscar.Text, e.Nombre, e.TipoEstructura,
                    e.TipoFamilia, e.ResistenciaConcreto, e.Nivel, e.ElementId);
        }

        private void Aplicar()
        {
            // Chips are built from _todos rather than from the visible rows, so every facet value
            // stays offered after filtering.
            var visibles = _facetas.Filtrar(_todos);
            _elementos = _agrupacion.Mostrar(DataGridConcreto, visibles);
            TxtCantidadElementos.Text = MetradosUi.Elementos(_elementos.Count);
            Chips.Mostrar(_facetas.Chips(_todos));
        }

        private void Filtro_Changed(object sender, RoutedEventArgs e)
        {
            if (_cargado)
                Aplicar();
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_cargado)
                Aplicar();
        }

        private void BtnExtraer_Click(object sender, RoutedEventArgs e)
        {
            ExtraerDatos();
        }

        private List<long> IdsObjetivo()
        {
            // Selected grid rows win; with nothing selected the whole visible list is the target,
            // so the buttons act on exactly what the filters show.
            return DataGridConcreto.SelectedItems.Count > 0
                ? DataGridConcreto.SelectedItems.Cast<ElementoConcreto>().Select(el => el.ElementId).ToList()
                : _elementos.Select(el => el.ElementId).ToList();
        }

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _revitService.ShowElements(IdsObjetivo());
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_SelectError"), ex.Message),
                    Dialogs.MessageIcon.Error);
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
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_IsolateError"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks the visible list, so an export with filters that hide everything is
                // refused.
                if (_elementos.Count == 0)
                {
                    Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Costos_NoBudgetToExport"),
                        Dialogs.MessageIcon.Warning);
                    return;
                }

                var dialogo = new SaveFileDialog
                {
                    Filter = "Excel Files|*.xlsx",
                    Title = Lang.Get("Concreto_ExportTitle"),
                    FileName = string.Format("Concreto_{0:yyyyMMdd_HHmm}", DateTime.Now)
                };
                // ShowDialog returns a nullable bool; cancel or close yields false or null and
                // ends the export with no file.
                if (dialogo.ShowDialog() != true)
                    return;

                // Only elements passing ResumenDashboard.Suma feed the totals, while every visible
                // element is written as a row.
                var contabilizados = _elementos.Where(ResumenDashboard.Suma).ToList();
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.AddWorksheet("CONCRETO");
                    worksheet.Cell("A1").Value = "METRADO DE CONCRETO - EVVILIN";
                    worksheet.Cell("A1").Style.Font.Bold = true;
                    worksheet.Cell("A1").Style.Font.FontSize = 14;
                    // The title spans columns A to J, matching the ten header columns.
                    worksheet.Range("A1:J1").Merge();

                    worksheet.Cell("A2").Value = string.Format("Fecha: {0:dd/MM/yyyy HH:mm}", DateTime.Now);
                    // This total always uses the waste volume, whatever the checkbox state, while
                    // the count includes uncounted rows too.
                    worksheet.Cell("A3").Value = string.Format("Total: {0} elementos - {1:N2} m³",
                        _elementos.Count, contabilizados.Sum(el => el.VolumenConDesperdicio));

                    int fila = 5;
                    string[] headers = { "ID", "Tipo", "Nombre", "Familia", "Resistencia", "Volumen (m³)",
                        "Vol c/Desp (m³)", "Nivel", "Partida S10", "Origen del dato" };
                    for (int i = 0; i < headers.Length; i++)
                        worksheet.Cell(fila, i + 1).Value = headers[i];
                    worksheet.Range(fila, 1, fila, headers.Length).Style.Font.Bold = true;
                    worksheet.Range(fila, 1, fila, headers.Length).Style.Fill.BackgroundColor = XLColor.LightBlue;
                    fila++;

                    // A group header row is written whenever the label differs from the previous
                    // row's, so a label that reappears after another group gets a second header.
                    string ultimaPartida = null;
                    foreach (var el in _elementos)
                    {
                        string etiqueta = _agrupacion.Etiqueta(el);
                        if (etiqueta != ultimaPartida)
                        {
                            MetradosUi.EncabezadoGrupo(worksheet, fila, headers.Length, etiqueta);
                            ultimaPartida = etiqueta;
                            fila++;
                        }

                        worksheet.Cell(fila, 1).Value = el.ElementId;
                        worksheet.Cell(fila, 2).Value = el.TipoEstructura;
                        worksheet.Cell(fila, 3).Value = el.Nombre;
                        worksheet.Cell(fila, 4).Value = el.TipoFamilia;
                        worksheet.Cell(fila, 5).Value = el.ResistenciaConcreto;
                        worksheet.Cell(fila, 6).Value = el.Volumen;
                        worksheet.Cell(fila, 7).Value = el.VolumenConDesperdicio;
                        worksheet.Cell(fila, 8).Value = el.Nivel;
                        worksheet.Cell(fila, 9).Value = el.PartidaS10;
                        // With a source "Modelo" and note "revisar" the cell reads "Modelo:
                        // revisar"; an empty or null note leaves just the source.
                        worksheet.Cell(fila, 10).Value = string.IsNullOrEmpty(el.NotaCalidad)
                            ? el.FuenteCantidad : el.FuenteCantidad + ": " + el.NotaCalidad;
                        fila++;
                    }

                    // Leaves one blank row between the last element and the totals.
                    fila++;
                    worksheet.Cell(fila, 5).Value = "TOTAL:";
                    worksheet.Cell(fila, 5).Style.Font.Bold = true;
                    worksheet.Cell(fila, 6).Value = contabilizados.Sum(el => el.Volumen);
                    worksheet.Cell(fila, 6).Style.Font.Bold = true;
                    worksheet.Cell(fila, 7).Value = contabilizados.Sum(el => el.VolumenConDesperdicio);
                    worksheet.Cell(fila, 7).Style.Font.Bold = true;

                    // Sized after all rows are written so widths fit the data as well as the
                    // headers.
                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(dialogo.FileName);
                    Dialogs.Show(Lang.Get("Common_Success"),
                        string.Format(Lang.Get("Common_ExportSuccessFile"), dialogo.FileName),
                        Dialogs.MessageIcon.Success);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or saving the workbook, including a file locked by
                // another program, is reported here instead of propagating.
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }
    }
}
