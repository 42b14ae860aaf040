/*
 * Runs the quantity dashboard. On load it pulls a full takeoff through the orchestrator, reduces
 * it to totals, and fills the KPI cards, the per-level grid and the header cost, pricing each
 * total with a set of unit prices. Those prices live in static fields: they are loaded once from
 * two JSON files in the user's application-data folder, replaced by a spreadsheet import and
 * written back after it, so every dashboard in the process shares them. The export buttons reuse
 * the cached takeoff, or extract a new one, and pass a report and a config to the export service.
 * The price template writes one sheet per specialty with codes that the importer reads back, plus
 * a progress sheet compared against the last saved cut.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using MelmeBex.Models.Metrados;
using Addin.BrickPlacement;
using RevitDispatcher2 = Addin.BrickPlacement.RevitDispatcher2;
using App.Quantities;
using ContractDocuments;
using Diagnostics2;
using Excavation;
using Finishes;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Dashboard Profesional - Vista principal del complemento
    /// </summary>
    public partial class DashboardProControl : UserControl, IMetradoRefrescable
    {
        /// <summary>
        /// All four service fields stay null when the parameterless constructor runs alone or no
        /// document is open. Extraer and the export handlers check for null before using them.
        /// </summary>
        private readonly Document _doc;
        private readonly RevitDocumentService _revitService;
        private readonly IMetradosOrchestrator _orquestador;
        private readonly ExportService _exportacionService;
        /// <summary>
        /// Last successful takeoff. It stays null until CargarDatos succeeds, and it keeps its
        /// previous value when a later extraction returns null.
        /// </summary>
        private MetradosCompletoDto _datos;
        /// <summary>
        /// Totals behind the cards, the header cost and the extraction summary. It starts as an
        /// empty instance, so those readers never see null.
        /// </summary>
        private TotalesMetrado _totales = new TotalesMetrado();
        /// <summary>
        /// Cut and fill volumes per element, read straight from the document on every refresh. They
        /// are kept apart from the orchestrator takeoff.
        /// </summary>
        private List<ElementVolume> _tierras = new List<ElementVolume>();

        // Fila de la cabecera de tabla en cada hoja de la plantilla: las partidas empiezan
        // en la fila siguiente y la hoja RESUMEN suma "=SUM('HOJA'!F<8>:F<n>)".
        private const int FILA_CABECERA_TABLA = 7;

        /// <summary>
        /// Only builds the XAML tree. With no document, no services resolve and every data path
        /// later returns early.
        /// </summary>
        public DashboardProControl()
        {
            InitializeComponent();
        }

        public DashboardProControl(UIApplication uiApp) : this()
        {
            // The null-conditional chain makes both a null UIApplication and a missing active
            // document end with _doc null, which skips service resolution and the title.
            _doc = uiApp?.ActiveUIDocument?.Document;
            if (_doc != null && uiApp != null)
            {
                _revitService = AppServices.Resolve<RevitDocumentService>();
                _orquestador = AppServices.Resolve<IMetradosOrchestrator>();
                // The export service is resolved by interface and cast to the concrete class, so
                // any other implementation leaves _exportacionService null. The export buttons
                // then show an error instead of exporting.
                _exportacionService = AppServices.Resolve<IExportacionService>() as ExportService;
                TxtNombreProyecto.Text = _doc.Title;
            }

            Loaded += DashboardProControl_Loaded;
        }

        private void DashboardProControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the control re-enters the visual tree. Unsubscribing
            // first makes the initial price display and extraction happen only once per instance.
            Loaded -= DashboardProControl_Loaded;
            // Prices come from static fields that the static constructor already filled, so they
            // can be shown before any model data exists.
            ActualizarPreciosUI();
            // Extraction reads the Revit model, so it is handed to
            // RevitDispatcher2.RunOnRevitThread instead of running inline in the WPF event.
            RevitDispatcher2.RunOnRevitThread(CargarDatos);
        }

        /// <summary>
        /// Public refresh entry point. It calls CargarDatos directly, so the caller must already be
        /// in a context where reading the model is allowed.
        /// </summary>
        public void RefrescarDatos() => CargarDatos();

        #region Carga de datos

        /// <summary>Extracción completa de metrados y actualización de los indicadores.</summary>
        private void CargarDatos()
        {
            // The busy indicator wraps the whole try statement, so it is disposed even when
            // extraction throws. Errors are only logged, and the cards keep their previous values.
            using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            try
            {
                // The timestamp is written before extraction, so it changes even when extraction
                // yields nothing and the early return leaves the rest of the dashboard untouched.
                TxtFechaHora.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                var resultado = Extraer();
                if (resultado == null) return;
                _datos = resultado;
                // Order matters: _totales must be set before ActualizarKPIs and
                // ActualizarCostoTotal read it, and _datos before CargarResumenNiveles uses it.
                _totales = ResumenDashboard.Totales(resultado);
                _tierras = VolumeCollector.CollectElementVolumes(_doc);
                ActualizarKPIs();
                CargarResumenNiveles();
                ActualizarCostoTotal();
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("MelmeBex", "DashboardProControl.CargarDatos", "Error cargando datos: " + ex.Message, ex);
            }
        }

        /// <summary>Extraccion unica y reutilizable de TODOS los metrados (orquestador).
        /// Devuelve null (sin mostrar error) si el modelo no se puede leer.</summary>
        private MetradosCompletoDto Extraer()
        {
            // In the designer, or without a document, there is no orchestrator. Returning null
            // lets every caller fall back without an error dialog.
            if (_orquestador == null) return null; // diseñador
            var resultado = _orquestador.ExtraerTodo();
            // A result counts only when it succeeds and carries a value. A success with a null
            // value is treated like a failure and only logged as a warning.
            if (resultado.IsSuccess && resultado.Value != null) return resultado.Value;
            AppLogger.LogWarning("Dashboard: no se pudo extraer el metrado — " + resultado.ErrorMessage);
            return null;
        }

        private void ActualizarKPIs()
        {
            // Each priced card shows quantity times the current static unit price. For example,
            // 12.5 m³ of concrete at 350.00 shows 4,375.00. The masonry card shows a brick count
            // instead of a value, although masonry is still priced in the header total.
            var kpi = _totales;

            // Concreto
            TxtVolumenConcreto.Text = $"{kpi.VolumenConcreto:N2}";
            TxtValorConcreto.Text = CurrencyService.FormatAmount(kpi.VolumenConcreto * PRECIO_CONCRETO_M3);

            // Acero
            TxtPesoAcero.Text = $"{kpi.PesoAcero:N2}";
            TxtValorAcero.Text = CurrencyService.FormatAmount(kpi.PesoAcero * PRECIO_ACERO_KG);

            // Encofrado
            TxtAreaEncofrado.Text = $"{kpi.AreaEncofrado:N2}";
            TxtValorEncofrado.Text = CurrencyService.FormatAmount(kpi.AreaEncofrado * PRECIO_ENCOFRADO_M2);

            // Albañilería
            TxtAreaAlbanileria.Text = $"{kpi.AreaAlbanileria:N2}";
            TxtCantidadLadrillos.Text = string.Format(Localization.Lang.Get("Dashboard_Bricks"), kpi.Ladrillos.ToString("N0"));

            // Acabados
            TxtAreaAcabados.Text = $"{kpi.AreaAcabados:N2}";
            TxtValorAcabados.Text = CurrencyService.FormatAmount(kpi.AreaAcabados * PRECIO_ACABADOS_M2);

            // Carpintería
            TxtCantidadCarpinteria.Text = $"{kpi.UnidadesCarpinteria:N0}";
            TxtValorCarpinteria.Text = CurrencyService.FormatAmount(kpi.UnidadesCarpinteria * PRECIO_CARPINTERIA_UND);

            // Instalaciones Sanitarias (puntos + metros lineales de tubería)
            TxtCantidadSanitarias.Text = $"{kpi.PuntosSanitarios:N0}";
            TxtValorSanitarias.Text = CurrencyService.FormatAmount(kpi.PuntosSanitarios * PRECIO_SANITARIA_PTO);
            // The tooltip adds the linear pipe length next to the point count. The card value
            // still prices points only.
            TarjetaCantidadSanitarias.ToolTip = string.Format(Localization.Lang.Get("Dashboard_PlumbingTip"), kpi.PuntosSanitarios, kpi.LongitudTuberiaSanitaria.ToString("N2"));

            // Instalaciones Eléctricas (puntos + metros lineales de conduit)
            TxtCantidadElectricas.Text = $"{kpi.PuntosElectricos:N0}";
            TxtValorElectricas.Text = CurrencyService.FormatAmount(kpi.PuntosElectricos * PRECIO_ELECTRICA_PTO);
            TarjetaCantidadElectricas.ToolTip = string.Format(Localization.Lang.Get("Dashboard_ElectricalTip"), kpi.PuntosElectricos, kpi.LongitudConduit.ToString("N2"));

            // Movimiento de tierras
            double corte = _tierras.Sum(x => x.CorteM3), relleno = _tierras.Sum(x => x.RellenoM3);
            TxtTierras.Text = $"{corte:N2}";
            TxtTierrasDetalle.Text = string.Format(Localization.Lang.Get("Dashboard_EarthworksFill"), relleno.ToString("N2"));
            // With no collected elements the tooltip switches to a fixed message, so no counts are
            // formatted; both sums are 0 in that case.
            TarjetaTierras.ToolTip = _tierras.Count == 0
                ? Localization.Lang.Get("Dashboard_EarthworksNone")
                : string.Format(Localization.Lang.Get("Dashboard_EarthworksTip"), _tierras.Count, corte.ToString("N2"), relleno.ToString("N2"));

            // Elementos por modelo
            TxtTotalElementos.Text = $"{kpi.ElementosDelModelo:N0}";
        }

        private void CargarResumenNiveles()
        {
            try
            {
                // Without a takeoff the grid keeps its previous ItemsSource.
                if (_datos == null) return;
                // When the document service is missing, an empty level list is passed.
                // ResumenDashboard.PorNivel then receives no levels, and the localized no-level
                // label is what it gets for unassigned elements.
                var niveles = (_revitService?.ObtenerNiveles() ?? System.Linq.Enumerable.Empty<NivelDto>())
                              .Select(n => (n.Nombre, n.Elevacion));
                DataGridNiveles.ItemsSource = ResumenDashboard.PorNivel(_datos, niveles, Localization.Lang.Get("Dashboard_NoLevel"));
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("MelmeBex", "DashboardProControl.CargarResumenNiveles", "Error cargando resumen: " + ex.Message, ex);
            }
        }

        private void ActualizarCostoTotal()
        {
            // Mismo criterio que la plantilla de exportación: precio unitario del maestro
            var kpi = _totales;
            // Sums all eight categories, masonry included. Example: 10 m³ × 350 + 1,000 kg × 4.50
            // + 50 m² × 45 = 3,500 + 4,500 + 2,250 = 10,250 before the other categories.
            double total = kpi.VolumenConcreto * PRECIO_CONCRETO_M3
                         + kpi.PesoAcero * PRECIO_ACERO_KG
                         + kpi.AreaEncofrado * PRECIO_ENCOFRADO_M2
                         + kpi.AreaAlbanileria * PRECIO_ALBANILERIA_M2
                         + kpi.AreaAcabados * PRECIO_ACABADOS_M2
                         + kpi.UnidadesCarpinteria * PRECIO_CARPINTERIA_UND
                         + kpi.PuntosSanitarios * PRECIO_SANITARIA_PTO
                         + kpi.PuntosElectricos * PRECIO_ELECTRICA_PTO;
            TxtCostoTotalHeader.Text = CurrencyService.FormatAmount(total);
        }

        #endregion

        #region Eventos UI

        /// <summary>
        /// Raised with the clicked card's Tag string so a host can open that section. Nothing
        /// happens when no one is subscribed.
        /// </summary>
        public event Action<string> SeccionSolicitada;

        private void Tarjeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only cards whose Tag is a string raise the event. A card without a Tag makes seccion
            // null, and nothing is raised.
            string seccion = (sender as System.Windows.FrameworkElement)?.Tag as string;
            if (seccion != null) SeccionSolicitada?.Invoke(seccion);
        }

        private void BtnExtraerTodo_Click(object sender, RoutedEventArgs e)
        {
            // Extraction reads the Revit model, so it runs on the Revit thread as on load, and the
            // splash follows it there.
            RevitDispatcher2.RunOnRevitThread(() =>
            {
            try
            {
                // CargarDatos catches its own exceptions and keeps the previous takeoff when
                // extraction fails or returns null, so an unchanged _datos means nothing was read.
                var anterior = _datos;
                CargarDatos();
                if (ReferenceEquals(_datos, anterior)) { Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), "No se pudo extraer el metrado del modelo.", Dialogs.MessageIcon.Error); return; }
                var kpi = _totales;
                Dialogs.ShowPremiumSplash(Localization.Lang.Get("Dashboard_ExtractTitle"),
                    string.Format(Localization.Lang.Get("Dashboard_ExtractSummary"),
                        kpi.VolumenConcreto.ToString("N2"), kpi.PesoAcero.ToString("N2"),
                        kpi.AreaEncofrado.ToString("N2"), kpi.AreaAlbanileria.ToString("N2"),
                        kpi.AreaAcabados.ToString("N2"), kpi.UnidadesCarpinteria, kpi.PuntosSanitarios, kpi.PuntosElectricos),
                    Dialogs.MessageIcon.Success);
            }
            catch (Exception ex)
            {
                Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"),
                    $"Error: {ex.Message}", Dialogs.MessageIcon.Error);
            }
            });
        }

        /// <summary>Datos para exportar: los ya cargados o, si no hay, una extracción nueva.</summary>
        private TakeoffReport PrepararDatosExportacionReal()
        {
            // The cached takeoff is preferred, so an export reflects the last refresh rather than
            // later model edits. A fresh extraction happens only when nothing is cached.
            var datos = _datos ?? Extraer();
            // When no takeoff can be obtained, the exporters still get a report carrying the
            // project name and export date.
            if (datos == null) return new TakeoffReport
            {
                NombreProyecto = _doc?.Title ?? "Proyecto",
                FechaExportacion = DateTime.Now
            };
            return TakeoffReport.Create(datos, _doc?.Title);
        }

        /// <summary>Configura una exportación REAL (misma ruta de exportación que usa el botón Exportar del Dashboard).</summary>
        private ConfiguracionExportacionDto CrearConfigExportacion(string ruta, string formato)
        {
            // Every section and every category is switched on. ArchivoRvt becomes an empty file
            // name when the document has no path or there is no document.
            var config = new ConfiguracionExportacionDto
            {
                RutaArchivo = ruta,
                FormatoExportacion = formato,
                NombreProyecto = _doc?.Title ?? "Proyecto",
                ElaboradoPor = Environment.UserName,
                Fecha = DateTime.Now,
                IncluirResumen = true,
                IncluirGraficos = true,
                IncluirFormulas = true,
                AgruparPorNivel = true,
                IncluirCaratula = true,
                IncluirIndice = true,
                IncluirFirma = true,
                ArchivoRvt = Path.GetFileName(_doc?.PathName ?? ""),
                FechaExtraccion = DateTime.Now,
                PartidasIncluidas = new List<string> { "Concreto", "Acero", "Encofrado", "Albañilería", "Acabados", "Carpintería", "Instalaciones" }
            };
            // Settings defaults are applied last, to the object already filled above.
            SettingsLoader.FillExportDefaults(config);
            return config;
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The service is checked before the save dialog opens, so the user isn't asked for
                // a path that can't be written.
                if (_exportacionService == null) { Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), "Servicio de exportación no disponible.", Dialogs.MessageIcon.Error); return; }

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"Metrado_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd_HHmm}",
                    DefaultExt = ".xlsx"
                };

                // Cancelling the dialog returns before any extraction or export work.
                if (dialog.ShowDialog() != true) return;

                var datos = PrepararDatosExportacionReal();
                var config = CrearConfigExportacion(dialog.FileName, "Excel");
                // Export failures reported through the result are shown with their message.
                // Exceptions fall to the catch below.
                var resultado = _exportacionService.ExportarExcel(config, datos);

                if (resultado.Exitoso)
                {
                    if (ConfirmDialog.Show(Localization.Lang.Get("Common_ExportComplete"),
                        Localization.Lang.Get("Dashboard_ExportExcelDone") + "\n\n" + dialog.FileName + "\n\n" + Localization.Lang.Get("Common_OpenFileAsk"),
                        true))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                else
                {
                    Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), resultado.Mensaje ?? "", Dialogs.MessageIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), $"Error exportando: {ex.Message}", Dialogs.MessageIcon.Error);
            }
        }

        private void BtnExportarPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same guard and flow as the Excel export, differing only in filter, file-name
                // prefix, format string and export call.
                if (_exportacionService == null) { Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), "Servicio de exportación no disponible.", Dialogs.MessageIcon.Error); return; }

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF Files (*.pdf)|*.pdf",
                    FileName = $"Reporte_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd_HHmm}",
                    DefaultExt = ".pdf"
                };

                if (dialog.ShowDialog() != true) return;

                var datos = PrepararDatosExportacionReal();
                var config = CrearConfigExportacion(dialog.FileName, "PDF");
                // The PDF uses the same report object and config defaults as the Excel export, so
                // both files describe the same takeoff.
                var resultado = _exportacionService.ExportarPdf(config, datos);

                if (resultado.Exitoso)
                {
                    if (ConfirmDialog.Show(Localization.Lang.Get("Common_ExportComplete"),
                        Localization.Lang.Get("Dashboard_ExportPDFDone") + "\n\n" + dialog.FileName + "\n\n" + Localization.Lang.Get("Common_OpenFileAsk"),
                        true))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                else
                {
                    Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), resultado.Mensaje ?? "", Dialogs.MessageIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), $"Error exportando: {ex.Message}", Dialogs.MessageIcon.Error);
            }
        }

        private void BtnExportarS10_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same guard and flow as the other exports, with extra settings for the
                // budgeting-software format.
                if (_exportacionService == null) { Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), "Servicio de exportación no disponible.", Dialogs.MessageIcon.Error); return; }

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "S10 Files (*.s10;*.txt)|*.s10;*.txt|Todos|*.*",
                    FileName = $"S10_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd_HHmm}",
                    DefaultExt = ".s10"
                };

                if (dialog.ShowDialog() != true) return;

                var datos = PrepararDatosExportacionReal();
                var config = CrearConfigExportacion(dialog.FileName, "S10");
                // These three settings are set after CrearConfigExportacion, so they apply only to
                // this export and replace whatever the defaults step left.
                config.VersionS10 = "S10 2005";
                config.MapeoAutomatico = true;
                config.IncluirSubpartidas = true;

                var resultado = _exportacionService.ExportarS10(config, datos);

                if (resultado.Exitoso)
                {
                    if (ConfirmDialog.Show(Localization.Lang.Get("Common_ExportComplete"),
                        Localization.Lang.Get("Dashboard_ExportS10Done") + "\n\n" + dialog.FileName + "\n\n" + Localization.Lang.Get("Common_OpenFolderAsk"),
                        true))
                        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{dialog.FileName}\"");
                }
                else
                {
                    Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), resultado.Mensaje ?? "", Dialogs.MessageIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), $"Error exportando: {ex.Message}", Dialogs.MessageIcon.Error);
            }
        }

        #endregion

        #region Precios unitarios (guardados + importación)

        /// <summary>
        /// Exact prices per project item code, shared by all instances. Keys are the "~" codes
        /// written into the template, and each value prefills that item's price cell in the next
        /// template.
        /// </summary>
        private static Dictionary<string, double> _preciosDetalle = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing file leaves the dictionary as initialized. A read or parse error is logged and
        /// leaves it unchanged. A JSON null becomes a new empty dictionary.
        /// </summary>
        private static void CargarPreciosDetalle()
        {
            try
            {
                if (!File.Exists(PreciosDetalleFile)) return;
                _preciosDetalle = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(PreciosDetalleFile))
                                  ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "DashboardProControl.CargarPreciosDetalle", ex); }
        }

        private static void GuardarPreciosDetalle()
        {
            try
            {
                // Creates the application-data folder first, because File.WriteAllText fails when
                // the directory is missing.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PreciosDetalleFile));
                File.WriteAllText(PreciosDetalleFile, System.Text.Json.JsonSerializer.Serialize(_preciosDetalle, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "DashboardProControl.GuardarPreciosDetalle", ex); }
        }

        /// <summary>Indica si hay precios importados (origen visible en el Dashboard).</summary>
        private static bool _preciosImportados;

        // Precios unitarios por defecto (sobreescritos por la importación o los guardados)
        private static double PRECIO_CONCRETO_M3 = 350.00;
        /// <summary>
        /// Category prices used by the cards, the header total and the template fallback. They are
        /// static and mutable: the static constructor and the import overwrite them through
        /// AplicarPrecio, and GuardarPrecios persists all eight.
        /// </summary>
        private static double PRECIO_ACERO_KG = 4.50;
        private static double PRECIO_ENCOFRADO_M2 = 45.00;
        private static double PRECIO_ALBANILERIA_M2 = 85.00;
        private static double PRECIO_ACABADOS_M2 = 65.00;
        private static double PRECIO_CARPINTERIA_UND = 450.00;
        private static double PRECIO_SANITARIA_PTO = 120.00;
        private static double PRECIO_ELECTRICA_PTO = 65.00;

        /// <summary>
        /// Holds one price per category code. It is written whole by GuardarPrecios, so after any
        /// import it contains all eight codes.
        /// </summary>
        private static readonly string PreciosFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelmeBex", "precios_unitarios.json");

        /// <summary>Precios exactos importados de la plantilla, por código de partida (el
        /// detalle de cada partida del proyecto, no el promedio maestro).</summary>
        private static readonly string PreciosDetalleFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelmeBex", "precios_partidas.json");

        /// <summary>
        /// An entry counts only if AplicarPrecio accepts it: a known code and a price above zero.
        /// Only then is the badge marked as imported. Unknown codes and zero prices are skipped
        /// silently.
        /// </summary>
        private static void CargarPreciosGuardados()
        {
            try
            {
                if (!File.Exists(PreciosFile)) return;
                var guardados = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(PreciosFile));
                if (guardados == null) return;
                foreach (var kv in guardados)
                    if (AplicarPrecio(kv.Key, kv.Value)) _preciosImportados = true; // solo si llego un precio real
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "DashboardProControl.CargarPreciosGuardados", ex); }
        }

        private static void GuardarPrecios()
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PreciosFile));
                // Saves every category, including ones still at default. Since defaults are
                // positive, the next session's load accepts all eight and shows the badge as
                // imported.
                var mapa = new Dictionary<string, double>
                {
                    ["CON-001"] = PRECIO_CONCRETO_M3,
                    ["ACE-001"] = PRECIO_ACERO_KG,
                    ["ENC-001"] = PRECIO_ENCOFRADO_M2,
                    ["ALB-001"] = PRECIO_ALBANILERIA_M2,
                    ["ACA-001"] = PRECIO_ACABADOS_M2,
                    ["CAR-001"] = PRECIO_CARPINTERIA_UND,
                    ["SAN-001"] = PRECIO_SANITARIA_PTO,
                    ["ELE-001"] = PRECIO_ELECTRICA_PTO
                };
                File.WriteAllText(PreciosFile, System.Text.Json.JsonSerializer.Serialize(mapa, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "DashboardProControl.GuardarPrecios", ex); }
        }

        /// <summary>Asigna un precio unitario a la partida maestra que le corresponde.</summary>
        private static bool AplicarPrecio(string codigo, double precio)
        {
            // Zero or negative prices are rejected before the code is examined. Callers count only
            // true results, so a rejected price is never reported as applied.
            if (precio <= 0) return false;
            // Trimming and upper-casing let " con-001 " from a spreadsheet match CON-001. A code
            // outside the eight masters returns false, which the importer uses to try the
            // item-code path.
            switch (codigo.Trim().ToUpperInvariant())
            {
                case "CON-001": PRECIO_CONCRETO_M3 = precio; return true;
                case "ACE-001": PRECIO_ACERO_KG = precio; return true;
                case "ENC-001": PRECIO_ENCOFRADO_M2 = precio; return true;
                case "ALB-001": PRECIO_ALBANILERIA_M2 = precio; return true;
                case "ACA-001": PRECIO_ACABADOS_M2 = precio; return true;
                case "CAR-001": PRECIO_CARPINTERIA_UND = precio; return true;
                case "SAN-001": PRECIO_SANITARIA_PTO = precio; return true;
                case "ELE-001": PRECIO_ELECTRICA_PTO = precio; return true;
            }
            return false;
        }

        /// <summary>
        /// Runs once per process before the first instance or static member is used. Both files
        /// load before any dashboard shows prices, with category prices first and item prices
        /// second.
        /// </summary>
        static DashboardProControl()
        {
            CargarPreciosGuardados();
            CargarPreciosDetalle();
        }

        private void ActualizarPreciosUI()
        {
            // Each label shows the current static price through CurrencyService. It is called
            // after load and after each import so the labels follow the statics.
            TxtPrecioConcreto.Text = CurrencyService.FormatAmount(PRECIO_CONCRETO_M3);
            TxtPrecioAcero.Text = CurrencyService.FormatAmount(PRECIO_ACERO_KG);
            TxtPrecioEncofrado.Text = CurrencyService.FormatAmount(PRECIO_ENCOFRADO_M2);
            TxtPrecioAlbanileria.Text = CurrencyService.FormatAmount(PRECIO_ALBANILERIA_M2);
            TxtPrecioAcabados.Text = CurrencyService.FormatAmount(PRECIO_ACABADOS_M2);
            TxtPrecioCarpinteria.Text = CurrencyService.FormatAmount(PRECIO_CARPINTERIA_UND);
            TxtPrecioSanitaria.Text = CurrencyService.FormatAmount(PRECIO_SANITARIA_PTO);
            TxtPrecioElectrica.Text = CurrencyService.FormatAmount(PRECIO_ELECTRICA_PTO);
            ActualizarOrigenPrecios();
        }

        private void ActualizarOrigenPrecios()
        {
            TxtOrigenPrecios.Text = Localization.Lang.Get(_preciosImportados ? "Dashboard_PreciosImportados" : "Dashboard_PreciosDefecto");
            // The badge color pair is looked up as resources. FindResource throws if a key can't
            // be reached from this control, so the named brushes must be in scope.
            BadgeOrigenPrecios.Background = (System.Windows.Media.Brush)FindResource(_preciosImportados ? "MacOSGreen" : "MacOSGray2");
            TxtOrigenPrecios.Foreground = (System.Windows.Media.Brush)FindResource(_preciosImportados ? "MacOSBackground" : "MacOSTextSecondary");
        }

        private void BtnImportarPrecios_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls|All Files (*.*)|*.*",
                    Title = Localization.Lang.Get("Dashboard_SelectPriceFile")
                };
                if (dialog.ShowDialog() != true) return;

                // aplicados counts category prices set directly or through weighted averages.
                // detalladas counts item codes stored exactly. ignorados counts rows without a
                // usable price or with an unrecognized code.
                int aplicados = 0, ignorados = 0, detalladas = 0;
                // Per category code, it accumulates price × quantity and total quantity across
                // that category's item rows, so the average is applied only after every sheet has
                // been read.
                var ponderado = new Dictionary<string, (double Total, double Metrado)>();
                using (var wb = new XLWorkbook(dialog.FileName))
                {
                    foreach (var ws in wb.Worksheets)
                    {
                        // La hoja de valorizaciones trae metrados, no precios.
                        if (string.Equals(ws.Name, "VALORIZACION", StringComparison.OrdinalIgnoreCase)) continue;
                        // El ancho de columnas varia segun la hoja: la fila de cabecera se
                        // ubica por su contenido, no por numero fijo.
                        var filaCab = ws.RowsUsed().FirstOrDefault(r => r.Cell(1).GetString().Trim().ToUpperInvariant().StartsWith("CÓDIGO")
                                                                     || r.Cell(1).GetString().Trim().ToUpperInvariant().StartsWith("CODIGO"));
                        if (filaCab == null) continue;
                        // The template's detail sheets head column E with PRECIO UNITARIO, so they
                        // take this branch: price from E, quantity from D.
                        bool resumen = filaCab.Cell(5).GetString().ToUpperInvariant().Contains("PRECIO");
                        foreach (var row in ws.RowsUsed().Where(r => r.RowNumber() > filaCab.RowNumber()))
                        {
                            string cod = row.Cell(1).GetString().Trim();
                            if (string.IsNullOrWhiteSpace(cod)) continue;
                            double precio;
                            double metrado = 0;
                            // Hojas con PRECIO en la columna E: el precio sale de E y el
                            // metrado de D; una fila sin precio se ignora.
                            if (resumen)
                            {
                                // A row without a positive numeric price in E is counted as
                                // ignored. The quantity in D is optional and stays 0 if it is not
                                // numeric.
                                if (!(row.Cell(5).TryGetValue<double>(out precio) && precio > 0)) { ignorados++; continue; }
                                row.Cell(4).TryGetValue<double>(out metrado);
                            }
                            else
                            {
                                // Precio de la columna F si lo hay; si no, la suma de las columnas D + E
                                if (row.Cell(6).TryGetValue<double>(out double pu) && pu > 0) precio = pu;
                                else
                                {
                                    double mat = row.Cell(4).TryGetValue<double>(out double mt) ? mt : 0;
                                    double mo = row.Cell(5).TryGetValue<double>(out double mo2) ? mo2 : 0;
                                    precio = mat + mo;
                                }
                                // In this branch metrado stays 0, so these rows can set exact item
                                // prices but never feed the weighted average.
                                if (precio <= 0) { ignorados++; continue; }
                            }

                            // A category code such as CON-001 sets its price directly. An item
                            // code is told apart by containing '~', which every template code
                            // does.
                            if (AplicarPrecio(cod, precio)) aplicados++;        // categoría maestra
                            else if (System.Linq.Enumerable.Contains(cod, '~')) // partida del proyecto (CodigoPartida)
                            {
                                _preciosDetalle[cod] = precio;
                                detalladas++;
                                // El Dashboard resume por categoría: se promedia (ponderado por
                                // metrado) sobre las partidas de cada maestro.
                                string master = MasterDeCodigo(cod);
                                // Only rows with a known category and a positive quantity feed the
                                // average. Example: two CONC~ rows, 10 m³ at 300 and 30 m³ at 400,
                                // give (3,000 + 12,000) / 40 = 375 for CON-001.
                                if (master.Length > 0 && metrado > 0)
                                {
                                    ponderado.TryGetValue(master, out var acc);
                                    ponderado[master] = (acc.Total + precio * metrado, acc.Metrado + metrado);
                                }
                            }
                            else ignorados++;
                        }
                    }
                }

                // Averages are applied after every row has been read, so a weighted average
                // replaces any direct category price for the same code found earlier in the file.
                foreach (var kv in ponderado.Where(a => a.Value.Metrado > 0))
                {
                    AplicarPrecio(kv.Key, kv.Value.Total / kv.Value.Metrado);
                    aplicados++;
                }

                // Everything is persisted and the labels refreshed only if something was applied.
                // The model refresh is sent to the Revit thread so the cards and header reprice
                // with the new values.
                if (aplicados > 0 || detalladas > 0)
                {
                    _preciosImportados = true;
                    GuardarPrecios();
                    GuardarPreciosDetalle();
                    ActualizarPreciosUI();
                    RevitDispatcher2.RunOnRevitThread(CargarDatos);
                    Dialogs.ShowPremiumSplash("Importar Precios",
                        "Precios importados desde:\n" + dialog.FileName + "\n\n" +
                        string.Format("• {0} partida(s) del proyecto con precio propio\n", detalladas) +
                        string.Format("• {0} precio(s) de categoría actualizados (ponderados por metrado)\n", aplicados) +
                        (ignorados > 0 ? string.Format("• {0} fila(s) ignoradas (sin código o sin precio)\n", ignorados) : "") +
                        "\nEl costo del Dashboard ya refleja SUS precios sobre los metrados reales.\n" +
                        "Todo queda guardado para próximas sesiones (precios_partidas.json).",
                        Dialogs.MessageIcon.Success);
                }
                else
                {
                    Dialogs.ShowPremiumSplash("Importar Precios",
                        Localization.Lang.Get("Precios_SinPrecios"),
                        Dialogs.MessageIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), $"Error importando precios: {ex.Message}", Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>Categoría maestra de un código de partida del proyecto; cadena vacía si
        /// no corresponde a ninguna.</summary>
        private static string MasterDeCodigo(string codigo)
        {
            // Maps a template item code to its category by prefix, ignoring case. For example,
            // "acer~X" gives ACE-001, and every ACAB~ variant (plaster, paint, floor) gives
            // ACA-001. Any other prefix returns an empty string, which the importer treats as no
            // category.
            string u = codigo.ToUpperInvariant();
            if (u.StartsWith("CONC~")) return "CON-001";
            if (u.StartsWith("ACER~")) return "ACE-001";
            if (u.StartsWith("ENCO~")) return "ENC-001";
            if (u.StartsWith("ALBA~")) return "ALB-001";
            if (u.StartsWith("ACAB~")) return "ACA-001";
            if (u.StartsWith("CARP~")) return "CAR-001";
            if (u.StartsWith("INST~SANI")) return "SAN-001";
            if (u.StartsWith("INST~ELEC")) return "ELE-001";
            return "";
        }
        /// <summary>
        /// The save dialog runs on the UI thread. The takeoff, the workbook and the snapshot are
        /// then built in one step sent to the Revit thread, which has its own error splash.
        /// </summary>
        private void BtnDescargarPlantilla_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"Plantilla_Precios_{_doc?.Title ?? "Proyecto"}_{DateTime.Now:yyyyMMdd}",
                    Title = Localization.Lang.Get("Dashboard_SavePriceTemplate")
                };
                if (sfd.ShowDialog() != true) return;

                // La plantilla sale con los metrados REALES de CADA PARTIDA del modelo.
                // Mismo modelo → mismos metrados que los precios que se van a importar.
                string destino = sfd.FileName;
                // The path is copied into a local before the lambda so the deferred work uses the
                // chosen file.
                RevitDispatcher2.RunOnRevitThread(() =>
                {
                    try
                    {
                        var d = PrepararDatosExportacionReal();
                        var partidas = ConstruirPartidasPlantilla(d);
                        int total = partidas.Sum(h => h.Filas.Count);
                        string nombreProy = _doc?.Title ?? "Proyecto";
                        // The previous cut must be loaded before Save below stores the current
                        // one. Otherwise the progress sheet would compare the model with itself.
                        var corteAnterior = VolumeHistoryStore.LoadLatest(nombreProy);
                        // Despite its name, this maps each item code to its summed quantity, not
                        // to a price. It is the snapshot stored as the new cut, compared against
                        // by the next template.
                        var preciosGuardados = partidas
                            .SelectMany(h => h.Filas)
                            .GroupBy(f => f.Cod)
                            .ToDictionary(g => g.Key, g => g.Sum(f => f.Metrado), StringComparer.OrdinalIgnoreCase);

                        using (var wb = new XLWorkbook())
                        {
                            // RESUMEN is added first, and detail sheets only for specialties that
                            // have rows. Its SUM formulas reference those sheets by name, so both
                            // steps must apply the same empty-list filter.
                            CrearHojaResumenPlantilla(wb, partidas);
                            foreach (var hoja in partidas.Where(h => h.Filas.Count > 0))
                                CrearHojaDetallePlantilla(wb, hoja.Nombre, hoja.Filas);
                            CrearHojaValorizaciones(wb, partidas, corteAnterior);
                            wb.SaveAs(destino);
                        }
                        // The snapshot is stored only after SaveAs succeeds. A failed save throws
                        // into the catch below and leaves the previous cut as the latest.
                        VolumeHistoryStore.Save(nombreProy, preciosGuardados);

                        Dialogs.ShowPremiumSplash("Plantilla Generada",
                            "Plantilla generada con LOS DATOS REALES del modelo:\n" + destino + "\n\n" +
                            string.Format("• {0} partidas con su metrado extraído de «{1}»\n", total, _doc?.Title) +
                            "• Una hoja por especialidad, con cabecera del proyecto\n\n" +
                            "Complete SOLO la columna «Precio Unitario» (en amarillo) y luego use\n" +
                            "«Importar Excel»: el complemento leerá sus precios reales partida por partida.",
                            Dialogs.MessageIcon.Success);
                        // A failure to open the file is only logged, since the workbook is already
                        // saved and the cut recorded.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(destino) { UseShellExecute = true }); }
                        catch (Exception ex) { ErrorLogger.LogException("Views", "DashboardProControl.BtnDescargarPlantilla_Click", ex); }
                    }
                    catch (Exception ex)
                    {
                        Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), $"Error generando plantilla: {ex.Message}", Dialogs.MessageIcon.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                Dialogs.ShowPremiumSplash(Localization.Lang.Get("Common_Error"), $"Error generando plantilla: {ex.Message}", Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// One template row. Cod is the "~" code the importer reads back, Metrado the quantity from
        /// the model, and Master the category code that supplies the fallback price.
        /// </summary>
        private sealed record FilaPlantilla(string Cod, string Desc, string Und, double Metrado, string Master);

        /// <summary>Arma las hojas de la plantilla, una por especialidad, con sus partidas
        /// reales del modelo agrupadas por tipo de material o elemento.</summary>
        private List<(string Nombre, List<FilaPlantilla> Filas)> ConstruirPartidasPlantilla(TakeoffReport d)
        {
            // ═══ ESTRUCTURAS — una partida por tipo de concreto (elemento y resistencia);
            //     un mismo tipo de elemento con dos resistencias son dos materiales distintos.
            var estructuras = new List<FilaPlantilla>();
            // Grouping by both structure type and strength gives one row per pair. Rows are
            // ordered by type, and rows sharing a type keep the order in which their groups first
            // appear.
            foreach (var g in (d.Concreto ?? new List<ElementoConcreto>()).GroupBy(x => (x.TipoEstructura, x.ResistenciaConcreto)).OrderBy(g => g.Key.TipoEstructura))
                estructuras.Add(new FilaPlantilla("CONC~" + g.Key.TipoEstructura + "~" + g.Key.ResistenciaConcreto, "CONCRETO " + g.Key.ResistenciaConcreto + " EN " + g.Key.TipoEstructura.ToUpperInvariant(), "m³", g.Sum(x => x.Volumen), "CON-001"));
            foreach (var g in (d.Acero ?? new List<ElementoAcero>()).GroupBy(x => x.Diametro).OrderBy(g => g.Key))
                estructuras.Add(new FilaPlantilla("ACER~" + g.Key, "ACERO DE REFUERZO fy=4200 kg/cm², " + g.Key, "kg", g.Sum(x => x.PesoTotal), "ACE-001"));
            foreach (var g in (d.Encofrado ?? new List<ElementoEncofrado>()).GroupBy(x => x.TipoEstructura).OrderBy(g => g.Key))
                estructuras.Add(new FilaPlantilla("ENCO~" + g.Key, "ENCOFRADO Y DESENCOFRADO EN " + g.Key.ToUpperInvariant(), "m²", g.Sum(x => x.AreaEncofrado), "ENC-001"));

            // ═══ ALBAÑILERIA — una por (tipo de muro, aparejo) ═══
            var albanileria = new List<FilaPlantilla>();
            foreach (var g in (d.Albanileria ?? new List<ElementoAlbanileria>()).GroupBy(x => (x.TipoMuro, x.Aparejo)).OrderBy(g => g.Key.TipoMuro))
                albanileria.Add(new FilaPlantilla("ALBA~" + g.Key.TipoMuro + "~" + g.Key.Aparejo, "MURO DE " + g.Key.TipoMuro.ToUpperInvariant() + " APAREJO DE " + g.Key.Aparejo.ToUpperInvariant(), "m²", g.Sum(x => x.Area), "ALB-001"));

            // ═══ ACABADOS — una por tipo de tarrajeo, pintura y piso ═══
            var acabados = new List<FilaPlantilla>();
            foreach (var g in (d.Tarrajeo ?? new List<ElementoTarrajeo>()).GroupBy(x => x.TipoTarrajeo).OrderBy(g => g.Key))
                acabados.Add(new FilaPlantilla("ACAB~TARR~" + g.Key, "TARRAJEO " + g.Key.ToUpperInvariant(), "m²", g.Sum(x => x.Area), "ACA-001"));
            foreach (var g in (d.Pintura ?? new List<ElementoPintura>()).GroupBy(x => x.TipoPintura).OrderBy(g => g.Key))
                acabados.Add(new FilaPlantilla("ACAB~PINT~" + g.Key, "PINTURA " + g.Key.ToUpperInvariant(), "m²", g.Sum(x => x.Area), "ACA-001"));
            foreach (var g in (d.Pisos ?? new List<ElementoPiso>()).GroupBy(x => x.TipoPiso).OrderBy(g => g.Key))
                acabados.Add(new FilaPlantilla("ACAB~PISO~" + g.Key, "PISO DE " + g.Key.ToUpperInvariant(), "m²", g.Sum(x => x.Area), "ACA-001"));

            // ═══ CARPINTERIA — una por tipo de puerta, ventana y mueble ═══
            var carpinteria = new List<FilaPlantilla>();
            // Doors, windows and furniture share one loop. Each list gets its own code segment, so
            // equal type names in two lists still produce distinct codes.
            foreach (var (items, tipo, cabeza) in new (List<ElementoCarpinteria> Items, string Tipo, string Cabeza)[] {
                (d.Puertas ?? new List<ElementoCarpinteria>(), "PUERTA", "PUER"),
                (d.Ventanas ?? new List<ElementoCarpinteria>(), "VENTANA", "VENT"),
                (d.Muebles ?? new List<ElementoCarpinteria>(), "MUEBLE", "MUEB") })
                foreach (var g in items.GroupBy(x => x.TipoCarpinteria).OrderBy(g => g.Key))
                    carpinteria.Add(new FilaPlantilla("CARP~" + cabeza + "~" + g.Key, tipo + " " + g.Key.ToUpperInvariant(), "und", g.Sum(x => Math.Max(1, x.Cantidad)), "CAR-001"));

            // ═══ INSTALACIONES — una por tipo de sistema ═══
            var instalaciones = new List<FilaPlantilla>();
            foreach (var g in (d.Sanitarios ?? new List<ElementoSanitario>()).GroupBy(x => x.TipoElemento).OrderBy(g => g.Key))
            {
                // If any element in a group is longer than 0.01, the whole group is measured in
                // metres by summing lengths. Lengths 2.0, 0 and 3.5 give 5.5 m. Otherwise it is
                // counted in points, with each element counting at least 1.
                bool lin = g.Any(x => x.Longitud > 0.01);
                instalaciones.Add(new FilaPlantilla("INST~SANI~" + g.Key, "IISS " + g.Key.ToUpperInvariant(), lin ? "m" : "pto", lin ? g.Sum(x => x.Longitud) : g.Sum(x => Math.Max(1, x.Cantidad)), "SAN-001"));
            }
            foreach (var g in (d.Electricos ?? new List<ElementoElectrico>()).GroupBy(x => x.TipoElemento).OrderBy(g => g.Key))
            {
                bool lin = g.Any(x => x.Longitud > 0.01);
                instalaciones.Add(new FilaPlantilla("INST~ELEC~" + g.Key, "IIEE " + g.Key.ToUpperInvariant(), lin ? "m" : "pto", lin ? g.Sum(x => x.Longitud) : g.Sum(x => Math.Max(1, x.Cantidad)), "ELE-001"));
            }

            // The order here sets the sheet order and the RESUMEN row order. Empty specialties
            // stay in the list and are filtered by the writers.
            return new List<(string, List<FilaPlantilla>)>
            {
                ("ESTRUCTURAS", estructuras),
                ("ALBAÑILERIA", albanileria),
                ("ACABADOS", acabados),
                ("CARPINTERIA", carpinteria),
                ("INSTALACIONES", instalaciones)
            };
        }

        /// <summary>
        /// Fallback price for a template row that has no saved exact price. An unrecognized
        /// category code gives 0.
        /// </summary>
        private static double PrecioMaestro(string master) => master switch
        {
            "CON-001" => PRECIO_CONCRETO_M3,
            "ACE-001" => PRECIO_ACERO_KG,
            "ENC-001" => PRECIO_ENCOFRADO_M2,
            "ALB-001" => PRECIO_ALBANILERIA_M2,
            "ACA-001" => PRECIO_ACABADOS_M2,
            "CAR-001" => PRECIO_CARPINTERIA_UND,
            "SAN-001" => PRECIO_SANITARIA_PTO,
            "ELE-001" => PRECIO_ELECTRICA_PTO,
            _ => 0.0
        };

        /// <summary>Cabecera de hoja: A1 título, A2 subtítulo, y los datos del proyecto en
        /// las filas fijas 3-5.</summary>
        private void EscribirCabeceraHoja(IXLWorksheet ws, string titulo)
        {
            // Rows 1 to 5 are the header block and row 6 stays empty, so the table header always
            // lands on FILA_CABECERA_TABLA, which both the formulas and the importer rely on.
            ws.Cell(1, 1).Value = "EVVILIN — PLANTILLA DE PRECIOS UNITARIOS";
            ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
            // The title and subtitle are merged across A to F to match the six table columns
            // below.
            ws.Range(1, 1, 1, 6).Merge();

            ws.Cell(2, 1).Value = titulo;
            ws.Cell(2, 1).Style.Font.Bold = true;
            ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromArgb(43, 87, 151);
            ws.Range(2, 1, 2, 6).Merge();

            ws.Cell(3, 1).Value = "PROYECTO:"; ws.Cell(3, 2).Value = _doc?.Title ?? "Proyecto";
            ws.Cell(4, 1).Value = "ARCHIVO:"; ws.Cell(4, 2).Value = Path.GetFileName(_doc?.PathName ?? "");
            ws.Cell(5, 1).Value = "FECHA:"; ws.Cell(5, 2).Value = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            ws.Range(3, 1, 5, 1).Style.Font.Bold = true;
        }

        // Especialidades de la plantilla — cada una es una hoja:
        // ESTRUCTURAS · ALBAÑILERIA · ACABADOS · CARPINTERIA · INSTALACIONES

        /// <summary>Hoja RESUMEN: una fila por especialidad «= Σ parciales de su hoja», y el
        /// costo total del proyecto al pie. Todo con fórmula: al editar precios se recalcula solo.</summary>
        private void CrearHojaResumenPlantilla(XLWorkbook wb, List<(string Nombre, List<FilaPlantilla> Filas)> hojas)
        {
            // Its header row starts with ESPECIALIDAD rather than CÓDIGO, so the price importer
            // never reads this sheet.
            var ws = wb.Worksheets.Add("RESUMEN");
            EscribirCabeceraHoja(ws, "RESUMEN POR ESPECIALIDAD — metrados reales del modelo");
            string[] cols = { "ESPECIALIDAD", "PARTIDAS", "METRADO TOTAL", "", "PARCIAL (S/.)", "" };
            for (int c = 0; c < cols.Length; c++)
            {
                var hc = ws.Cell(FILA_CABECERA_TABLA, c + 1);
                hc.Value = cols[c]; hc.Style.Font.Bold = true;
                hc.Style.Fill.BackgroundColor = XLColor.FromArgb(43, 87, 151);
                hc.Style.Font.FontColor = XLColor.White;
            }
            int r = FILA_CABECERA_TABLA + 1;
            // Walks the specialties with the same non-empty filter and order used to create the
            // detail sheets, so each formula below points at an existing sheet.
            foreach (var (nombre, filas) in hojas.Where(h => h.Filas.Count > 0))
            {
                ws.Cell(r, 1).Value = nombre;
                ws.Cell(r, 2).Value = filas.Count;
                ws.Cell(r, 3).Value = filas.Sum(f => f.Metrado);
                ws.Cell(r, 3).Style.NumberFormat.Format = "#,##0.00";
                // A detail sheet with 4 rows fills rows 8 to 11, so ultima = 7 + 4 = 11 and the
                // formula is =SUM('ACABADOS'!F8:F11). This holds only while the detail writer
                // starts at the row after the header and writes every row, one per line.
                int ultima = FILA_CABECERA_TABLA + filas.Count;   // la primera partida va en la fila siguiente a la cabecera
                // Quoting the sheet name keeps references to names with non-ASCII letters, such as
                // ALBAÑILERIA, valid in the formula.
                ws.Cell(r, 5).FormulaA1 = $"=SUM('{nombre}'!F{FILA_CABECERA_TABLA + 1}:F{ultima})";
                ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00";
                r++;
            }
            ws.Cell(r, 1).Value = "COSTO TOTAL DEL PROYECTO";
            ws.Cell(r, 1).Style.Font.Bold = true;
            // Total of the specialty subtotals, from the first data row to the last row written
            // before this one. It stays a formula so that editing prices in the detail sheets
            // updates it.
            ws.Cell(r, 5).FormulaA1 = $"=SUM(E{FILA_CABECERA_TABLA + 1}:E{r - 1})";
            ws.Cell(r, 5).Style.Font.Bold = true;
            ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00";
            ws.Range(r, 1, r, 6).Style.Fill.BackgroundColor = XLColor.FromArgb(232, 240, 254);
            ws.Columns().AdjustToContents();
            // Freezing through the table header row keeps the project block and the column titles
            // visible while scrolling.
            ws.SheetView.FreezeRows(FILA_CABECERA_TABLA);
        }

        /// <summary>Hoja de partidas de una especialidad: cabecera de proyecto + tabla
        /// técnica. Metrado fijo; PRECIO UNITARIO (celda amarilla = editable) propio por
        /// fila o por el maestro de la categoría; parcial = metrado × precio.</summary>
        private void CrearHojaDetallePlantilla(XLWorkbook wb, string nombre, List<FilaPlantilla> filas)
        {
            // The sheet name must match the name used in the RESUMEN formulas. Both come from the
            // same tuple.
            var ws = wb.Worksheets.Add(nombre);
            EscribirCabeceraHoja(ws, nombre + " — complete SOLO la columna PRECIO UNITARIO (amarilla)");
            // Column E's header contains PRECIO, which makes the importer read prices from E and
            // quantities from D for this sheet.
            string[] cols = { "CÓDIGO", "DESCRIPCIÓN", "UND", "METRADO", "PRECIO UNITARIO", "PARCIAL" };
            for (int c = 0; c < cols.Length; c++)
            {
                var hc = ws.Cell(FILA_CABECERA_TABLA, c + 1);
                hc.Value = cols[c]; hc.Style.Font.Bold = true;
                hc.Style.Fill.BackgroundColor = XLColor.FromArgb(43, 87, 151);
                hc.Style.Font.FontColor = XLColor.White;
            }
            int r = FILA_CABECERA_TABLA + 1;
            foreach (var f in filas)
            {
                ws.Cell(r, 1).Value = f.Cod;
                ws.Cell(r, 2).Value = f.Desc;
                ws.Cell(r, 3).Value = f.Und;
                ws.Cell(r, 4).Value = f.Metrado; ws.Cell(r, 4).Style.NumberFormat.Format = "#,##0.00";
                // An exact price saved by a previous import wins over the category price.
                // Importing a filled template and then downloading a new one carries each item's
                // own price into the yellow cell.
                double pu = _preciosDetalle.TryGetValue(f.Cod, out double guardado) ? guardado : PrecioMaestro(f.Master);
                ws.Cell(r, 5).Value = pu; ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(r, 5).Style.Fill.BackgroundColor = XLColor.FromArgb(255, 243, 176);
                // The subtotal stays a live formula, so changing the yellow price recalculates the
                // row and the RESUMEN totals that sum column F.
                ws.Cell(r, 6).FormulaA1 = $"=D{r}*E{r}"; ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
                r++;
            }
            ws.Columns().AdjustToContents();
            // Column 2 is widened to at least 45 after auto-fit, so long descriptions stay
            // readable even when the fit gives less.
            ws.Column(2).Width = Math.Max(ws.Column(2).Width, 45);
            ws.SheetView.FreezeRows(FILA_CABECERA_TABLA);
        }

        /// <summary>Hoja de valorización: compara cada partida con el corte anterior
        /// guardado de este proyecto y muestra el avance del periodo.</summary>
        private void CrearHojaValorizaciones(XLWorkbook wb, List<(string Nombre, List<FilaPlantilla> Filas)> hojas, VolumeSnapshot corteAnterior)
        {
            // The importer skips this sheet by name, because its numeric columns hold quantities,
            // not prices.
            var ws = wb.Worksheets.Add("VALORIZACION");
            string sub = corteAnterior == null
                ? "PRIMER CORTE — todavía no hay corte anterior con el que comparar"
                : $"AVANCE DESDE EL CORTE DEL {corteAnterior.Fecha:dd/MM/yyyy HH:mm}";
            EscribirCabeceraHoja(ws, $"VALORIZACIÓN DE METRADOS — {sub}");
            string[] cols = { "CÓDIGO", "DESCRIPCIÓN", "UND", "METRADO ANTERIOR", "METRADO ACTUAL", "AVANCE DEL PERIODO" };
            for (int c = 0; c < cols.Length; c++)
            {
                var hc = ws.Cell(FILA_CABECERA_TABLA, c + 1);
                hc.Value = cols[c]; hc.Style.Font.Bold = true;
                hc.Style.Fill.BackgroundColor = XLColor.FromArgb(43, 87, 151);
                hc.Style.Font.FontColor = XLColor.White;
            }
            int r = FILA_CABECERA_TABLA + 1;
            // Walks every specialty, including empty ones, which add no rows. Items that appear
            // only in the previous cut are not listed, since only current rows are visited.
            foreach (var (_, filas) in hojas)
                foreach (var f in filas)
                {
                    double anterior = 0;
                    // Without a previous cut the whole call is skipped. anterior also stays 0 when
                    // the code is missing from the cut, so a new item shows its full current
                    // quantity as progress.
                    corteAnterior?.Metrados.TryGetValue(f.Cod, out anterior);
                    // Progress is current minus previous. A previous 12.00 and a current 15.50
                    // give 3.50, and a negative value means the modelled quantity fell since the
                    // last cut.
                    double avance = f.Metrado - anterior;
                    ws.Cell(r, 1).Value = f.Cod;
                    ws.Cell(r, 2).Value = f.Desc;
                    ws.Cell(r, 3).Value = f.Und;
                    ws.Cell(r, 4).Value = anterior;
                    ws.Cell(r, 5).Value = f.Metrado;
                    ws.Cell(r, 6).Value = avance;
                    ws.Range(r, 4, r, 6).Style.NumberFormat.Format = "#,##0.00";
                    // Changes below 0.005 in absolute value are left unstyled, so rounding noise
                    // isn't highlighted. Larger changes are bold, green when positive and red when
                    // negative.
                    if (Math.Abs(avance) > 0.005)
                    {
                        ws.Cell(r, 6).Style.Font.Bold = true;
                        ws.Cell(r, 6).Style.Font.FontColor = avance > 0 ? XLColor.FromArgb(30, 126, 52) : XLColor.FromArgb(176, 42, 42);
                    }
                    r++;
                }
            ws.Columns().AdjustToContents();
            ws.Column(2).Width = Math.Max(ws.Column(2).Width, 45);
            ws.SheetView.FreezeRows(FILA_CABECERA_TABLA);
        }
        #endregion

    }
}
