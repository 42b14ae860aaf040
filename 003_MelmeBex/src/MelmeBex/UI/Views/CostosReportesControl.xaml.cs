/*
 * Hosts the budget report screen: a parent hands in a budget through SetPresupuesto, and
 * ActualizarEstado turns the buttons and status badge on or off from that one shared field. The
 * preview builds a text summary from BudgetSummarizer results. Generating reads the chosen format
 * and sections on the UI thread, then writes the file on a worker task through the PDF or export
 * service. Afterwards it can copy the file into a per-user reports folder under ApplicationData.
 * That same folder is what CargarHistorial lists, what clearing deletes and what the folder button
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelmeBex.Models.Costos;
using System.Windows.Media;
using Budgeting;
using ContractDocuments;
using Finishes;
using FileLogger = Budgeting.FileLogger;

namespace MelmeBex.UI.Views
{
    public partial class CostosReportesControl : UserControl
    {
        /// <summary>
        /// Writes the PDF format; it is used only when the PDF radio button is checked, with the
        /// options built by ObtenerOpcionesExportacion.
        /// </summary>
        private readonly BudgetReportBuilder _pdfService;
        /// <summary>
        /// Writes both the Excel workbook (SaveBudgetWorkbook) and the CSV output (ExportBudget).
        /// </summary>
        private readonly BudgetExporter _exportService;
        private readonly ConfigManager _configService;
        private readonly FileLogger _logger;
        /// <summary>
        /// Budget shared by preview, generation and the status badge; null means nothing is loaded,
        /// and every path that uses it checks it first.
        /// </summary>
        private Presupuesto _presupuestoActual;
        /// <summary>
        /// Filled only from the saved configuration and passed as-is to the PDF options; the screen
        /// has no control that edits it.
        /// </summary>
        private string _logoPath = "";

        public CostosReportesControl()
        {
            // Named controls exist only after this call, so it must run before anything below
            // touches them.
            InitializeComponent();

            // Services and the logger are created before CargarConfiguracion and CargarHistorial
            // run, because both use _logger and the first also uses _configService.
            _pdfService = new BudgetReportBuilder();
            _exportService = new BudgetExporter();
            _configService = new ConfigManager();
            _logger = new FileLogger();

            // Binding the list before loading means each entry added by CargarHistorial shows up
            // through the ObservableCollection's change notifications.
            LvHistorial.ItemsSource = Historial;
            CargarConfiguracion();
            CargarHistorial();
            // No budget is set yet at this point, so this leaves Generar and Vista previa disabled
            // until SetPresupuesto is called.
            ActualizarEstado();
        }

        // Propiedades bindeables
        private readonly ObservableCollection<HistorialReporte> _historial = new ObservableCollection<HistorialReporte>();
        /// <summary>
        /// Backs the history ListView; new reports are inserted at index 0, so the newest appear
        /// first.
        /// </summary>
        public ObservableCollection<HistorialReporte> Historial => _historial;

        /// <summary>
        /// Accepts null as well, which puts the screen back into the "no data" state with both
        /// action buttons disabled.
        /// </summary>
        public void SetPresupuesto(Presupuesto presupuesto)
        {
            _presupuestoActual = presupuesto;
            ActualizarEstado();
        }

        /// <summary>
        /// Copies the saved company details into the text boxes, which overwrites anything the user
        /// typed there.
        /// </summary>
        private void CargarConfiguracion()
        {
            using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    var config = _configService.ReadConfig();
                    // When there is no configuration or no company section, the fields and
                    // _logoPath keep their current values.
                    if (config?.Empresa != null)
                    {
                        TxtEmpresa.Text = config.Empresa.Nombre ?? "";
                        TxtRUC.Text = config.Empresa.RUC ?? "";
                        TxtDireccion.Text = config.Empresa.Direccion ?? "";
                        TxtTelefono.Text = config.Empresa.Telefono ?? "";
                        TxtEmail.Text = config.Empresa.Email ?? "";
                        _logoPath = config.Empresa.LogoPath ?? "";
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the user gets no message and the fields stay as
                    // they were.
                    _logger.LogException("Error al cargar configuración", ex);
                }
            }
        }

        private void BtnCargarConfig_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            {
                // CargarConfiguracion opens its own busy scope as well, so this click nests a
                // second one inside the first.
                CargarConfiguracion();
            }
        }

        /// <summary>
        /// Rebuilds the history from the files in the reports folder; when the folder is missing,
        /// the list simply stays empty.
        /// </summary>
        private void CargarHistorial()
        {
            try
            {
                // Clearing first keeps a reload from duplicating entries that are already shown.
                Historial.Clear();
                
                // Cargar historial desde la carpeta de reportes
                string carpetaReportes = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EVVILIN", "Costos", "Reportes");

                if (Directory.Exists(carpetaReportes))
                {
                    // Every file in the folder is listed, whatever its extension, in the order
                    // Directory.GetFiles returns them.
                    var archivos = Directory.GetFiles(carpetaReportes);
                    foreach (var archivo in archivos)
                    {
                        var info = new FileInfo(archivo);
                        // The type is guessed from the file name, because generated names carry
                        // the type as their middle segment (Codigo_Tipo_date); the format is the
                        // extension without its dot, for example ".pdf" becomes "PDF".
                        Historial.Add(new HistorialReporte
                        {
                            Fecha = info.CreationTime.ToString("dd/MM/yyyy HH:mm"),
                            Tipo = TipoVisible(DeterminarTipoReporte(info.Name)),
                            Formato = info.Extension.ToUpper().Replace(".", ""),
                            Archivo = info.Name,
                            RutaCompleta = archivo,
                            Tamanio = FormatearTamanio(info.Length)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("Error al cargar historial", ex);
            }
        }

        /// <summary>
        /// Uses binary units with one decimal for MB and none for KB: 500 gives "500 B", 3000 gives
        /// 2.93 shown as "3 KB", and 5,242,880 gives "5.0 MB" (decimal separator depends on the
        /// current culture).
        /// </summary>
        private string FormatearTamanio(long bytes)
        {
            if (bytes >= 1024 * 1024)
                return $"{bytes / (1024.0 * 1024.0):N1} MB";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:N0} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Checks are case-sensitive and run in a fixed order, so the first match wins: a name
        /// containing both "APU" and "Resumen" is reported as APU. Names that match nothing fall
        /// back to "Presupuesto".
        /// </summary>
        private string DeterminarTipoReporte(string nombre)
        {
            if (nombre.Contains("APU")) return "APU";
            if (nombre.Contains("Insumos")) return "Insumos";
            if (nombre.Contains("Resumen")) return "Resumen";
            if (nombre.Contains("S10")) return "S10";
            return "Presupuesto";
        }

        private void ActualizarEstado()
        {
            if (_presupuestoActual == null)
            {
                // The badge resources are looked up at runtime; if a key is not found,
                // TryFindResource returns null and the brush is cleared instead of throwing.
                TxtPresupuestoInfo.Text = Localization.Lang.Get("Costos_LoadBudgetForReports");
                TxtEstadoPresupuesto.Text = Localization.Lang.Get("Costos_NoData");
                BadgeEstado.Background = Application.Current.TryFindResource("MacOSOrangeLight") as Brush;
                TxtEstadoPresupuesto.Foreground = Application.Current.TryFindResource("MacOSOrange") as Brush;
                BtnGenerar.IsEnabled = false;
                BtnVistaPrevia.IsEnabled = false;
            }
            else
            {
                int partidasCount = ContarPartidas(_presupuestoActual);
                // The info line joins the name, the recursive item count and the direct cost, for
                // example "Obra • 12 partidas • <amount>".
                TxtPresupuestoInfo.Text = $"{_presupuestoActual.Nombre} • {partidasCount} partidas • {CurrencyService.FormatAmount(_presupuestoActual.CostoDirecto)}";
                TxtEstadoPresupuesto.Text = Localization.Lang.Get("Costos_Ready");
                BadgeEstado.Background = Application.Current.TryFindResource("MacOSGreenLight") as Brush;
                TxtEstadoPresupuesto.Foreground = Application.Current.TryFindResource("MacOSGreen") as Brush;
                BtnGenerar.IsEnabled = true;
                BtnVistaPrevia.IsEnabled = true;
            }
        }

        /// <summary>
        /// Counts items across the whole title tree; a budget with no titles counts as zero.
        /// </summary>
        private int ContarPartidas(Presupuesto presupuesto)
        {
            int count = 0;
            if (presupuesto.Titulos != null)
            {
                foreach (var titulo in presupuesto.Titulos)
                {
                    count += ContarPartidasEnTitulo(titulo);
                }
            }
            return count;
        }

        /// <summary>
        /// Adds this title's own items to those of every nested subtitle, recursively: a title with
        /// 3 items and one subtitle holding 2 returns 5. Null item or subtitle lists count as none.
        /// </summary>
        private int ContarPartidasEnTitulo(Titulo titulo)
        {
            int count = titulo.Partidas?.Count ?? 0;
            if (titulo.SubTitulos != null)
            {
                foreach (var sub in titulo.SubTitulos)
                {
                    count += ContarPartidasEnTitulo(sub);
                }
            }
            return count;
        }

        // === VISTA PREVIA ===
        private void BtnVistaPrevia_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuestoActual == null)
            {
                Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_SinPresupuestoVista"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            // Resumen REAL del presupuesto (no un stub de vista previa).
            var svc = new BudgetSummarizer();
            // The preview uses the same budget object that would be exported, summarized on the UI
            // thread before the window opens.
            var resumen = svc.Summarize(_presupuestoActual);
            // Asks for at most five highest-ranked items; fewer, or none, can come back, and the
            // section below is skipped when the list is empty.
            var top = svc.RankTopItems(_presupuestoActual, 5);

            var sb = new System.Text.StringBuilder();
            // The header shows the currently selected type and format, even though the summary
            // that follows does not depend on either.
            sb.AppendLine(string.Format(Localization.Lang.Get("Costos_VistaTipoFormato"),
                TipoVisible(ObtenerTipoReporteSeleccionado()), ObtenerFormatoSeleccionado()));
            sb.AppendLine(string.Format(Localization.Lang.Get("Costos_VistaPresupuesto"), _presupuestoActual.Nombre));
            sb.AppendLine();
            sb.AppendLine(string.Format(Localization.Lang.Get("Costos_VistaTitulosPartidas"), resumen.CantidadTitulos, resumen.CantidadPartidas));
            sb.AppendLine(string.Format(Localization.Lang.Get("Costos_VistaElementos"), resumen.CantidadElementosVinculados));
            sb.AppendLine();
            // Labels are left-aligned in 18-character columns so the amounts line up in a
            // monospaced view.
            sb.AppendLine($"{Localization.Lang.Get("Costos_CostoDirecto"),-18}: {CurrencyService.FormatAmount(resumen.CostoDirecto)}");
            sb.AppendLine($"{Localization.Lang.Get("Costos_Overhead"),-18}: {CurrencyService.FormatAmount(resumen.GastosGenerales)}");
            // Trailing colons are trimmed from these localized labels because the line adds its
            // own ": ".
            sb.AppendLine($"{Localization.Lang.Get("Costos_ProfitLabel").TrimEnd(':'),-18}: {CurrencyService.FormatAmount(resumen.Utilidad)}");
            sb.AppendLine($"{TaxLabels.Nombre,-18}: {CurrencyService.FormatAmount(resumen.SalesTax)}");
            sb.AppendLine($"{Localization.Lang.Get("Costos_TotalUpperLabel").TrimEnd(':'),-18}: {CurrencyService.FormatAmount(resumen.Total)}");

            // The share breakdown appears only when labor, materials and equipment add up to more
            // than zero. Subcontracts are printed inside the block but are not part of that test,
            // so a budget with only subcontract shares gets the no-analysis message instead.
            if (resumen.IncidenciaManoObra + resumen.IncidenciaMateriales + resumen.IncidenciaEquipos > 0)
            {
                sb.AppendLine();
                sb.AppendLine(Localization.Lang.Get("Costos_VistaIncidencia"));
                sb.AppendLine($"  {Localization.Lang.Get("Costos_ManoObra"),-16}: {resumen.IncidenciaManoObra:F1} %");
                sb.AppendLine($"  {Localization.Lang.Get("Costos_Materiales"),-16}: {resumen.IncidenciaMateriales:F1} %");
                sb.AppendLine($"  {Localization.Lang.Get("Costos_Equipos"),-16}: {resumen.IncidenciaEquipos:F1} %");
                sb.AppendLine($"  {Localization.Lang.Get("Costos_Subcontratos"),-16}: {resumen.IncidenciaSubcontratos:F1} %");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine(Localization.Lang.Get("Costos_VistaSinApu"));
            }

            if (top.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(Localization.Lang.Get("Costos_VistaTopPartidas"));
                foreach (var p in top)
                    sb.AppendLine($"  {p.Codigo}  {Recortar(p.Descripcion, 38),-38} {CurrencyService.FormatAmount(p.Total),16}  {p.Incidencia,5:F1} %");
            }

            sb.AppendLine();
            // A blank price source on the budget falls back to PriceSource.ProcedenciaPrecios.
            sb.AppendLine(Localization.Lang.Get("Costos_VistaPrecios") + " " + (string.IsNullOrWhiteSpace(_presupuestoActual.ProcedenciaPrecios) ? PriceSource.ProcedenciaPrecios : _presupuestoActual.ProcedenciaPrecios));

            var owner = Window.GetWindow(this);
            CostosInformeWindow.Mostrar(owner, Localization.Lang.Get("Costos_VistaPrevia"), sb.ToString());
        }

        /// <summary>
        /// Maps an internal type key to its display text. APU and S10 stay literal, and any unknown
        /// key shows as the budget section label.
        /// </summary>
        private static string TipoVisible(string tipo) => tipo switch
        {
            "APU" => "APU",
            "S10" => "S10",
            "Insumos" => Localization.Lang.Get("Costos_SectionInsumos"),
            "Resumen" => Localization.Lang.Get("Costos_TipoResumen"),
            _ => Localization.Lang.Get("Costos_SectionBudget"),
        };

        /// <summary>
        /// Shortens text to exactly max characters with an ellipsis in the last place: 40
        /// characters with max 38 give the first 37 plus "…". Null becomes "". For text longer than
        /// max, max must be at least 1, or Substring receives a negative length.
        /// </summary>
        private static string Recortar(string texto, int max)
            => string.IsNullOrEmpty(texto) || texto.Length <= max ? (texto ?? "") : texto.Substring(0, max - 1) + "…";

        /// <summary>
        /// Shows the modal overlay that covers the form while a report is written; OcultarProgreso
        /// hides it on both the success and error paths.
        /// </summary>
        private void MostrarProgreso(string titulo, string detalle)
        {
            TxtProgresoTitulo.Text = titulo;
            TxtProgresoDetalle.Text = detalle;
            OverlayProgreso.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Touches a control, so calls from the worker task go through Dispatcher.Invoke.
        /// </summary>
        private void ActualizarProgreso(string detalle)
        {
            TxtProgresoDetalle.Text = detalle;
        }

        private void OcultarProgreso()
        {
            OverlayProgreso.Visibility = Visibility.Collapsed;
        }

        // === GENERAR REPORTE ===
        private async void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            if (_presupuestoActual == null)
            {
                Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Info"), Localization.Lang.Get("Costos_NoBudgetToExport"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            try
            {
                var presupuesto = _presupuestoActual;
                // Determine file extension based on format
                string filter, extension;
                // When neither PDF nor Excel is checked, the format is treated as CSV.
                if (RbPDF.IsChecked == true)
                {
                    filter = "PDF|*.pdf";
                    extension = ".pdf";
                }
                else if (RbExcel.IsChecked == true)
                {
                    filter = "Excel|*.xlsx";
                    extension = ".xlsx";
                }
                else
                {
                    filter = "CSV|*.csv";
                    extension = ".csv";
                }

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = filter,
                    FileName = $"{presupuesto.Codigo}_{ObtenerTipoReporteSeleccionado()}_{DateTime.Now:yyyyMMdd}",
                    Title = Localization.Lang.Get("Costos_SaveReport")
                };

                // A cancelled dialog does nothing here, but the finally block still runs and
                // resets the buttons.
                if (dialog.ShowDialog() == true)
                {
                    MostrarProgreso(Localization.Lang.Get("Costos_GenerandoReporte"), Localization.Lang.Get("Costos_PreparandoDatos"));
                    // Both actions stay disabled while the file is written so a second export
                    // cannot start; the finally block restores them from whether a budget is
                    // loaded.
                    BtnGenerar.IsEnabled = false;
                    BtnVistaPrevia.IsEnabled = false;

                    // The radio states are read here on the UI thread, because WPF controls cannot
                    // be read from inside Task.Run.
                    bool exportarPdf = RbPDF.IsChecked == true;
                    bool exportarExcel = RbExcel.IsChecked == true;

                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        Dispatcher.Invoke(() => ActualizarProgreso(Localization.Lang.Get("Costos_ProcesandoInformacion")));

                        if (exportarPdf)
                        {
                            // Called from the worker thread; it marshals its own control reads
                            // back to the UI thread.
                            var opciones = ObtenerOpcionesExportacion();
                            _pdfService.ExportBudgetWithOptions(presupuesto, dialog.FileName, opciones);
                        }
                        else if (exportarExcel)
                        {
                            _exportService.SaveBudgetWorkbook(presupuesto, dialog.FileName);
                        }
                        else
                        {
                            _exportService.ExportBudget(presupuesto, dialog.FileName);
                        }
                    });

                    // Guardar historial si está habilitado
                    if (ChkGuardarHistorial.IsChecked == true)
                    {
                        // The copy happens only after the write has finished, and only when the
                        // option is checked. The list entry below is added either way, so a report
                        // that was not copied still shows until the next reload.
                        string carpetaHistorial = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "EVVILIN", "Costos", "Reportes");

                        if (!Directory.Exists(carpetaHistorial))
                            Directory.CreateDirectory(carpetaHistorial);

                        string rutaDestino = Path.Combine(carpetaHistorial, Path.GetFileName(dialog.FileName));
                        // Copying is skipped when the user saved straight into the reports folder,
                        // because the source and target would be the same file; the paths are
                        // compared as exact strings.
                        if (dialog.FileName != rutaDestino)
                            File.Copy(dialog.FileName, rutaDestino, true);
                    }

                    // Agregar al historial
                    var info = new FileInfo(dialog.FileName);
                    // The new entry points to the location the user chose rather than to the copy,
                    // and it is inserted at index 0 so it tops the list.
                    Historial.Insert(0, new HistorialReporte
                    {
                        Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                        Tipo = TipoVisible(ObtenerTipoReporteSeleccionado()),
                        Formato = extension.ToUpper().Replace(".", ""),
                        Archivo = info.Name,
                        RutaCompleta = dialog.FileName,
                        Tamanio = FormatearTamanio(info.Length)
                    });

                    // The overlay is hidden before the file is opened and before the success
                    // dialog, so it does not sit over either.
                    OcultarProgreso();
                    _logger.Info($"Reporte generado: {dialog.FileName}");

                    // Abrir reporte si está habilitado
                    if (ChkAbrirDespues.IsChecked == true)
                    {
                        // UseShellExecute hands the file to whatever program is registered for its
                        // extension.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = dialog.FileName,
                            UseShellExecute = true
                        });
                    }

                    Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Success"), Localization.Lang.Get("Costos_ReportSuccess"), Diagnostics2.Dialogs.MessageIcon.Success);
                }
            }
            catch (Exception ex)
            {
                // Any failure from the dialog, the export, the copy or the file open ends up here,
                // so the overlay is always removed and the error is both logged and shown.
                OcultarProgreso();
                _logger.LogException("Error al generar reporte", ex);
                Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Costos_ReporteError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
            finally
            {
                BtnGenerar.IsEnabled = _presupuestoActual != null;
                BtnVistaPrevia.IsEnabled = _presupuestoActual != null;
            }
        }

        /// <summary>
        /// Returns the label shown in the preview header; the same radio buttons decide the filter
        /// and extension when generating.
        /// </summary>
        private string ObtenerFormatoSeleccionado()
        {
            if (RbPDF.IsChecked == true) return "PDF";
            if (RbExcel.IsChecked == true) return "Excel";
            return "CSV";
        }

        /// <summary>
        /// Returns the internal key, not display text. When no type button is checked, it falls
        /// back to "Presupuesto", the same default DeterminarTipoReporte uses.
        /// </summary>
        private string ObtenerTipoReporteSeleccionado()
        {
            if (RbPresupuesto.IsChecked == true) return "Presupuesto";
            if (RbAPU.IsChecked == true) return "APU";
            if (RbInsumos.IsChecked == true) return "Insumos";
            if (RbResumen.IsChecked == true) return "Resumen";
            if (RbS10.IsChecked == true) return "S10";
            return "Presupuesto";
        }

        /// <summary>
        /// Runs on the worker thread during PDF export, so the control values are copied into
        /// locals through a synchronous Dispatcher.Invoke before the options are built.
        /// </summary>
        private ReportOptions ObtenerOpcionesExportacion()
        {
            bool incluirCaratula = false;
            bool incluirMetrados = false;
            bool incluirAPUs = false;
            bool incluirInsumos = false;
            bool incluirGraficos = false;
            bool incluirResumen = false;
            bool incluirCronograma = false;
            bool incluirFormula = false;
            string empresa = "";
            string ruc = "";
            string direccion = "";
            string telefono = "";
            string email = "";

            // Ejecutar en el hilo UI para obtener los valores de los controles
            this.Dispatcher.Invoke(() =>
            {
                incluirCaratula = ChkIncluirCaratula.IsChecked == true;
                incluirMetrados = ChkIncluirMetrados.IsChecked == true;
                incluirAPUs = ChkIncluirAPU.IsChecked == true;
                incluirInsumos = ChkIncluirInsumos.IsChecked == true;
                incluirGraficos = ChkIncluirGraficos.IsChecked == true;
                incluirResumen = ChkIncluirResumen.IsChecked == true;
                incluirCronograma = ChkIncluirCronograma.IsChecked == true;
                incluirFormula = ChkIncluirFormula.IsChecked == true;
                empresa = TxtEmpresa.Text;
                ruc = TxtRUC.Text;
                direccion = TxtDireccion.Text;
                telefono = TxtTelefono.Text;
                email = TxtEmail.Text;
            });

            // The company details come from the text boxes as they are right now, so unsaved edits
            // are used; only the logo path comes from the loaded configuration.
            return new ReportOptions
            {
                IncluirCaratula = incluirCaratula,
                IncluirMetrados = incluirMetrados,
                IncluirAPUs = incluirAPUs,
                IncluirListaInsumos = incluirInsumos,
                IncluirGraficos = incluirGraficos,
                IncluirResumenEjecutivo = incluirResumen,
                IncluirCronograma = incluirCronograma,
                IncluirFormulaPolinomica = incluirFormula,
                LogoPath = _logoPath,
                Empresa = new CompanyInfo
                {
                    Nombre = empresa,
                    RUC = ruc,
                    Direccion = direccion,
                    Telefono = telefono,
                    Email = email
                }
            };
        }

        private void LvHistorial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps Abrir reporte disabled unless a history row is selected.
            BtnAbrirReporte.IsEnabled = LvHistorial.SelectedItem != null;
        }

        private void BtnLimpiarHistorial_Click(object sender, RoutedEventArgs e)
        {
            // The dialog offers a single option, and a return of 0, meaning that option was
            // chosen, counts as confirmation.
            if (OpcionesWindow.Preguntar(Window.GetWindow(this), Localization.Lang.Get("Costos_LimpiarHistorialTitulo"), Localization.Lang.Get("Costos_LimpiarHistorialPregunta"), new[]
            {
                (Localization.Lang.Get("Costos_LimpiarHistorialTitulo"), null as string)
            }) == 0)
            {
                try
                {
                    string carpetaHistorial = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "EVVILIN", "Costos", "Reportes");

                    if (Directory.Exists(carpetaHistorial))
                        Directory.Delete(carpetaHistorial, true);

                    Historial.Clear();
                }
                catch (Exception ex)
                {
                    _logger.LogException("Error al limpiar historial", ex);
                    Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Costos_HistorialError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
                }
            }
        }

        private void BtnAbrirReporte_Click(object sender, RoutedEventArgs e)
        {
            var item = LvHistorial.SelectedItem as HistorialReporte;
            if (item != null)
            {
                try
                {
                    // A file that has been moved or deleted since it was listed triggers a
                    // warning, and its entry is removed so it cannot be picked again.
                    if (File.Exists(item.RutaCompleta))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = item.RutaCompleta,
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), Localization.Lang.Get("Costos_FileNotExist"), Diagnostics2.Dialogs.MessageIcon.Warning);
                        Historial.Remove(item);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException("Error al abrir reporte", ex);
                    Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Costos_AbrirReporteError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
                }
            }
        }

        private void BtnAbrirCarpeta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string carpetaReportes = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EVVILIN", "Costos", "Reportes");

                // The folder is created first, so the shell always has a real folder to open, even
                // before any report has been saved.
                if (!Directory.Exists(carpetaReportes))
                    Directory.CreateDirectory(carpetaReportes);

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = carpetaReportes,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogException("Error al abrir carpeta", ex);
                Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Costos_AbrirCarpetaError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
    }
}
