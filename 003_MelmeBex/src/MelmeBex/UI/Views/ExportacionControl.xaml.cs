/*
 * Backs the export panel: it pulls the model's full quantity takeoff through an optional
 * orchestrator service, shows its totals as summary chips with a quality line, and turns the same
 * cached takeoff into Excel, PDF, S10, CSV, BC3 or IFC files through an export service. Every
 * export follows one path: ask for a file name first, then build the report and a configuration
 * from the form, call the service, and on success add an entry to the top of an in-memory history
 * list. The cached takeoff and its totals are shared by the summary, the exports and the baseline
 * save and compare, which rebuild them when no takeoff has been loaded yet. Export and baseline
 * handlers hand their work to RevitDispatcher2.RunOnRevitThread instead of running it inline.
 */
using Addin.BrickPlacement;
using RevitDispatcher2 = Addin.BrickPlacement.RevitDispatcher2;
using App.Quantities;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Metrados;
using MelmeBex.UI.Views.Metrados;
using ContractDocuments;
using Diagnostics2;
using Excavation;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MelmeBex.UI.Views
{
    public partial class ExportacionControl : UserControl, IMetradoRefrescable
    {
        /// <summary>
        /// Null when the control is built with the parameterless constructor or the Revit service
        /// has no document; the summary, the Costs button and file names then fall back to
        /// defaults.
        /// </summary>
        private readonly Document? _doc;
        /// <summary>
        /// Set twice when the service constructor is used: first to a new ExportService by the
        /// chained parameterless constructor, then to the injected service.
        /// </summary>
        private readonly IExportacionService _exportService;
        /// <summary>
        /// Starts empty on every construction; entries are only added by successful exports in this
        /// control, newest at index 0.
        /// </summary>
        private ObservableCollection<ExportacionHistorialItem> _historial;
        /// <summary>
        /// Last takeoff extracted by CargarResumen, reused by PrepararDatosExportacionReal and
        /// TotalesActuales; null until an extraction succeeds.
        /// </summary>
        private MetradosCompletoDto? _datos;
        /// <summary>
        /// Starts zeroed so the baseline dictionary never reads null totals.
        /// </summary>
        private TotalesMetrado _totales = new();

        /// <summary>
        /// Parameterless path used by the designer or by callers without services; it wires the
        /// history list but loads no summary, since no document is known.
        /// </summary>
        public ExportacionControl()
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            _historial = new ObservableCollection<ExportacionHistorialItem>();
            _exportService = new ExportService();
            // Binding the collection once means later Insert calls show up in the list without
            // rebinding.
            ListHistorial.ItemsSource = _historial;
        }

        /// <summary>
        /// Chaining to this() runs InitializeComponent first, so the named controls exist before
        /// the title and summary are written into them.
        /// </summary>
        public ExportacionControl(IExportacionService exportService, RevitDocumentService revitService) : this()
        {
            _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
            _doc = revitService.Document;
            // Without a document, the project field, summary and history placeholder are left as
            // the XAML defines them.
            if (_doc != null)
            {
                TxtProyecto.Text = _doc.Title ?? "Proyecto Sin Nombre";
                CargarResumen();
                CargarHistorial();
            }
        }

        /// <summary>Al navegar a esta sección, recalcula el resumen en vivo.</summary>
        public void RefrescarDatos() => CargarResumen();

        /// <summary>
        /// Re-extracts the whole takeoff and redraws the chips; also called on navigation, on the
        /// refresh button and lazily by TotalesActuales.
        /// </summary>
        private void CargarResumen()
        {
            // The busy indicator is a using scope, so it ends when the method returns, including
            // after a logged exception.
            using var busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            try
            {
                _datos = ExtraerMetrado();
                // A failed extraction gives a zeroed TotalesMetrado, so the chips show 0.00 rather
                // than stale numbers.
                _totales = _datos != null ? ResumenDashboard.Totales(_datos) : new TotalesMetrado();
                var t = _totales;
                // The first chip is built inline because it also opens the chapter group with a
                // title; the Chip helper sets only title, value and accent.
                Chips.Mostrar(new[] {
                    new ChipResumen { Titulo = MelmeBex.Localization.Lang.Get("Export_Concrete"), Valor = $"{t.VolumenConcreto:N2} m³",      AcentoClave = "AccentBlue", InicioGrupo = true, GrupoTitulo = MelmeBex.Localization.Lang.Get("Met_GroupChapter") },
                    Chip(MelmeBex.Localization.Lang.Get("Export_Steel"),    $"{t.PesoAcero:N1} kg",        "AccentOrange"),
                    Chip(MelmeBex.Localization.Lang.Get("Export_Formwork"),  $"{t.AreaEncofrado:N2} m²",    "AccentPurple"),
                    Chip(MelmeBex.Localization.Lang.Get("Export_Masonry"),   $"{t.AreaAlbanileria:N2} m²",  "AccentTeal"),
                    Chip(MelmeBex.Localization.Lang.Get("Export_Finishes"),  $"{t.AreaAcabados:N2} m²",     "AccentPink"),
                    Chip(MelmeBex.Localization.Lang.Get("Export_Carpentry"), $"{t.UnidadesCarpinteria} und", "AccentGreen"),
                    Chip(MelmeBex.Localization.Lang.Get("Metrados_Plumbing"), $"{t.PuntosSanitarios} pts",  "MacOSBlue"),
                    Chip(MelmeBex.Localization.Lang.Get("Metrados_Electrical"), $"{t.PuntosElectricos} pts", "AccentOrange")
                });

                // The quality line is empty when there is no quality data or its Total is zero or
                // less; otherwise PorcentajeReal is rounded to a whole number, e.g. 87.6 shows as
                // 88.
                var c = _datos?.CalidadGlobal;
                TxtCalidad.Text = c == null || c.Total <= 0
                    ? "" : string.Format(MelmeBex.Localization.Lang.Get("Export_QualitySummary"), c.Total, c.PorcentajeReal.ToString("0"), c.SinMedida);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the chips and quality text keep whatever they last
                // showed.
                ErrorLogger.Error("MelmeBex", "ExportacionControl.CargarResumen", $"Error cargando resumen: {ex.Message}", ex);
            }
        }

        private static ChipResumen Chip(string titulo, string valor, string acento) =>
            new() { Titulo = titulo, Valor = valor, AcentoClave = acento };

        /// <summary>
        /// Returns null instead of throwing when the orchestrator is not registered or reports
        /// failure, and logs a warning in both cases; callers treat null as an empty takeoff.
        /// </summary>
        private static MetradosCompletoDto? ExtraerMetrado()
        {
            var orch = AppServices.ResolveOptional<Models.Metrados.IMetradosOrchestrator>();
            if (orch == null)
            {
                AppLogger.LogWarning("Orquestador de metrados no disponible: la exportacion saldria vacia");
                return null;
            }
            // Both arguments are null and the cancellation token is default, so the extraction
            // cannot be cancelled from here.
            var r = orch.ExtraerTodo(null, null, default);
            if (r.IsSuccess && r.Value != null) return r.Value;
            AppLogger.LogWarning("No se pudo extraer el metrado para exportar: " + r.ErrorMessage);
            return null;
        }

        /// <summary>
        /// Only toggles the empty-history placeholder against the current count; nothing is read
        /// from disk.
        /// </summary>
        private void CargarHistorial()
        {
            TxtSinHistorial.Visibility = _historial.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Construye el objeto de datos de la exportación a partir del metrado real del modelo,
        /// incluido el desglose de calidad (cuántos elementos son medición real vs. suposición).
        /// </summary>
        private TakeoffReport PrepararDatosExportacionReal()
        {
            // Prefers the cached takeoff; a fresh extraction here is used for this export only and
            // is not stored back into _datos.
            try
            {
                var datos = _datos ?? ExtraerMetrado();
                // With no takeoff at all an empty report carrying only the project name and the
                // current time is returned, so the export still writes a file.
                if (datos == null) return new TakeoffReport { NombreProyecto = TxtProyecto.Text, FechaExportacion = DateTime.Now };

                // The project name comes from the text box, so edits made by the user override the
                // document title.
                var resultado = TakeoffReport.Create(datos, TxtProyecto.Text);

                AppLogger.LogInfo(
                    $"Exportacion: {resultado.TotalElementos} elementos, " +
                    $"{resultado.Calidad.PorcentajeReal:F0} % desde el modelo, " +
                    $"{resultado.Calidad.Supuestos} supuestos");

                return resultado;
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning("Error preparando datos de exportación: " + ex.Message);
                // Any failure while building the report is logged as a warning and passed on to
                // the calling export, which shows the error to the user.
                throw;
            }
        }

        /// <summary>
        /// Reads the whole form at call time, so every export reflects the checkboxes and text
        /// fields as they are when the file name is chosen.
        /// </summary>
        private ConfiguracionExportacionDto CrearConfigExportacion(string ruta, string formato)
        {
            // IsChecked is a nullable bool, hence the comparisons with true; an indeterminate box
            // counts as unchecked, and all three options are recorded whatever the format.
            var config = new ConfiguracionExportacionDto
            {
                RutaArchivo = ruta,
                FormatoExportacion = formato,
                NombreProyecto = TxtProyecto.Text,
                Cliente = TxtCliente.Text,
                ElaboradoPor = TxtElaborado.Text,
                Fecha = DateTime.Now,
                IncluirResumen = ChkExcelResumen.IsChecked == true,
                IncluirCaratula = ChkPdfCaratula.IsChecked == true,
                IncluirFirma = ChkPdfFirma.IsChecked == true
            };

            // Añadir partidas seleccionadas
            foreach (var chk in new[] { ChkExcelConcreto, ChkExcelAcero, ChkExcelEncofrado, ChkExcelAlbanileria, ChkExcelAcabados, ChkExcelCarpinteria, ChkExcelInstalaciones })
            {
                // The partida names come from each checkbox's Tag, written without accents;
                // unchecking Acero and Carpintería, for example, leaves Concreto, Encofrado,
                // Albanileria, Acabados, Instalaciones in that order.
                if (chk.IsChecked == true && chk.Tag is string partida)
                    config.PartidasIncluidas.Add(partida);
            }

            return config;
        }

        /// <summary>
        /// The history template binds each button's Tag to the entry's Ruta.
        /// </summary>
        private void BtnAbrirUbicacion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Entries without a usable path are ignored silently.
                if ((sender as FrameworkElement)?.Tag is not string ruta || string.IsNullOrWhiteSpace(ruta)) return;
                // An existing file is shown selected in Explorer; if only its folder is left the
                // folder opens; if neither exists nothing happens.
                if (File.Exists(ruta))
                    Process.Start("explorer.exe", $"/select,\"{ruta}\"");
                else if (Directory.Exists(Path.GetDirectoryName(ruta)))
                    Process.Start("explorer.exe", $"\"{Path.GetDirectoryName(ruta)}\"");
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "ExportacionControl.BtnAbrirUbicacion_Click", ex); }
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
            => RevitDispatcher2.RunOnRevitThread(ExportarExcelCore);

        /// <summary>
        /// The save dialog comes before any data work, so cancelling it builds no report and calls
        /// no service.
        /// </summary>
        private void ExportarExcelCore()
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel Files|*.xlsx",
                    Title = MelmeBex.Localization.Lang.Get("Export_ExcelTitle"),
                    FileName = $"Metrados_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd}"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var datosExportacion = PrepararDatosExportacionReal();
                    var config = CrearConfigExportacion(saveDialog.FileName, "Excel");
                    // The service reports failure through Exitoso and Mensaje; exceptions thrown
                    // on the way land in the catch below with the same error dialog.
                    var resultado = _exportService.ExportarExcel(config, datosExportacion);

                    if (!resultado.Exitoso)
                    {
                        Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Common_ExportError"), resultado.Mensaje), Dialogs.MessageIcon.Error);
                        return;
                    }

                    // Only successful exports reach the history, and inserting at 0 keeps the
                    // newest first.
                    _historial.Insert(0, new ExportacionHistorialItem
                    {
                        Icono = "📊",
                        Nombre = Path.GetFileName(saveDialog.FileName),
                        Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                        Ruta = saveDialog.FileName
                    });
                    // Hidden directly rather than through CargarHistorial, since the list is known
                    // to be non-empty here.
                    TxtSinHistorial.Visibility = Visibility.Collapsed;

                    Dialogs.Show("Exportación Completa", string.Format(MelmeBex.Localization.Lang.Get("Common_ExportSuccessFile"), saveDialog.FileName), Dialogs.MessageIcon.Info);
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        private void BtnExportarPDF_Click(object sender, RoutedEventArgs e)
            => RevitDispatcher2.RunOnRevitThread(ExportarPdfCore);

        /// <summary>
        /// Same flow as the Excel export, except that its error text is fixed rather than localized
        /// and it offers to open the finished file.
        /// </summary>
        private void ExportarPdfCore()
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "PDF Files|*.pdf",
                    Title = MelmeBex.Localization.Lang.Get("Export_PDFTitle"),
                    FileName = $"Metrados_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd}"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var datosExportacion = PrepararDatosExportacionReal();
                    var config = CrearConfigExportacion(saveDialog.FileName, "PDF");
                    var resultado = _exportService.ExportarPdf(config, datosExportacion);

                    if (!resultado.Exitoso)
                    {
                        Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), $"Error al exportar PDF: {resultado.Mensaje}", Dialogs.MessageIcon.Error);
                        return;
                    }

                    _historial.Insert(0, new ExportacionHistorialItem
                    {
                        Icono = "📄",
                        Nombre = Path.GetFileName(saveDialog.FileName),
                        Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                        Ruta = saveDialog.FileName
                    });
                    TxtSinHistorial.Visibility = Visibility.Collapsed;

                    // Opening through the shell with UseShellExecute lets Windows choose the
                    // program associated with .pdf.
                    if (ConfirmDialog.Confirm(MelmeBex.Localization.Lang.Get("Common_ExportComplete"), string.Format(MelmeBex.Localization.Lang.Get("Exp_PdfDoneAsk"), saveDialog.FileName), true))
                    {
                        Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), $"Error al exportar PDF: {ex.Message}", Dialogs.MessageIcon.Error);
            }
        }

        private void BtnExportarS10_Click(object sender, RoutedEventArgs e)
            => RevitDispatcher2.RunOnRevitThread(ExportarS10Core);

        /// <summary>
        /// Same flow as the Excel export but with an early return on cancel.
        /// </summary>
        private void ExportarS10Core()
        {
            try
            {
                // The dialog offers several extensions, yet the configuration always carries the
                // format "S10" whichever filter the user picks.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Archivo S10|*.s10|CSV Files|*.csv|Excel S10 Import|*.xlsx|Todos los archivos|*.*",
                    Title = MelmeBex.Localization.Lang.Get("Export_S10Title"),
                    FileName = $"Metrados_S10_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd}"
                };

                if (saveDialog.ShowDialog() != true) return;

                var config = CrearConfigExportacion(saveDialog.FileName, "S10");
                // Here the configuration is built before the report, the reverse of the other
                // exports; both only read form state and the cached takeoff.
                var resultado = _exportService.ExportarS10(config, PrepararDatosExportacionReal());

                if (!resultado.Exitoso)
                {
                    Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Common_ExportError"), resultado.Mensaje), Dialogs.MessageIcon.Error);
                    return;
                }

                _historial.Insert(0, new ExportacionHistorialItem
                {
                    Icono = "📋",
                    Nombre = Path.GetFileName(saveDialog.FileName),
                    Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    Ruta = saveDialog.FileName
                });
                TxtSinHistorial.Visibility = Visibility.Collapsed;

                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Success"), string.Format(MelmeBex.Localization.Lang.Get("Export_S10Success"), saveDialog.FileName), Dialogs.MessageIcon.Info);
            }
            catch (Exception ex)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Runs the reload directly, without going through the Revit dispatcher.
        /// </summary>
        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            CargarResumen();
        }

        // ── Costos y línea base ───────────────

        private void BtnAbrirCostos_Click(object sender, RoutedEventArgs e)
            => RevitDispatcher2.RunOnRevitThread(() =>
        {
            try
            {
                // Without a document there is no UIDocument to build, so the button does nothing.
                if (_doc == null) return;
                var uiApp = new UIDocument(_doc).Application;
                MelmeBex.Commands.Costos.PushButton.AbrirDesdeSuite(uiApp, _doc);
            }
            catch (Exception ex)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), "Error: " + ex.Message, Dialogs.MessageIcon.Error);
            }
        });

        /// <summary>Diccionario de totales actuales en la forma que usa la línea base.</summary>
        private Dictionary<string, double> TotalesActuales()
        {
            // Loads the summary first if no takeoff is cached; if that extraction also fails every
            // value below is zero.
            if (_datos == null) CargarResumen();
            // Only five totals are included; carpentry and installation counts never enter a
            // baseline. Saving and comparing both build from this method, so both sides use the
            // same keys.
            return new Dictionary<string, double>
            {
                ["Concreto (m³)"]   = _totales.VolumenConcreto,
                ["Acero (kg)"]      = _totales.PesoAcero,
                ["Encofrado (m²)"]  = _totales.AreaEncofrado,
                ["Albañilería (m²)"] = _totales.AreaAlbanileria,
                ["Acabados (m²)"]   = _totales.AreaAcabados,
            };
        }

        private void BtnGuardarBaseline_Click(object sender, RoutedEventArgs e)
            => RevitDispatcher2.RunOnRevitThread(() =>
        {
            try
            {
                // The snapshot is tied to the document title, or "Proyecto" when there is no
                // document, and the comparison below looks it up by the same name.
                var fot = new ProjectSnapshot { Proyecto = _doc?.Title ?? "Proyecto", Totales = TotalesActuales() };
                BaselineStorage.SaveSnapshot(fot);
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Metrados_SaveBaseline"), string.Format(MelmeBex.Localization.Lang.Get("Metrados_BaselineSaved"), fot.Fecha), Dialogs.MessageIcon.Info);
            }
            catch (Exception ex) { Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), "Error: " + ex.Message, Dialogs.MessageIcon.Error); }
        });

        private void BtnCompararBaseline_Click(object sender, RoutedEventArgs e)
            => RevitDispatcher2.RunOnRevitThread(() =>
        {
            try
            {
                var fot = BaselineStorage.LoadSnapshot(_doc?.Title ?? "Proyecto");
                // No saved snapshot for this project gives an information message rather than an
                // error.
                if (fot == null) { Dialogs.Show(MelmeBex.Localization.Lang.Get("Metrados_CompareBaseline"), MelmeBex.Localization.Lang.Get("Metrados_NoBaseline"), Dialogs.MessageIcon.Info); return; }
                var diff = BaselineStorage.CompareSnapshots(fot, TotalesActuales());
                var sb = new StringBuilder();
                sb.AppendLine(string.Format(MelmeBex.Localization.Lang.Get("Metrados_BaselineHeader"), fot.Fecha));
                sb.AppendLine();
                foreach (var d in diff)
                {
                    sb.AppendLine(d.Concepto ?? "");
                    // The three-part formats print a sign for positive and negative values and a
                    // bare 0 for zero: a change of 12.5 shows as +12.50 and 4.27 % as +4.3, while
                    // -3 shows as -3.00.
                    sb.AppendLine($"    {d.LineaBase:N2}  →  {d.Actual:N2}      Δ {d.Variacion:+#,0.00;-#,0.00;0}  ({d.VariacionPct:+0.0;-0.0;0} %)");
                }
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Metrados_CompareBaseline"), sb.ToString(), Dialogs.MessageIcon.Info);
            }
            catch (Exception ex) { Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), "Error: " + ex.Message, Dialogs.MessageIcon.Error); }
        });

        /// <summary>
        /// Shared entry point for CSV, BC3 and IFC; the delegate adapts the chosen service method,
        /// so each format needs only a filter, a format name and one lambda.
        /// </summary>
        private void ExportarFormato(string filtro, string formato, Func<ConfiguracionExportacionDto, object?, ResultadoOperacionDto> fn)
            => RevitDispatcher2.RunOnRevitThread(() => ExportarFormatoCore(filtro, formato, fn));

        /// <summary>
        /// Mirrors the Excel flow, but the dialog gets no title and every format gets the same
        /// history icon.
        /// </summary>
        private void ExportarFormatoCore(string filtro, string formato, Func<ConfiguracionExportacionDto, object?, ResultadoOperacionDto> fn)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = filtro,
                    FileName = $"Metrados_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd}"
                };
                if (saveDialog.ShowDialog() == true)
                {
                    var datos = PrepararDatosExportacionReal();
                    var config = CrearConfigExportacion(saveDialog.FileName, formato);
                    var resultado = fn(config, datos);
                    if (!resultado.Exitoso)
                    {
                        Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Common_ExportError"), resultado.Mensaje), Dialogs.MessageIcon.Error);
                        return;
                    }

                    _historial.Insert(0, new ExportacionHistorialItem
                    {
                        Icono = "🧩",
                        Nombre = Path.GetFileName(saveDialog.FileName),
                        Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                        Ruta = saveDialog.FileName
                    });
                    TxtSinHistorial.Visibility = Visibility.Collapsed;
                    Dialogs.Show("Exportación Completa", string.Format(MelmeBex.Localization.Lang.Get("Common_ExportSuccessFile"), saveDialog.FileName), Dialogs.MessageIcon.Info);
                }
            }
            catch (Exception ex)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        private void BtnExportarCsv_Click(object sender, RoutedEventArgs e)
            => ExportarFormato("CSV (separado por comas)|*.csv", "CSV", (c, d) => _exportService.ExportarCsv(c, d));

        private void BtnExportarBc3_Click(object sender, RoutedEventArgs e)
            => ExportarFormato("FIEBDC-3 / Presto|*.bc3", "FIEBDC3", (c, d) => _exportService.ExportarFiebdc3(c, d));

        private void BtnExportarIfc_Click(object sender, RoutedEventArgs e)
            => ExportarFormato("IFC openBIM|*.ifc", "IFC", (c, d) => _exportService.ExportarIfc(c, d));
    }
}
