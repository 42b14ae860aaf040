/*
 * Registers the add-in's ribbon and tracks license status. ConstruirRibbon declares every panel
 * and button as data: localized labels and tooltips come from Lang keys, command classes are named
 * by string, and icons are loaded by base name through a cache. It hands the whole list to
 * RibbonPanelBuilder. When the license watcher started in OnStartup finds the license revoked,
 * OnLicenseRevoked stores the new status, notifies the core, and queues a ribbon rebuild on the UI
 * dispatcher. Icons are read first from a packed resource path, then from a resources\icons folder
 * next to the assembly, and are null when neither works.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Text;
using CompletenessCheck;
using Diagnostics2;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix
{
    /// <summary>
    /// Aplicación principal del módulo SelreTix. Crea la cinta con el panel
    /// del núcleo Evvilin, el panel MEP y los paneles de las disciplinas.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed partial class App : IExternalApplication
    {
        private const string MODULE_NAME = "SelreTix";

        /// <summary>
        /// Backing field for ServiceStatus. The attribute hides it from the debugger's variable
        /// windows.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static CheckResult _serviceStatus;
        /// <summary>
        /// Dispatcher that ribbon rebuilds are marshalled onto. While it is null, a revocation
        /// still records the status but queues no rebuild.
        /// </summary>
        private static Dispatcher _uiDispatcher;
        /// <summary>Núcleo de licencia compartido; null hasta que arranca el complemento.</summary>
        private static SystemCore _systemCore;
        /// <summary>Vuelve a comprobar la licencia mientras corre el complemento; llama a OnLicenseRevoked.</summary>
        private static LicenseWatcher _licenseWatcher;
        /// <summary>Cinta y pestaña creadas al arrancar, para reconstruirla cuando cambia la licencia.</summary>
        private static UIControlledApplication _uiControlledApp;
        private static string _tabName;
        /// <summary>True si la licencia está activa.</summary>
        public static bool IsServiceActive => _systemCore != null && !IntegrityChecker.IsTamperedCached() && _systemCore.IsGateOpen();

        public static CheckResult ServiceStatus
        {
            get => _serviceStatus;
            private set => _serviceStatus = value;
        }

        public static string VersionString { get; } =
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>
        /// [sistema interno] Callback de revocación — invocado cuando la licencia
        /// deja de estar activa. Difiere la reconstrucción de la cinta al
        /// despachador de la interfaz.
        /// </summary>
        private static void OnLicenseRevoked(CheckResult result)
        {
            // The status is stored before anything else, so readers of ServiceStatus see the
            // revocation even if the later steps fail.
            ServiceStatus = result;
            // Any exception from the core call is logged as a warning and swallowed, so the ribbon
            // rebuild below is still queued.
            try { _systemCore?.Log(StringTable.GetString71()); } catch (Exception ex) { Log.Warn(StringTable.GetString72() + ex.Message); }
            // BeginInvoke queues the rebuild and returns at once. The rebuild then runs on the
            // thread that owns the dispatcher, which WPF requires for UI changes.
            _uiDispatcher?.BeginInvoke(new Action(delegate
            {
                TryRebuildRibbonForStatus();
            }));
        }
        
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                Lang.Init(application.ControlledApplication.Language);
                _uiDispatcher = Dispatcher.CurrentDispatcher;
                _uiControlledApp = application;
                _tabName = Lang.Get("Tab_Name");

                // La comprobación de licencia bloquea el arranque fuera del hilo de la interfaz; si
                // falla, los comandos abren el portal de servicio (IsServiceActive es false).
                _systemCore = new SystemCore(MODULE_NAME);
                try { ServiceStatus = System.Threading.Tasks.Task.Run(() => _systemCore.CheckAsync()).Result; }
                catch (Exception ex) { Log.Warn("OnStartup: comprobación de licencia fallida: " + ex.Message); }
                try
                {
                    // Como en MelmeBex: una reactivación vuelve a habilitar la cinta.
                    _licenseWatcher = new LicenseWatcher(_systemCore, TimeSpan.FromMinutes(20), OnLicenseRevoked, null,
                        status => _uiDispatcher?.BeginInvoke(new Action(TryRebuildRibbonForStatus)));
                    _licenseWatcher.Start();
                }
                catch (Exception ex) { Log.Warn("OnStartup: vigilancia de licencia: " + ex.Message); }

                ConstruirRibbon(application, _tabName, Assembly.GetExecutingAssembly().Location);
                WindowIconManager.Initialize();
                Log.Info("OnStartup: cinta creada, versión " + VersionString);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("OnStartup", ex);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            try { _licenseWatcher?.Dispose(); }
            catch (Exception ex) { Log.Warn("OnShutdown: " + ex.Message); }
            return Result.Succeeded;
        }

        /// <summary>Abre el portal de servicio (inicio de sesión y licencia) y guarda su resultado.</summary>
        public static void ShowServicePortal()
        {
            try
            {
                var portal = new ServicePortal(_systemCore, MODULE_NAME);
                portal.ShowDialog();
                if (portal.Result != null) ServiceStatus = portal.Result;
            }
            catch (Exception ex) { Log.Warn("ShowServicePortal: " + ex.Message); }
        }

        /// <summary>
        /// Revit no quita paneles ya creados: la cinta refleja el estado de la licencia
        /// habilitando o deshabilitando los paneles de la pestaña.
        /// </summary>
        private static void TryRebuildRibbonForStatus()
        {
            try
            {
                if (_uiControlledApp == null) return;
                foreach (var panel in _uiControlledApp.GetRibbonPanels(_tabName)) panel.Enabled = IsServiceActive;
            }
            catch (Exception ex) { Log.Warn("TryRebuildRibbonForStatus: " + ex.Message); }
        }

        /// <summary>
        /// Construye la cinta con el panel del núcleo, el panel MEP y los paneles de disciplinas.
        /// </summary>
        private static void ConstruirRibbon(UIControlledApplication app, string tabName, string asm)
        {
            // Namespace prefix for command class names. "SettingsCommand" becomes the full name
            // "SelreTix.Commands.SettingsCommand", which the button uses to find its command in the
            // assembly asm.
            string cmd = "SelreTix.Commands.";

            // The label comes from key clave and the tooltip from clave + "Tip". For
            // "Cmd_Settings" these are "Cmd_Settings" and "Cmd_SettingsTip". The icon base
            // "settings" later resolves to settings_large.png and settings_small.png.
            PushButtonData CreatePushButton(string nombre, string clave, string clase, string icono) =>
                Btn(nombre, Lang.Get(clave), Lang.Get(clave + "Tip"), cmd + clase, asm, icono);

            // Button creation is wrapped in a lambda, so the data is built only when the source is
            // evaluated. Plain buttons pass null as the second argument because they have no
            // submenu to fill.
            RibbonItemSource CreateButtonItem(string nombre, string clave, string clase, string icono) =>
                new RibbonItemSource(() => CreatePushButton(nombre, clave, clase, icono), null);

            // Fills the support pulldown with three commands that share the library icon. It is
            // passed as the callback of the support list source and receives the created
            // PulldownButton.
            void PopulateListMenuA(PulldownButton lista)
            {
                lista.AddPushButton(CreatePushButton("EvdeNor_ReportarError", "Cmd_ReportarError", "BugReportCommand", "library"));
                lista.AddPushButton(CreatePushButton("EvdeNor_Diagnostico", "Cmd_Diagnostico", "DiagnosticCommand", "library"));
                lista.AddPushButton(CreatePushButton("EvdeNor_ExportLogs", "Cmd_ExportLogs", "ExportLogsCommand", "library"));
            }

            // Fills the numbering pulldown with the quick and the advanced numbering commands,
            // both using the numeracion_puntos icon.
            void PopulateListMenuB(PulldownButton lista)
            {
                lista.AddPushButton(CreatePushButton("EvdeNor_NumeradoPuntosRapido", "Cmd_NumeradoPuntosRapido", "Electrico.CmdAutoNumeradoPuntos", "numeracion_puntos"));
                lista.AddPushButton(CreatePushButton("EvdeNor_NumeradoPuntosAvanzado", "Cmd_NumeradoPuntosAvanzado", "Electrico.CmdAutoNumeradoPuntos", "numeracion_puntos"));
            }

            // Each ReportTable pairs a localized panel title with an array of item groups, and
            // each inner array is a separate group handed to the builder. Pulldowns use the second
            // RibbonItemSource argument, so their submenu can be filled once the pulldown exists.
            var paneles = new List<ReportTable>
            {
                new ReportTable(Lang.Get("Panel_Evvilin"), new[]
                {
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_Settings", "Cmd_Settings", "SettingsCommand", "settings"),
                        CreateButtonItem("EvdeNor_CheckUpdates", "Cmd_CheckUpdates", "CheckUpdatesCommand", "download"),
                        CreateButtonItem("EvdeNor_CheckLicense", "Cmd_CheckLicense", "CheckLicenseCommand", "info"),
                    },
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_GitRepo", "Cmd_GitRepo", "OpenGitRepoCommand", "library"),
                        CreateButtonItem("EvdeNor_ViewGitBranches", "Cmd_ViewGitBranches", "ViewGitBranchesCommand", "library"),
                        new RibbonItemSource(() => Lista("EvdeNor_Support", Lang.Get("Cmd_Support"), "library", Lang.Get("Cmd_SupportTip")), PopulateListMenuA),
                    },
                }),
                new ReportTable(Lang.Get("Panel_MEP"), new[]
                {
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_HerIntarq", "Cmd_HerArchitecture", "HerArchitectureCommand", "liquid"),
                        CreateButtonItem("EvdeNor_HerIntHidro", "Cmd_HerPlumbing", "HerPlumbingCommand", "liquid"),
                        CreateButtonItem("EvdeNor_HerIntEle", "Cmd_HerElectrical", "HerElectricalCommand", "liquid"),
                    },
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_HerIntMec", "Cmd_HerMechanical", "HerMechanicalCommand", "liquid"),
                        CreateButtonItem("EvdeNor_HerIntAA", "Cmd_HerHVAC", "HerHVACCommand", "liquid"),
                        CreateButtonItem("EvdeNor_HerIntCI", "Cmd_HerFireProtection", "HerFireProtectionCommand", "liquid"),
                    },
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_HerIntTS", "Cmd_HerGasSupply", "HerGasSupplyCommand", "liquid"),
                    },
                }),
                new ReportTable(Lang.Get("Panel_Hidraulica"), new[]
                {
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_TapaLavamanos", "Cmd_TapaLavamanos", "TapaLavamanosCommand", "HID_TapaLavamanos"),
                        CreateButtonItem("EvdeNor_ConLabDes", "Cmd_ConLabDes", "ConLabDesCommand", "HID_Desague"),
                        CreateButtonItem("EvdeNor_PendDesaguesHorizontales", "Cmd_PendDesaguesHorizontales", "Sanitario.CmdVerificarPendientes", "HID_Pendiente"),
                    },
                }),
                new ReportTable(Lang.Get("Panel_Electrica"), new[]
                {
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_PotenciaAisladaPorCaja", "Cmd_PotenciaAisladaPorCaja", "PotenciaAisladaPorCajaCommand", "ELE_PotenciaCircuitosAislados"),
                        CreateButtonItem("EvdeNor_PotenciaAisladaPorCircuito", "Cmd_PotenciaAisladaPorCircuito", "PotenciaAisladaPorCircuitoCommand", "ELE_PotenciaCircuitosAislados"),
                        CreateButtonItem("EvdeNor_CargaTomasOmitidas", "Cmd_CargaTomasOmitidas", "CargaTomasOmitidasCommand", "ELE_CargasTomas"),
                    },
                }),
                new ReportTable(Lang.Get("Panel_Mecanica"), new[]
                {
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_AcomodarPunteosMec", "Cmd_AcomodarPunteosMec", "AcomodarPunteosMecCommand", "MEC_PunteosAHCamaras"),
                        CreateButtonItem("EvdeNor_PerdidaControlDamper", "Cmd_PerdidaControlDamper", "PerdidaControlDamperCommand", "MEC_DamperLongitud18"),
                        CreateButtonItem("EvdeNor_OmitirFcAcomEleMecan", "Cmd_OmitirFcAcomEleMecan", "OmitirFcAcomEleMecanCommand", "MEC_FactoresSimultaneidadRamales"),
                    },
                }),
                new ReportTable(Lang.Get("Panel_Arquitectura"), new[]
                {
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_PuertasOmitidas", "Cmd_PuertasOmitidas", "PuertasOmitidasCommand", "puertas"),
                        new RibbonItemSource(() => Lista("EvdeNor_NumeradoPuntos", Lang.Get("Cmd_NumeradoPuntos"), "numeracion_puntos", Lang.Get("Cmd_NumeradoPuntosTip")), PopulateListMenuB),
                        CreateButtonItem("EvdeNor_PuertasNoHospitalarias", "Cmd_PuertasNoHospitalarias", "PuertasNoHospitalariasCommand", "puertas"),
                    },
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_UnirTecho", "Cmd_UnirTecho", "UnirTechoCommand", "unir_techo"),
                        CreateButtonItem("EvdeNor_CortarTecho", "Cmd_CortarTecho", "CortarTechoCommand", "cortar_techo"),
                        CreateButtonItem("EvdeNor_PasarTecho", "Cmd_PasarTecho", "PasarTechoCommand", "pasa_techo"),
                    },
                }),
                new ReportTable(Lang.Get("Panel_TermosanitariasGas"), new[]
                {
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_CargaTermosanitariasOmitida", "Cmd_CargaTermosanitariasOmitida", "CargaTermosanitariasOmitidaCommand", "termico_sanitario_capacidad_aparatos"),
                        CreateButtonItem("EvdeNor_MostrarLongGasOmitidas", "Cmd_MostrarLongGasOmitidas", "MostrarLongGasOmitidasCommand", "TS_Lametros"),
                        CreateButtonItem("EvdeNor_ObtenerAltBirrefrigerante", "Cmd_ObtenerAltBirrefrigerante", "ObtenerAltBirrefrigeranteCommand", "TS_Refrigerante"),
                    },
                    new RibbonItemSource[]
                    {
                        CreateButtonItem("EvdeNor_DiaSifyCalentador", "Cmd_DiaSifyCalentador", "DiaSifyCalentadorCommand", "APEMAA_SIFON_H"),
                        CreateButtonItem("EvdeNor_ModificarLSN", "Cmd_ModificarLSN", "ModificarLSNCommand", "AS_Livelli"),
                        CreateButtonItem("EvdeNor_ActualizarAltAlimCalAgua", "Cmd_ActualizarAltAlimCalAgua", "ActualizarAltAlimCalAguaCommand", "termico_sanitario_calefaccion_abastecimiento"),
                    },
                }),
            };
            // The complete declarative list goes to the builder together with the tab name and the
            // "Tab_SelreTix" key. Adding a button only needs a new entry in the lists above.
            RibbonPanelBuilder.Build(app, tabName, paneles, "Tab_SelreTix");
        }

        /// <summary>Botón desplegable con submenú (lista de comandos).</summary>
        private static PulldownButtonData Lista(string nombre, string texto, string icono, string ayuda)
        {
            // All three images come from one icon base name. The large image is used for both
            // LargeImage and ToolTipImage, and the cache returns the same instance for both.
            var lista = new PulldownButtonData(nombre, texto)
            {
                LargeImage = LoadIcon(icono + "_large.png"),
                Image = LoadIcon(icono + "_small.png"),
                ToolTipImage = LoadIcon(icono + "_large.png"),
                ToolTip = ayuda,
            };
            return lista;
        }

        /// <summary>Botón de cinta con iconos y tooltip.</summary>
        private static PushButtonData Btn(string name, string text, string tip, string className, string asm, string iconBase)
        {
            // When the localized tip is null or whitespace, the tooltip falls back to the label
            // with underscores replaced by spaces, so "Numerar_Puntos" becomes "Numerar Puntos".
            var button = new PushButtonData(name, text, asm, className)
            {
                LargeImage = LoadIcon(iconBase + "_large.png"),
                Image = LoadIcon(iconBase + "_small.png"),
                ToolTipImage = LoadIcon(iconBase + "_large.png"),
                ToolTip = string.IsNullOrWhiteSpace(tip) ? text.Replace("_", " ") : tip
            };
            return button;
        }

        // ---- Iconos ----

        private static readonly Dictionary<string, BitmapImage> Iconos = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Cached by full file name. Null results are cached too, so a missing icon is looked up
        /// only once and every later request gets null straight away.
        /// </summary>
        private static BitmapImage LoadIcon(string name)
        {
            if (Iconos.TryGetValue(name, out var cached)) return cached;
            var img = CargarIcono(name);
            Iconos[name] = img;
            return img;
        }

        /// <summary>
        /// Tries two sources in order and returns null when both fail, so callers get a button
        /// without an image instead of an exception.
        /// </summary>
        private static BitmapImage CargarIcono(string name)
        {
            // 1) Recurso empaquetado dentro del ensamblado
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri("pack://application:,,,/" + typeof(App).Assembly.GetName().Name + ";component/Resources/Icons/" + name, UriKind.Absolute);
                // OnLoad reads the whole image during EndInit, so no file or stream stays open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Freezing makes the bitmap immutable, so the cached instance can be shared
                // between buttons and used from other threads.
                image.Freeze();
                return image;
            }
            catch (Exception ex) { Log.Debug(StringTable.GetString231() + ex.GetType().Name + ": " + ex.Message); }

            // 2) Respaldo: <carpeta del dll>/resources/icons/<name>
            try
            {
                // For example, settings_large.png is looked for at <assembly
                // folder>\resources\icons\settings_large.png.
                var dir = Path.GetDirectoryName(typeof(App).Assembly.Location);
                // An empty or missing directory, or a missing file, returns null without
                // attempting to load anything.
                if (string.IsNullOrEmpty(dir)) return null;
                var path = Path.Combine(dir, "resources", "icons", name);
                if (!File.Exists(path)) return null;

                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                // Any failure while decoding the file also yields null, which LoadIcon then
                // caches.
                return null;
            }
        }
    }
}
