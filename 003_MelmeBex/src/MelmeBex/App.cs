/*
 * Builds the add-in's ribbon panels and pull-down lists, loads their icons, registers its external
 * events and keeps every bundled tool module informed of the licence service state. Ribbon items
 * are described as specs whose factories call Boton, Lista, MakeButton and SetIcons. Every icon
 * goes through Icon, which caches the frozen WPF image produced by LoadIconFromResources,
 * ConvertImage and ResizeImage. Licence state lives in static fields shared with the watcher
 * callbacks: OnLicenseRevoked stores the new result, reruns PropagateServiceState, stops the MCP
 * service and queues a warning. Anything that touches the UI is queued on _uiDispatcher, and most
 * steps log failures instead of throwing, so one broken part does not stop the rest of startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Addin.BrickPlacement;
using App.BrickEdges;
using App.Resources;
using Evvilin.Core.Services.Models;
using MelmeBex.Localization;
using MelmeBex.Mcp;
using MelmeBex.Services.Blocks;
using MelmeBex.Services.Skp;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using ViewTemplateDefaults;

namespace MelmeBex
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public partial class App : IExternalApplication
    {
        // Identificadores propios de la suite
        private const string RibbonTab = "EvvilinGen";
        private const string ModuleName = "MelmeBex";

        // Estado de licencia: true sólo si el servicio responde y admite nuestro ámbito
        public static bool IsServiceActive => _systemCore != null && !ServiceSuspension.IsActive() && _systemCore.ChecksOk();

        // Respuesta más reciente del servidor de licencias.
        private static volatile CheckResult _serviceStatus;
        /// <summary>
        /// The setter is private, so only this class can replace the status. Other code can read it
        /// at any time.
        /// </summary>
        public static CheckResult ServiceStatus { get => _serviceStatus; private set => _serviceStatus = value; }
        /// <summary>
        /// PropagateServiceState holds this lock for its whole pass. As a result, a propagation at
        /// startup and one triggered by a revocation run one after the other and never interleave
        /// their module calls.
        /// </summary>
        private static readonly object _propagateLock = new object();

        // Dispatcher de la UI: los avisos y el pintado de pestañas se reprograman aquí.
        private static System.Windows.Threading.Dispatcher _uiDispatcher;

        // Iconos ya decodificados y congelados, por (ensamblado, recurso, tamaño): el GDI+ solo corre en el primer acceso.
        private static readonly Dictionary<string, ImageSource> Iconos = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Replaces any running licence watcher with a new one bound to the current core. The old
        /// watcher is disposed first, so the previous instance is shut down before its replacement
        /// starts. Every failure is logged and swallowed, so calling this method never throws into
        /// its caller.
        /// </summary>
        private static void RestartLicenseWatcher()
        {
            try
            {
                // The null-conditional call lets the first call, when no watcher exists yet, skip
                // the dispose. If the core is missing, the method returns right after disposal and
                // no new watcher is started.
                _licenseWatcher?.Dispose();
                if (_systemCore == null) return;
                // The watcher receives the core, a span of 20 minutes, OnLicenseRevoked as the
                // revocation callback, null for the fourth argument, and the reactivation lambda
                // below.
                _licenseWatcher = new LicenseWatcher(_systemCore, TimeSpan.FromMinutes(20), OnLicenseRevoked, null, status =>
                {
                    // Reactivación: volver a reflejar el estado en la UI.
                    var dispatcher = _uiDispatcher;
                    // The dispatcher is copied into a local before the check, so a later change to
                    // the field cannot turn it null between the test and the BeginInvoke call.
                    if (dispatcher == null) return;
                    // Notify is queued with BeginInvoke rather than called directly. It therefore
                    // runs on the dispatcher's thread whatever thread the watcher raises the
                    // callback from, and the watcher never waits for the UI.
                    dispatcher.BeginInvoke((Action)(() => LicenseStatusNotifier.Notify(status)));
                });
                // Start is called only after the field holds the new watcher. If Start throws, the
                // exception lands in the catch below and is logged.
                _licenseWatcher.Start();
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString216(), StringTable.DecodedString217() + ex.Message, ex); }
        }

        /// <summary>La licencia se ha revocado en caliente: deja la suite en modo bloqueado, detiene la cabina MCP
        /// y avisa al usuario. Las llamadas a la UI se reprograman en el despachador.</summary>
        private static void OnLicenseRevoked(CheckResult result)
        {
            // The result is stored before anything else because PropagateServiceState reads
            // ServiceStatus. If the order were reversed, the modules would be configured again
            // with the previous, non-revoked result.
            ServiceStatus = result;
            // Each step has its own try, so a failure in logging, propagation or the MCP stop is
            // logged and the next step still runs. The warning dialog is always queued as long as
            // a dispatcher exists.
            try { _systemCore?.Log(StringTable.DecodedString218()); }
            catch (Exception ex) { ErrorLogger.Log(StringTable.DecodedString208(), StringTable.DecodedString219() + ex.Message); }
            try { PropagateServiceState(); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString220(), ex); }
            // The MCP service is stopped after the modules have received the revoked status. Tools
            // therefore lock first, and the server shuts down second.
            try { McpService.Detener(); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString220(), ex); }
            var dispatcher = _uiDispatcher;
            if (dispatcher == null) return;
            // The dialog shows the server's message as is when it has visible text. If result is
            // null, or Msg is null, empty or blank (for example "   "), the localized default text
            // is shown instead. ShowServicePortal is passed with its own localized label.
            dispatcher.BeginInvoke((Action)(() => AlertDialog.Show(
                Lang.Get(StringTable.CachedStringAt7342()),
                string.IsNullOrWhiteSpace(result?.Msg) ? Lang.Get(StringTable.CachedStringAt7343()) : result.Msg,
                ShowServicePortal,
                Lang.Get(StringTable.CachedStringAt7344()),
                AlertDialog.AlertLevel.Warning,
                12)));
        }

        /// <summary>
        /// Runs action and never lets its exception escape. The what label is concatenated into
        /// both log messages, so the entry names the module that failed. PropagateServiceState
        /// depends on this to keep configuring the remaining modules after one fails.
        /// </summary>
        private static void Safe(string what, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                // The short log line has its own try. If writing it fails, that second error is
                // logged separately and the detailed ErrorLogger call below still runs with the
                // original exception.
                try { ErrorLogger.Log(StringTable.DecodedString208(), StringTable.DecodedString221() + what + StringTable.DecodedString222() + ex.Message); }
                catch (Exception ex2) { ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString223(), ex2); }
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString223(), StringTable.DecodedString224() + what + StringTable.DecodedString225() + ex.Message, ex);
            }
        }

        /// <summary>Reprograma a la UI el pintado de las pestañas habilitadas.</summary>
        private static void PintarPestanas(UIApplication uiApp)
        {
            // Copying the dispatcher to a local and returning on null means that no tab repaint is
            // queued before a UI dispatcher is known.
            var dispatcher = _uiDispatcher;
            if (dispatcher == null) return;
            // Background priority lets pending input and rendering on the dispatcher run first.
            // The exception is caught inside the lambda because an error thrown there would
            // otherwise surface on the dispatcher rather than here.
            dispatcher.BeginInvoke((Action)(() =>
            {
                try { RibbonDevelopers.AplicarPestanas(uiApp); }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.CachedStringAt7348(), StringTable.CachedStringAt7349() + ex.Message, ex); }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds one native panel through TryCreatePanelNativo. Any exception while creating
        /// buttons is logged under the panel name and does not stop the other panels. Items already
        /// added before the failure stay on the panel.
        /// </summary>
        private void CreatePanelAnalysis(UIControlledApplication application, string suiteDll)
        {
            TryCreatePanelNativo(Lang.Get(StringTable.DecodedString256()), application, panel =>
            {
                // The main button also gets a long description and URL contextual help. Its icon
                // is looked up with the same table string as both the assembly and the resource
                // name.
                var principal = MakeButton(StringTable.CachedStringAt7350(), Lang.Get(StringTable.CachedStringAt7351()), suiteDll, StringTable.CachedStringAt7352(), Lang.Get(StringTable.CachedStringAt7353()));
                principal.LongDescription = Lang.Get(StringTable.CachedStringAt7354());
                principal.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, StringTable.CachedStringAt7355()));
                SetIcons(principal, StringTable.CachedStringAt7356(), StringTable.CachedStringAt7356(), true);

                var segundo = MakeButton(StringTable.CachedStringAt7357(), Lang.Get(StringTable.CachedStringAt7358()), suiteDll, StringTable.CachedStringAt7359(), Lang.Get(StringTable.CachedStringAt7360()));
                SetIcons(segundo, StringTable.CachedStringAt7361(), StringTable.CachedStringAt7361(), true);

                var tercero = MakeButton(StringTable.CachedStringAt7362(), Lang.Get(StringTable.CachedStringAt7363()), suiteDll, StringTable.CachedStringAt7364(), Lang.Get(StringTable.CachedStringAt7365()));
                SetIcons(tercero, StringTable.CachedStringAt7366(), StringTable.CachedStringAt7366(), true);

                // The first three buttons share one stacked slot. They must all be fully built,
                // icons included, before this call.
                panel.AddStackedItems(principal, segundo, tercero);

                // The fourth button uses the same icon keys as tercero, so its three sizes come
                // from the Icon cache without another decode. It is then added on its own after
                // the stack.
                var cuarto = MakeButton(StringTable.CachedStringAt7367(), Lang.Get(StringTable.CachedStringAt7368()), suiteDll, StringTable.CachedStringAt7369(), Lang.Get(StringTable.CachedStringAt7370()));
                SetIcons(cuarto, StringTable.CachedStringAt7366(), StringTable.CachedStringAt7366(), true);
                panel.AddItem(cuarto);
            });
        }

        /// <summary>
        /// Combines MakeButton and SetIcons. Every button made this way gets the 16, 32 and 200
        /// pixel images from the same assembly and resource pair.
        /// </summary>
        private PushButtonData Boton(string nombre, string texto, string ayuda, string dll, string clase, string ensamblado, string recurso)
        {
            var boton = MakeButton(nombre, texto, dll, clase, ayuda);
            SetIcons(boton, ensamblado, recurso, true);
            return boton;
        }

        private PulldownButtonData Lista(string nombre, string texto, string ayuda, string ensamblado, string recurso)
        {
            // A pull-down gets only the 16 and 32 pixel images; no tooltip image is set.
            var lista = new PulldownButtonData(nombre, texto)
            {
                Image = Icon(ensamblado, recurso, 16),
                LargeImage = Icon(ensamblado, recurso, 32)
            };
            // A null ayuda leaves the tooltip at its default. The third, sixth and seventh lists
            // in PanelesCinta pass null.
            if (ayuda != null) lista.ToolTip = ayuda;
            return lista;
        }

        /// <summary>
        /// Creates the button data with a tooltip but no images. Callers add icons afterwards with
        /// SetIcons or by setting the image properties directly.
        /// </summary>
        private static PushButtonData MakeButton(string internalName, string text, string dll, string className, string tooltip)
        {
            return new PushButtonData(internalName, text, dll, className) { ToolTip = tooltip };
        }

        private void SetIcons(PushButtonData btn, string assembly, string resource, bool hasTooltipImage = true)
        {
            btn.Image = Icon(assembly, resource, 16);
            btn.LargeImage = Icon(assembly, resource, 32);
            // With hasTooltipImage false, the 200 pixel image is neither loaded nor cached. Every
            // caller shown passes true.
            if (hasTooltipImage) btn.ToolTipImage = Icon(assembly, resource, 200);
        }

        private ImageSource Icon(string assembly, string resource, int size)
        {
            // The key joins assembly, resource and size. A pair requested at 16, 32 and 200 pixels
            // therefore makes three entries and three decodes, and a second request for the 16
            // pixel image returns the stored frozen instance.
            var clave = string.Format(StringTable.DecodedString257(), assembly, resource, size);
            if (!Iconos.TryGetValue(clave, out var icono))
            {
                icono = LoadIconFromResources(assembly, resource, size);
                // The result is stored even when it is null. A resource that failed to load is
                // looked up only once per size, and the same null is returned from then on.
                Iconos[clave] = icono;
            }
            return icono;
        }

        /// <summary>Publica el estado del servidor de licencias a cada módulo de la suite. Cada llamada va
        /// dentro de <see cref="Safe"/> para que el fallo de un módulo no rompa la carga del resto.</summary>
        private static void PropagateServiceState()
        {
            // The whole pass runs under _propagateLock. Modules are configured in the fixed order
            // below, and each call is independent of whether the previous one succeeded.
            lock (_propagateLock)
            {
            // Every module receives the same three arguments: the core, the status and the portal
            // callback. ServiceStatus is read separately inside each lambda, so a status stored
            // during the pass reaches the modules that have not run yet.
            Safe(StringTable.DecodedString258(), () => ServiceGuard.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString259(), () => ServiceLauncher.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString260(), () => LosaModule.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString261(), () => Helpers.Chat.App.InitializeFromSuite(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString262(), () => Helpers.Encofra.App.InitializeFromSuite(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString263(), () => Helpers.Cuantificacion.App.InitializeFromSuite(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString264(), () => DescriptiveReportModule.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString265(), () => ServiceGate2.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString266(), () => global::Addin.BrickPlacement.ServiceHost.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString267(), () => global::Finishes.ServiceGate.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString268(), () => GridModule.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString269(), () => ViewTemplateManager.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString270(), () => Helpers.expCAD.App.InitializeFromSuite(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString271(), () => Helpers.RGNavigator.App.InitializeFromSuite(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString272(), () => ServicePortalHost.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString273(), () => SheetToolsModule.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString274(), () => SuiteServiceHost.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString275(), () => DetailNumberLauncher.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString276(), () => ServiceLauncher2.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString277(), () => ServiceGateway.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString278(), () => global::ViewTemplateDefaults.ServiceGate.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString279(), () => ClashDetectionLauncher.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString280(), () => ExcelImportModule.Configure(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString281(), () => ServiceLauncher3.Initialize(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(StringTable.DecodedString282(), () => TaggingApplication.InitializeFromSuite(_systemCore, ServiceStatus, ShowServicePortal));
            Safe(nameof(global::Evvilin.Structural.LicenseGate), () => global::Evvilin.Structural.LicenseGate.Configure(() => IsServiceActive, ShowServicePortal));
            }
        }

        /// <summary>Crea y registra los ExternalEvent que dependen del Application.</summary>
        private void InitializeExternalEvents()
        {
            // Each initializer runs through TryInitEvent. A failure is logged under its label, and
            // the later events are still registered.
            TryInitEvent(StringTable.DecodedString269(), ViewTemplateManager.EnsureHandlers);
            TryInitEvent(StringTable.DecodedString283(), InitBlocksExternalEvent);
            TryInitEvent(StringTable.DecodedString284(), InitSkpExternalEvent);
            TryInitEvent(StringTable.DecodedString285(), InitFamilyPlacementEvent);
        }

        private static void InitSkpExternalEvent()
        {
            // The handler is stored on the launcher together with the ExternalEvent created from
            // it, so both are reachable from that static type. Each call replaces any pair
            // assigned earlier.
            var handler = new SkpFamilyLoaderHandler();
            SkpFamilyLauncher.Handler = handler;
            SkpFamilyLauncher.Event = ExternalEvent.Create(handler);
        }

        private static void InitFamilyPlacementEvent()
        {
            // The same pattern as the SKP loader: the handler is stored first, then the
            // ExternalEvent that wraps it.
            var handler = new FamilyPlacementHandler();
            FamilyPlacementLauncher.Handler = handler;
            FamilyPlacementLauncher.Event = ExternalEvent.Create(handler);
        }

        private static void InitBlocksExternalEvent()
        {
            // The same pattern for the blocks loader. The handler and its event are kept as a pair
            // on BlocksFamilyLauncher.
            var handler = new BlocksFamilyLoaderHandler();
            BlocksFamilyLauncher.Handler = handler;
            BlocksFamilyLauncher.Event = ExternalEvent.Create(handler);
        }

        private void CreatePanelFamiliasAddIns(UIControlledApplication application, string suiteDll)
        {
            // The whole panel is built inside one try. The first exception stops the remaining
            // buttons and is logged under this panel's message, while items already added stay.
            try
            {
                var panelName = Lang.Get(StringTable.DecodedString286());

                // An existing panel with the same localized name is reused, so running this
                // builder again adds its items to that panel instead of creating a second one.
                var panel = application.GetRibbonPanels().FirstOrDefault(p => p.Name == panelName)
                    ?? application.CreateRibbonPanel(panelName);

                // This button is built with the PushButtonData constructor directly. Its tooltip
                // and long description are set afterwards from localized keys.
                var bloquesModelo = new PushButtonData(StringTable.DecodedString287(), Lang.Get(StringTable.DecodedString288()), suiteDll, StringTable.DecodedString289());
                bloquesModelo.ToolTip = Lang.Get(StringTable.DecodedString290());
                bloquesModelo.LongDescription = Lang.Get(StringTable.DecodedString291());
                SetIcons(bloquesModelo, StringTable.DecodedString283(), StringTable.DecodedString292(), hasTooltipImage: true);

                var bloquesMasComunes = new PushButtonData(StringTable.DecodedString293(), Lang.Get(StringTable.DecodedString294()), suiteDll, StringTable.DecodedString295());
                bloquesMasComunes.ToolTip = Lang.Get(StringTable.DecodedString296());
                bloquesMasComunes.LongDescription = Lang.Get(StringTable.DecodedString297());
                SetIcons(bloquesMasComunes, StringTable.DecodedString284(), StringTable.DecodedString298(), hasTooltipImage: true);

                var bloquesCompleto = new PushButtonData(StringTable.DecodedString299(), Lang.Get(StringTable.DecodedString300()), suiteDll, StringTable.DecodedString301());
                bloquesCompleto.ToolTip = Lang.Get(StringTable.DecodedString302());
                bloquesCompleto.LongDescription = Lang.Get(StringTable.DecodedString303());
                // bloquesCompleto uses the same icon pair as bloquesMasComunes, so its images are
                // served from the cache.
                SetIcons(bloquesCompleto, StringTable.DecodedString284(), StringTable.DecodedString298(), hasTooltipImage: true);

                // The three block buttons share one stacked slot. The corner button follows as a
                // separate item.
                panel.AddStackedItems(bloquesModelo, bloquesMasComunes, bloquesCompleto);

                var corner = new PushButtonData(StringTable.DecodedString304(), Lang.Get(StringTable.DecodedString305()), suiteDll, StringTable.DecodedString306());
                corner.ToolTip = Lang.Get(StringTable.DecodedString307());
                corner.LongDescription = Lang.Get(StringTable.DecodedString308());
                SetIcons(corner, StringTable.DecodedString239(), StringTable.DecodedString309(), hasTooltipImage: true);

                panel.AddItem(corner);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString310(), StringTable.DecodedString311() + ex.Message, ex);
            }
        }

        /// <summary>Panel MCP: la consola y la configuración de la cabina.</summary>
        private void CreatePanelMcpAddIns(UIControlledApplication application, string suiteDll)
        {
            // The same find-or-create lookup as the other panels. This builder has no try of its
            // own, so an exception here reaches its caller.
            var panelName = Lang.Get(StringTable.DecodedString316());
            var panel = application.GetRibbonPanels().FirstOrDefault(p => p.Name == panelName)
                ?? application.CreateRibbonPanel(panelName);

            var console = MakeButton(StringTable.DecodedString317(), Lang.Get(StringTable.DecodedString318()), suiteDll, StringTable.DecodedString319(), Lang.Get(StringTable.DecodedString320()));
            SetIcons(console, StringTable.DecodedString228(), StringTable.DecodedString321(), hasTooltipImage: true);
            var setup = MakeButton(StringTable.DecodedString322(), Lang.Get(StringTable.DecodedString323()), suiteDll, StringTable.DecodedString324(), Lang.Get(StringTable.DecodedString325()));
            SetIcons(setup, StringTable.DecodedString228(), StringTable.DecodedString326(), hasTooltipImage: true);
            // The console button is added before the setup button, which fixes their left-to-right
            // order on the panel.
            panel.AddItem(console);
            panel.AddItem(setup);
        }

        /// <summary>Arranca la cabina MCP si el servicio de licencias está activo.</summary>
        public static bool TryIniciarServidor(out string motivo)
        {
            // motivo starts empty. On success it stays empty, and on either failure path it holds
            // a localized reason.
            motivo = string.Empty;
            // When the licence is not active, the method returns false with the localized reason
            // and never calls McpService.
            if (!IsServiceActive)
            {
                motivo = Lang.Get(StringTable.DecodedString313());
                return false;
            }

            try
            {
                McpService.Iniciar();
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(StringTable.DecodedString210(), StringTable.DecodedString314() + ex.Message);
                // The localized template is filled with the exception message as its first
                // argument. The same message has already been logged on the line above.
                motivo = string.Format(Lang.Get(StringTable.DecodedString315()), ex.Message);
                return false;
            }
        }

        /// <summary>Encendido automático: si el servicio está activo, el usuario pidió arrancar al abrir
        /// y la cabina no corre ya, se inicia.</summary>
        private static void ArrancarMcpSiCorresponde()
        {
            try
            {
                // The terms short-circuit: preferences are read only when the service is active,
                // and the EstaActivo check keeps an already running service from being started
                // twice.
                if (IsServiceActive && McpService.Preferencias.ArrancarAlAbrir && !McpService.EstaActivo)
                    TryIniciarServidor(out _);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString312(), ex);
            }
        }

        private void CreatePanelUtilidades1AddIns(UIControlledApplication application, string suiteDll)
        {
            try
            {
                // The panel is found or created by localized name, as in the other builders, and
                // any failure inside is logged under this panel's message.
                var panelName = Lang.Get(StringTable.DecodedString327());
                var panel = application.GetRibbonPanels().FirstOrDefault(p => p.Name == panelName)
                    ?? application.CreateRibbonPanel(panelName);

                var wall = new PushButtonData(StringTable.DecodedString328(), Lang.Get(StringTable.DecodedString329()), suiteDll, StringTable.DecodedString330());
                wall.ToolTip = Lang.Get(StringTable.DecodedString331());
                wall.LongDescription = Lang.Get(StringTable.DecodedString332());
                SetIcons(wall, StringTable.DecodedString245(), StringTable.DecodedString333(), hasTooltipImage: true);

                var joinFamily = new PushButtonData(StringTable.DecodedString334(), Lang.Get(StringTable.DecodedString335()), suiteDll, StringTable.DecodedString336());
                joinFamily.ToolTip = Lang.Get(StringTable.DecodedString337());
                joinFamily.LongDescription = Lang.Get(StringTable.DecodedString338());
                SetIcons(joinFamily, StringTable.DecodedString245(), StringTable.DecodedString339(), hasTooltipImage: true);

                var joinPreferences = new PushButtonData(StringTable.DecodedString340(), Lang.Get(StringTable.DecodedString341()), suiteDll, StringTable.DecodedString342());
                joinPreferences.ToolTip = Lang.Get(StringTable.DecodedString343());
                joinPreferences.LongDescription = Lang.Get(StringTable.DecodedString344());
                SetIcons(joinPreferences, StringTable.DecodedString245(), StringTable.DecodedString345(), hasTooltipImage: true);

                var reloadFromMenu = MakeButton(StringTable.DecodedString346(), Lang.Get(StringTable.DecodedString347()), suiteDll, StringTable.DecodedString348(), Lang.Get(StringTable.DecodedString349()));
                // The reload button takes its icon from a table string used as both the assembly
                // and the resource name, the same string that PropagateServiceState uses as a
                // module label.
                SetIcons(reloadFromMenu, StringTable.DecodedString270(), StringTable.DecodedString270(), hasTooltipImage: true);

                // The reload button is added first as a single item, so it sits to the left of the
                // three stacked wall and join buttons.
                panel.AddItem(reloadFromMenu);
                panel.AddStackedItems(wall, joinFamily, joinPreferences);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString350(), StringTable.DecodedString351() + ex.Message, ex);
            }
        }

        private void CleanupExternalEvents()
        {
            // Releases the view template handlers and logs any exception instead of throwing it.
            try { ViewTemplateManager.ReleaseHandlers(); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString352(), ex); }
        }

        private static void TryInitEvent(string name, Action init)
        {
            // Runs one initializer. The name is inserted into the error message so the log shows
            // which event failed to register.
            try { init(); }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString353(), StringTable.DecodedString354() + name + StringTable.DecodedString355() + ex.Message, ex);
            }
        }

        private RibbonPanel GetOrCreatePanelNativo(UIControlledApplication application, string panelName)
        {
            // The first panel whose Name equals panelName exactly is reused. A new panel is
            // created only when no match exists.
            return application.GetRibbonPanels().FirstOrDefault(p => p.Name == panelName)
                ?? application.CreateRibbonPanel(panelName);
        }

        private void TryCreatePanelNativo(string name, UIControlledApplication application, Action<RibbonPanel> build)
        {
            // The panel lookup and the build callback share one try. A failure in either is logged
            // with the panel name.
            try { build(GetOrCreatePanelNativo(application, name)); }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString356(), StringTable.DecodedString357() + name + StringTable.DecodedString180() + ex.Message, ex);
            }
        }

        /// <summary>Carga un icono: primero como recurso WPF del ensamblado, después como PNG junto al add-in
        /// y por último desde el ResourceManager del ensamblado.</summary>
        private static ImageSource LoadIconFromResources(string assemblyName, string resourceName, int size)
        {
            // First source: a stream from the WPF application's resources, addressed by an
            // absolute URI built from the assembly and resource names.
            try
            {
                var uri = new Uri(StringTable.DecodedString358() + assemblyName + StringTable.DecodedString359() + resourceName + StringTable.DecodedString360(), UriKind.Absolute);
                var info = System.Windows.Application.GetResourceStream(uri);
                // When no stream info comes back, this block is skipped without logging and the
                // PNG file beside the add-in is tried next.
                if (info != null)
                {
                    // ConvertImage runs before the using blocks end. This matters because a GDI+
                    // image created from a stream needs that stream open while it is drawn.
                    using (var stream = info.Stream)
                    using (var image = Image.FromStream(stream))
                    {
                        return ConvertImage(image, size);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in the first source are logged and then fall through to the file and
                // resource-manager sources, so a broken embedded resource does not hide the other
                // fallbacks.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString361(), StringTable.DecodedString362() + assemblyName + StringTable.DecodedString359() + resourceName + StringTable.DecodedString180() + ex.Message, ex);
            }

            try
            {
                // The folder is the one that holds this add-in's assembly. If Location gives no
                // directory name, the file source is skipped.
                var directorio = Path.GetDirectoryName(typeof(App).Assembly.Location);
                if (!string.IsNullOrEmpty(directorio))
                {
                    // The path is this directory plus a fixed subfolder, then the assembly name,
                    // then the resource name with the same suffix used in the URI.
                    var ruta = Path.Combine(directorio, StringTable.DecodedString363(), assemblyName, resourceName + StringTable.DecodedString360());
                    if (File.Exists(ruta))
                    {
                        using (var image = Image.FromFile(ruta))
                        {
                            return ConvertImage(image, size);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString361(), StringTable.DecodedString364() + assemblyName + StringTable.DecodedString359() + resourceName + StringTable.DecodedString180() + ex.Message, ex);
            }

            try
            {
                // Last source: a ResourceManager whose base name is the assembly name plus a fixed
                // suffix, read from this add-in's own assembly.
                var manager = new ResourceManager(assemblyName + StringTable.DecodedString365(), typeof(App).Assembly);
                using (var image = manager.GetObject(resourceName) as Image)
                {
                    // A missing resource, or one that is not an Image, gives null. Icon caches that
                    // null, so a missing icon is not searched for again.
                    return image == null ? null : ConvertImage(image, size);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.DecodedString361(), StringTable.DecodedString366() + resourceName + StringTable.DecodedString367() + assemblyName + StringTable.DecodedString368() + ex.Message, ex);
                return null;
            }
        }

        private static ImageSource ConvertImage(Image image, int size)
        {
            // The resized copy is disposed when the conversion ends. The returned WPF bitmap does
            // not depend on it.
            using (var resized = ResizeImage(image, size))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes EndInit read all the pixels at once, which is why the MemoryStream
                // can be disposed right after EndInit without the bitmap losing its data.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                using (var stream = new MemoryStream())
                {
                    // The image is saved as PNG so transparency survives the step from GDI+ to
                    // WPF. The stream is rewound to its start because the write leaves the
                    // position at the end.
                    resized.Save(stream, ImageFormat.Png);
                    stream.Seek(0, SeekOrigin.Begin);
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                }
                // Freezing makes the bitmap immutable and usable from any thread, which lets one
                // cached instance be shared by every ribbon item that requests it.
                bitmap.Freeze();
                return bitmap;
            }
        }

        private static Image ResizeImage(Image original, int maxDimension)
        {
            // The longer side is set to maxDimension and the other side is scaled, keeping the
            // proportions. A 64 x 32 image at size 16 has aspect 2, so width 16 and height 16 / 2
            // = 8. A 32 x 64 image has aspect 0.5, so width 8 and height 16.
            float aspect = (float)original.Width / original.Height;
            int width = aspect >= 1f ? maxDimension : (int)(maxDimension * aspect);
            // The integer cast truncates. A 100 x 30 image at size 16 gives 16 / 3.33 = 4.8, so a
            // height of 4. A strip more than 16 times wider than it is tall gives a height of 0,
            // which Bitmap rejects with an exception that the callers of ConvertImage catch and
            // log.
            int height = aspect >= 1f ? (int)(maxDimension / aspect) : maxDimension;
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // These high-quality settings smooth the scaling, which matters most for the 16
                // pixel ribbon icons drawn from larger sources.
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.DrawImage(original, 0, 0, width, height);
            }
            return bitmap;
        }

        /// <summary>Paneles de la pestaña de la suite, con sus botones y listas desplegables.</summary>
        private IEnumerable<RibbonPanelSpec> PanelesCinta(string dll)
        {
            // This method is an iterator, so each panel spec is built only when the caller
            // enumerates it. The local functions capture dll, so every button points at the same
            // command assembly.
            RibbonItemSpec CreateRibbonItem(string nombre, string texto, string ayuda, string clase, string ensamblado, string recurso, string largo = null)
            {
                // The button data and its icons are created inside the factory, so no icon is
                // loaded until the spec is used. The text and tooltip arguments, however, are
                // localized as soon as CreateRibbonItem is called. The long description, when
                // given, is localized only inside the factory.
                return new RibbonItemSpec(() =>
                {
                    var boton = Boton(nombre, texto, ayuda, dll, clase, ensamblado, recurso);
                    if (largo != null) boton.LongDescription = Lang.Get(largo);
                    return boton;
                }, null);
            }

            PushButtonData CreateCommandButton(string nombre, string clave, string comando, string recurso)
            {
                // The tooltip key is the text key plus a fixed suffix, the class name is a fixed
                // prefix plus comando, and the icons always come from one fixed assembly. Only the
                // resource varies per button.
                return Boton(nombre, Lang.Get(clave), Lang.Get(clave + StringTable.CachedStringAt7371()), dll, StringTable.CachedStringAt7372() + comando, StringTable.GetString552(), recurso);
            }

            PushButtonData CreateAltCommandButton(string nombre, string clave, string comando, string recurso)
            {
                // The same scheme as CreateCommandButton, with a different class-name prefix and a
                // different icon assembly.
                return Boton(nombre, Lang.Get(clave), Lang.Get(clave + StringTable.CachedStringAt7371()), dll, StringTable.CachedStringAt7373() + comando, StringTable.CachedStringAt7374(), recurso);
            }

            RibbonItemSpec CreateTitledItem(string nombre, string clave, string cinta, string comando, string recurso)
            {
                return new RibbonItemSpec(() =>
                {
                    var boton = CreateAltCommandButton(nombre, clave, comando, recurso);
                    // The ribbon caption is replaced with the localized cinta key, while the
                    // tooltip is still derived from clave.
                    boton.Text = Lang.Get(cinta);
                    return boton;
                }, null);
            }

            // The help button sets its three image sizes directly rather than through SetIcons.
            // The result matches SetIcons with a tooltip image, and it uses the same contextual
            // help URL as the analysis panel.
            RibbonItemData CreateHelpButton()
            {
                var ayuda = MakeButton(StringTable.DecodedString248(), Lang.Get(StringTable.CachedStringAt7375()), dll, StringTable.CachedStringAt7376(), Lang.Get(StringTable.CachedStringAt7377()));
                ayuda.LongDescription = Lang.Get(StringTable.CachedStringAt7378());
                ayuda.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, StringTable.CachedStringAt7355()));
                ayuda.LargeImage = Icon(StringTable.DecodedString261(), StringTable.CachedStringAt7379(), 32);
                ayuda.Image = Icon(StringTable.DecodedString261(), StringTable.CachedStringAt7379(), 16);
                ayuda.ToolTipImage = Icon(StringTable.DecodedString261(), StringTable.CachedStringAt7379(), 200);
                return ayuda;
            }

            // The pull-down's own icon matches the resource of the first button added to it in
            // AddMainListCommands.
            RibbonItemData CreateMainListEntry() => Lista(StringTable.CachedStringAt7380(), Lang.Get(StringTable.CachedStringAt7381()), Lang.Get(StringTable.CachedStringAt7382()), StringTable.DecodedString259(), StringTable.CachedStringAt7383());

            void AddMainListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateListButton(StringTable.DecodedString259(), StringTable.CachedStringAt7384(), StringTable.CachedStringAt7385(), StringTable.CachedStringAt7383()));
                lista.AddPushButton(CreateListButton(StringTable.LookupString6510(), StringTable.CachedStringAt7386(), StringTable.CachedStringAt7387(), StringTable.CachedStringAt7388()));
                lista.AddPushButton(CreateListButton(StringTable.CachedStringAt7389(), StringTable.CachedStringAt7390(), StringTable.CachedStringAt7391(), StringTable.CachedStringAt7388()));
            }

            // Unlike CreateCommandButton, the class name is passed in as is, and a long
            // description is added under the text key plus a second fixed suffix.
            PushButtonData CreateListButton(string nombre, string clave, string clase, string recurso)
            {
                var boton = Boton(nombre, Lang.Get(clave), Lang.Get(clave + StringTable.CachedStringAt7371()), dll, clase, StringTable.DecodedString259(), recurso);
                boton.LongDescription = Lang.Get(clave + StringTable.CachedStringAt7392());
                return boton;
            }

            RibbonItemData CreateSecondListEntry() => Lista(StringTable.CachedStringAt7393(), Lang.Get(StringTable.CachedStringAt7394()), Lang.Get(StringTable.CachedStringAt7395()), StringTable.DecodedString259(), StringTable.GetString655());

            void AddSecondListCommands(PulldownButton lista)
            {
                lista.AddPushButton(Boton(StringTable.CachedStringAt7396(), Lang.Get(StringTable.CachedStringAt7397()), Lang.Get(StringTable.CachedStringAt7398()), dll, StringTable.CachedStringAt7399(), StringTable.DecodedString259(), StringTable.GetString655()));
                lista.AddPushButton(Boton(StringTable.CachedStringAt7400(), Lang.Get(StringTable.CachedStringAt7401()), Lang.Get(StringTable.CachedStringAt7402()), dll, StringTable.CachedStringAt7403(), StringTable.DecodedString259(), StringTable.GetString655()));
            }

            // The third list has no tooltip. Its first button reuses the list's own text key as
            // its caption.
            RibbonItemData CreateThirdListEntry() => Lista(StringTable.CachedStringAt7404(), Lang.Get(StringTable.CachedStringAt7405()), null, StringTable.GetString1247(), StringTable.CachedStringAt7406());

            void AddThirdListCommands(PulldownButton lista)
            {
                var primero = Boton(StringTable.CachedStringAt7407(), Lang.Get(StringTable.CachedStringAt7405()), Lang.Get(StringTable.CachedStringAt7408()), dll, StringTable.CachedStringAt7409(), StringTable.GetString1247(), StringTable.CachedStringAt7406());
                primero.LongDescription = Lang.Get(StringTable.CachedStringAt7410());
                var tercero = Boton(StringTable.CachedStringAt7411(), Lang.Get(StringTable.CachedStringAt7412()), Lang.Get(StringTable.CachedStringAt7413()), dll, StringTable.CachedStringAt7414(), StringTable.DecodedString259(), StringTable.GetString655());
                tercero.LongDescription = Lang.Get(StringTable.CachedStringAt7415());
                lista.AddPushButton(primero);
                // Buttons are added in the order primero, the middle button, tercero, so that
                // order is what the list shows. A separator then sets apart the last entry.
                lista.AddPushButton(Boton(StringTable.GetCachedString839(), Lang.Get(StringTable.CachedStringAt7416()), Lang.Get(StringTable.CachedStringAt7417()), dll, StringTable.CachedStringAt7418(), StringTable.DecodedString259(), StringTable.GetCachedString855()));
                lista.AddPushButton(tercero);
                lista.AddSeparator();
                lista.AddPushButton(Boton(StringTable.DecodedString278(), Lang.Get(StringTable.CachedStringAt7419()), Lang.Get(StringTable.CachedStringAt7420()), dll, StringTable.CachedStringAt7421(), StringTable.DecodedString278(), StringTable.GetCachedString4064()));
            }

            RibbonItemData CreateSingleButtonEntry()
            {
                var boton = Boton(StringTable.CachedStringAt7422(), Lang.Get(StringTable.CachedStringAt7423()), Lang.Get(StringTable.CachedStringAt7424()), dll, StringTable.CachedStringAt7425(), StringTable.DecodedString261(), StringTable.CachedStringAt7426());
                // AvailabilityClassName names the class the host asks whether this command is
                // currently enabled, so the button can be greyed out without running the command.
                boton.AvailabilityClassName = StringTable.CachedStringAt7427();
                return boton;
            }

            RibbonItemData CreateSingleButtonWithNote()
            {
                var boton = Boton(StringTable.CachedStringAt7428(), Lang.Get(StringTable.CachedStringAt7429()), Lang.Get(StringTable.CachedStringAt7430()), dll, StringTable.CachedStringAt7431(), StringTable.DecodedString261(), StringTable.CachedStringAt7426());
                boton.LongDescription = Lang.Get(StringTable.CachedStringAt7432());
                // Like the previous entry, this button is gated by an availability class, and it
                // also has a long description.
                boton.AvailabilityClassName = StringTable.CachedStringAt7433();
                return boton;
            }

            // The fourth list and its first button share the same table string as the icon
            // resource, so the list header and that button use the same cached images.
            RibbonItemData CreateFourthListEntry() => Lista(StringTable.CachedStringAt7434(), Lang.Get(StringTable.CachedStringAt7435()), Lang.Get(StringTable.CachedStringAt7436()), StringTable.DecodedString261(), StringTable.CachedText3346());

            void AddFourthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(Boton(StringTable.CachedText3346(), Lang.Get(StringTable.CachedStringAt7435()), Lang.Get(StringTable.CachedStringAt7436()), dll, StringTable.CachedStringAt7437(), StringTable.DecodedString261(), StringTable.CachedText3346()));
                lista.AddPushButton(Boton(StringTable.CachedStringAt7438(), Lang.Get(StringTable.CachedStringAt7439()), Lang.Get(StringTable.CachedStringAt7440()), dll, StringTable.CachedStringAt7441(), StringTable.CachedStringAt7438(), StringTable.CachedStringAt7442()));
                lista.AddPushButton(Boton(StringTable.CachedStringAt7443(), Lang.Get(StringTable.CachedStringAt7444()), Lang.Get(StringTable.CachedStringAt7445()), dll, StringTable.CachedStringAt7446(), StringTable.CachedStringAt7447(), StringTable.CachedStringAt7448()));
            }

            RibbonItemData CreateFifthListEntry() => Lista(StringTable.CachedStringAt7449(), Lang.Get(StringTable.CachedStringAt7450()), Lang.Get(StringTable.CachedStringAt7451()), StringTable.DecodedString272(), StringTable.GetCachedString4062());

            // Separators split the fifth list into three groups: one, two and one buttons. Each
            // later button takes its icon assembly from the same string as its internal name.
            void AddFifthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(Boton(StringTable.CachedStringAt7452(), Lang.Get(StringTable.GetString7453()), Lang.Get(StringTable.CachedStringAt7451()), dll, StringTable.GetString7454(), StringTable.DecodedString272(), StringTable.GetCachedString4062()));
                lista.AddSeparator();
                lista.AddPushButton(Boton(StringTable.DecodedString273(), Lang.Get(StringTable.GetString7455()), Lang.Get(StringTable.GetString7456()), dll, StringTable.GetString7457(), StringTable.DecodedString273(), StringTable.GetCachedString4066()));
                lista.AddPushButton(Boton(StringTable.DecodedString275(), Lang.Get(StringTable.GetString7458()), Lang.Get(StringTable.GetString7459()), dll, StringTable.GetString7460(), StringTable.DecodedString275(), StringTable.GetCachedString4068()));
                lista.AddSeparator();
                lista.AddPushButton(Boton(StringTable.DecodedString276(), Lang.Get(StringTable.GetString7461()), Lang.Get(StringTable.GetString7462()), dll, StringTable.GetString7463(), StringTable.DecodedString276(), StringTable.GetCachedString4069()));
            }

            // The sixth list has no tooltip, and all four of its buttons share the list's icon, so
            // after the first load they are served from the cache.
            RibbonItemData CreateSixthListEntry() => Lista(StringTable.GetString7464(), Lang.Get(StringTable.GetString7465()), null, StringTable.DecodedString281(), StringTable.GetString7466());

            void AddSixthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(Boton(StringTable.GetString7467(), Lang.Get(StringTable.GetString7468()), Lang.Get(StringTable.GetString7469()), dll, StringTable.GetString7470(), StringTable.DecodedString281(), StringTable.GetString7466()));
                lista.AddPushButton(Boton(StringTable.GetString7471(), Lang.Get(StringTable.GetString7472()), Lang.Get(StringTable.GetString7473()), dll, StringTable.GetString7474(), StringTable.DecodedString281(), StringTable.GetString7466()));
                lista.AddPushButton(Boton(StringTable.GetString7475(), Lang.Get(StringTable.GetString7476()), Lang.Get(StringTable.GetString7477()), dll, StringTable.GetString7478(), StringTable.DecodedString281(), StringTable.GetString7466()));
                lista.AddPushButton(Boton(StringTable.GetString7479(), Lang.Get(StringTable.GetString7480()), Lang.Get(StringTable.GetString7481()), dll, StringTable.GetString7482(), StringTable.DecodedString281(), StringTable.GetString7466()));
            }

            // The seventh list follows the same pattern: no tooltip and one shared icon for the
            // header and all four commands.
            RibbonItemData CreateSeventhListEntry() => Lista(StringTable.GetString7483(), Lang.Get(StringTable.GetString7484()), null, StringTable.DecodedString282(), StringTable.GetString7485());

            void AddSeventhListCommands(PulldownButton lista)
            {
                lista.AddPushButton(Boton(StringTable.GetString7486(), Lang.Get(StringTable.GetString7487()), Lang.Get(StringTable.GetString7488()), dll, StringTable.GetString7489(), StringTable.DecodedString282(), StringTable.GetString7485()));
                lista.AddPushButton(Boton(StringTable.GetString7490(), Lang.Get(StringTable.GetString7491()), Lang.Get(StringTable.GetString7492()), dll, StringTable.GetString7493(), StringTable.DecodedString282(), StringTable.GetString7485()));
                lista.AddPushButton(Boton(StringTable.GetString7494(), Lang.Get(StringTable.GetString7495()), Lang.Get(StringTable.GetString7496()), dll, StringTable.GetString7497(), StringTable.DecodedString282(), StringTable.GetString7485()));
                lista.AddPushButton(Boton(StringTable.GetString7498(), Lang.Get(StringTable.GetString7499()), Lang.Get(StringTable.GetString7500()), dll, StringTable.GetString7501(), StringTable.DecodedString282(), StringTable.GetString7485()));
            }

            RibbonItemData CreateEighthListEntry() => Lista(StringTable.GetString7502(), Lang.Get(StringTable.GetString7503()), Lang.Get(StringTable.GetString7504()), StringTable.GetString552(), StringTable.GetString7505());

            // Both commands come from CreateCommandButton, so their tooltips and class names are
            // derived from the keys and command suffixes passed in.
            void AddEighthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7506(), StringTable.GetString7507(), StringTable.GetString7508(), StringTable.GetString7505()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7509(), StringTable.GetString7510(), StringTable.GetString7511(), StringTable.GetString7512()));
            }

            RibbonItemData CreateNinthListEntry() => Lista(StringTable.GetString7513(), Lang.Get(StringTable.GetString7514()), Lang.Get(StringTable.GetString7515()), StringTable.GetString552(), StringTable.GetString7516());

            void AddNinthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7517(), StringTable.GetString7518(), StringTable.GetString7519(), StringTable.GetString7516()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7520(), StringTable.GetString7521(), StringTable.GetString7522(), StringTable.GetString7523()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7524(), StringTable.GetString7525(), StringTable.GetString7526(), StringTable.GetString7527()));
            }

            RibbonItemData CreateTenthListEntry() => Lista(StringTable.GetString7528(), Lang.Get(StringTable.GetString7529()), Lang.Get(StringTable.GetString7530()), StringTable.CachedStringAt7374(), StringTable.GetString7531());

            // Every entry is built by CreateAltCommandButton, so all of them use the alternate
            // class prefix and icon assembly. The list header uses that same assembly.
            void AddTenthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateAltCommandButton(StringTable.GetString7532(), StringTable.GetString7530(), StringTable.GetString7533(), StringTable.GetString7531()));
                lista.AddPushButton(CreateAltCommandButton(StringTable.GetString7534(), StringTable.GetString7535(), StringTable.GetString7536(), StringTable.GetString7537()));
                lista.AddPushButton(CreateAltCommandButton(StringTable.GetString7538(), StringTable.GetString7539(), StringTable.GetString7540(), StringTable.GetString7541()));
                lista.AddPushButton(CreateAltCommandButton(StringTable.GetString7542(), StringTable.GetString7543(), StringTable.GetString7544(), StringTable.GetString7545()));
            }

            RibbonItemData CreateEleventhListEntry() => Lista(StringTable.GetString7546(), Lang.Get(StringTable.GetString7547()), Lang.Get(StringTable.GetString7548()), StringTable.CachedStringAt7374(), StringTable.GetString7549());

            void AddEleventhListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateAltCommandButton(StringTable.GetString7550(), StringTable.GetString7548(), StringTable.GetString7551(), StringTable.GetString7549()));
                lista.AddPushButton(CreateAltCommandButton(StringTable.GetString7552(), StringTable.GetString7553(), StringTable.GetString7554(), StringTable.GetString7555()));
            }

            // This is a plain button rather than a list; its spec at the end of the fifth panel
            // passes null as the list populator.
            RibbonItemData CreateTwelfthButton()
            {
                return Boton(StringTable.DecodedString274(), Lang.Get(StringTable.GetString7556()), Lang.Get(StringTable.GetString7557()), dll, StringTable.GetString7558(), StringTable.DecodedString274(), StringTable.GetCachedString4063());
            }

            RibbonItemData CreateThirteenthListEntry() => Lista(StringTable.GetString7559(), Lang.Get(StringTable.GetString7560()), Lang.Get(StringTable.GetString7561()), StringTable.GetString552(), StringTable.GetString7562());

            void AddThirteenthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString4704(), StringTable.GetString7563(), StringTable.GetString7564(), StringTable.GetString7565()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7566(), StringTable.GetString7567(), StringTable.GetString7568(), StringTable.GetString7569()));
            }

            RibbonItemData CreateFourteenthListEntry() => Lista(StringTable.GetString7570(), Lang.Get(StringTable.GetString7571()), Lang.Get(StringTable.GetString7572()), StringTable.GetString552(), StringTable.GetString7573());

            void AddFourteenthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7574(), StringTable.GetString7575(), StringTable.GetString7576(), StringTable.GetString7573()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7577(), StringTable.GetString7578(), StringTable.GetString7579(), StringTable.GetString7580()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7581(), StringTable.GetString7582(), StringTable.GetString7583(), StringTable.GetString7584()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7585(), StringTable.GetString7586(), StringTable.GetString7587(), StringTable.GetString7588()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7589(), StringTable.GetString7590(), StringTable.GetString7591(), StringTable.GetString7592()));
            }

            RibbonItemData CreateFifteenthListEntry() => Lista(StringTable.GetString7593(), Lang.Get(StringTable.GetString7594()), Lang.Get(StringTable.GetString7595()), StringTable.GetString552(), StringTable.GetString7596());

            void AddFifteenthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7597(), StringTable.GetString7598(), StringTable.GetString7599(), StringTable.GetString7600()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7601(), StringTable.GetString7602(), StringTable.GetString7603(), StringTable.GetString7604()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7605(), StringTable.GetString7606(), StringTable.GetString7607(), StringTable.GetString7596()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7608(), StringTable.GetString7609(), StringTable.GetString7610(), StringTable.GetString7611()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7612(), StringTable.GetString7613(), StringTable.GetString7614(), StringTable.GetString7615()));
                // A separator divides five derived commands from two final entries. The first of
                // those two builds its class and icon names directly through Boton instead of
                // through the command prefix.
                lista.AddSeparator();
                lista.AddPushButton(Boton(StringTable.DecodedString277(), Lang.Get(StringTable.GetString7616()), Lang.Get(StringTable.GetString7617()), dll, StringTable.GetString7618(), StringTable.DecodedString277(), StringTable.GetCachedString4025()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetCachedString6193(), StringTable.GetString7619(), StringTable.GetString7620(), StringTable.GetString7621()));
            }

            RibbonItemData CreateSixteenthListEntry() => Lista(StringTable.GetString7622(), Lang.Get(StringTable.GetString7623()), Lang.Get(StringTable.GetString7624()), StringTable.GetString728(), StringTable.GetString7625());

            void AddSixteenthListCommands(PulldownButton lista)
            {
                // The first two commands share the list's icon assembly. After the separator, the
                // third command keeps that assembly but uses its own resource.
                lista.AddPushButton(Boton(StringTable.GetString728(), Lang.Get(StringTable.GetString7626()), Lang.Get(StringTable.GetString7627()), dll, StringTable.GetString7628(), StringTable.GetString728(), StringTable.GetString7625()));
                lista.AddPushButton(Boton(StringTable.GetString7629(), Lang.Get(StringTable.GetString7630()), Lang.Get(StringTable.GetString7631()), dll, StringTable.GetString7632(), StringTable.GetString728(), StringTable.GetString7633()));
                lista.AddSeparator();
                lista.AddPushButton(Boton(StringTable.GetString2484(), Lang.Get(StringTable.GetString7634()), Lang.Get(StringTable.GetString7635()), dll, StringTable.GetString7636(), StringTable.GetString728(), StringTable.GetString7637()));
            }

            RibbonItemData CreateSeventeenthListEntry() => Lista(StringTable.GetString7638(), Lang.Get(StringTable.GetString7639()), Lang.Get(StringTable.GetString7640()), StringTable.GetString552(), StringTable.GetString7641());

            void AddSeventeenthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7642(), StringTable.GetString7643(), StringTable.GetString7644(), StringTable.GetString7645()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7646(), StringTable.GetString7647(), StringTable.GetString7648(), StringTable.GetString7649()));
                // The separator splits two derived commands from a directly built button and one
                // more derived command.
                lista.AddSeparator();
                lista.AddPushButton(Boton(StringTable.GetString764(), Lang.Get(StringTable.GetString7650()), Lang.Get(StringTable.GetString7651()), dll, StringTable.GetString7652(), StringTable.GetString764(), StringTable.GetString7653()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7654(), StringTable.GetString7655(), StringTable.GetString7656(), StringTable.GetString7657()));
            }

            RibbonItemData CreateEighteenthListEntry() => Lista(StringTable.GetString7658(), Lang.Get(StringTable.GetString7659()), Lang.Get(StringTable.GetString7660()), StringTable.GetString552(), StringTable.GetString7661());

            void AddEighteenthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7662(), StringTable.GetString7663(), StringTable.GetString7664(), StringTable.GetString7665()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7666(), StringTable.GetString7667(), StringTable.GetString7668(), StringTable.GetString7669()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7670(), StringTable.GetString7671(), StringTable.GetString7672(), StringTable.GetString7661()));
            }

            RibbonItemData CreateNineteenthListEntry() => Lista(StringTable.GetString7673(), Lang.Get(StringTable.GetString7674()), Lang.Get(StringTable.GetString7675()), StringTable.GetString552(), StringTable.GetString7676());

            void AddNineteenthListCommands(PulldownButton lista)
            {
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7677(), StringTable.GetString7678(), StringTable.GetString7679(), StringTable.GetString7680()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7681(), StringTable.GetString7682(), StringTable.GetString7683(), StringTable.GetString7684()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7685(), StringTable.GetString7686(), StringTable.GetString7687(), StringTable.GetString7688()));
                // The nineteenth list is split into two groups of three commands, all built
                // through CreateCommandButton.
                lista.AddSeparator();
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7689(), StringTable.GetString7690(), StringTable.GetString7691(), StringTable.GetString7692()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7693(), StringTable.GetString7694(), StringTable.GetString7695(), StringTable.GetString7696()));
                lista.AddPushButton(CreateCommandButton(StringTable.GetString7697(), StringTable.GetString7698(), StringTable.GetString7699(), StringTable.GetString7700()));
            }

            // The first panel holds only the help button. Each spec pairs a factory for the item
            // data with an optional action that receives the created PulldownButton; plain buttons
            // pass null.
            yield return new RibbonPanelSpec(Lang.Get(StringTable.GetString7701()), new RibbonItemSpec[][]
            {
                new RibbonItemSpec[] { new RibbonItemSpec(CreateHelpButton, null) }
            });

            // Each inner array groups one to three specs. This panel mixes pull-downs that are
            // filled after creation with plain buttons created through CreateRibbonItem.
            yield return new RibbonPanelSpec(Lang.Get(StringTable.GetString7702()), new RibbonItemSpec[][]
            {
                new RibbonItemSpec[]
                {
                    new RibbonItemSpec(CreateMainListEntry, AddMainListCommands),
                    CreateRibbonItem(StringTable.GetString7703(), Lang.Get(StringTable.GetString7704()), Lang.Get(StringTable.GetString7705()), StringTable.GetString7706(), StringTable.LookupString6596(), StringTable.GetString7707(), StringTable.GetString7708())
                },
                new RibbonItemSpec[]
                {
                    new RibbonItemSpec(CreateSecondListEntry, AddSecondListCommands),
                    CreateRibbonItem(StringTable.DecodedString260(), Lang.Get(StringTable.GetString7709()), Lang.Get(StringTable.GetString7710()), StringTable.GetString7711(), StringTable.DecodedString259(), StringTable.GetString7712(), null),
                    new RibbonItemSpec(CreateThirdListEntry, AddThirdListCommands)
                }
            });

            // Two groups of three, combining derived buttons, the two availability-gated buttons
            // and the fourth pull-down.
            yield return new RibbonPanelSpec(Lang.Get(StringTable.GetString7713()), new RibbonItemSpec[][]
            {
                new RibbonItemSpec[]
                {
                    CreateRibbonItem(StringTable.DecodedString266(), Lang.Get(StringTable.GetString7714()), Lang.Get(StringTable.GetString7715()), StringTable.GetString7716(), StringTable.GetString7717(), StringTable.GetString7718(), null),
                    new RibbonItemSpec(CreateSingleButtonEntry, null),
                    new RibbonItemSpec(CreateSingleButtonWithNote, null)
                },
                new RibbonItemSpec[]
                {
                    CreateRibbonItem(StringTable.DecodedString267(), Lang.Get(StringTable.GetString7719()), Lang.Get(StringTable.GetString7720()), StringTable.GetString7721(), StringTable.GetString7717(), StringTable.GetString7722(), null),
                    new RibbonItemSpec(CreateFourthListEntry, AddFourthListCommands),
                    CreateRibbonItem(StringTable.GetCachedString853(), Lang.Get(StringTable.GetString7723()), Lang.Get(StringTable.GetString7724()), StringTable.GetString7725(), StringTable.DecodedString261(), StringTable.GetString7726(), null)
                }
            });

            // Three groups: derived buttons around the fifth list, then three pull-downs in a row,
            // then two buttons followed by the ninth list.
            yield return new RibbonPanelSpec(Lang.Get(StringTable.GetString7727()), new RibbonItemSpec[][]
            {
                new RibbonItemSpec[]
                {
                    CreateRibbonItem(StringTable.GetString7728(), Lang.Get(StringTable.GetString7729()), Lang.Get(StringTable.GetString7730()), StringTable.GetString7731(), StringTable.GetString7717(), StringTable.GetString7732(), StringTable.GetString7733()),
                    new RibbonItemSpec(CreateFifthListEntry, AddFifthListCommands),
                    CreateRibbonItem(StringTable.GetString7734(), Lang.Get(StringTable.GetString7735()), Lang.Get(StringTable.GetString7736()), StringTable.GetString7737(), StringTable.GetString7717(), StringTable.GetString7738(), null)
                },
                new RibbonItemSpec[]
                {
                    new RibbonItemSpec(CreateSixthListEntry, AddSixthListCommands),
                    new RibbonItemSpec(CreateSeventhListEntry, AddSeventhListCommands),
                    new RibbonItemSpec(CreateEighthListEntry, AddEighthListCommands)
                },
                new RibbonItemSpec[]
                {
                    CreateRibbonItem(StringTable.GetString7739(), Lang.Get(StringTable.GetString7740()), Lang.Get(StringTable.GetString7741()), StringTable.GetString7742(), StringTable.GetString7717(), StringTable.GetString7743(), null),
                    CreateRibbonItem(StringTable.GetString7744(), Lang.Get(StringTable.GetString7745()), Lang.Get(StringTable.GetString7746()), StringTable.GetString7747(), StringTable.GetString7717(), StringTable.GetString7748(), null),
                    new RibbonItemSpec(CreateNinthListEntry, AddNinthListCommands)
                }
            });

            // Six CreateTitledItem buttons, each captioned by its own key, followed by the tenth
            // and eleventh lists and a single button.
            yield return new RibbonPanelSpec(Lang.Get(StringTable.GetString7749()), new RibbonItemSpec[][]
            {
                new RibbonItemSpec[]
                {
                    CreateTitledItem(StringTable.GetString7750(), StringTable.GetString7751(), StringTable.GetString7752(), StringTable.GetString7753(), StringTable.GetString7754()),
                    CreateTitledItem(StringTable.GetString7755(), StringTable.GetString7756(), StringTable.GetString7757(), StringTable.GetString7758(), StringTable.GetString7759()),
                    CreateTitledItem(StringTable.GetString7760(), StringTable.GetString7761(), StringTable.GetString7762(), StringTable.GetString7763(), StringTable.GetString7764())
                },
                new RibbonItemSpec[]
                {
                    CreateTitledItem(StringTable.GetString7765(), StringTable.GetString7766(), StringTable.GetString7767(), StringTable.GetString7768(), StringTable.GetString7769()),
                    CreateTitledItem(StringTable.GetString7770(), StringTable.GetString7771(), StringTable.GetString7772(), StringTable.GetString7773(), StringTable.GetString7774()),
                    CreateTitledItem(StringTable.GetString7775(), StringTable.GetString7776(), StringTable.GetString7777(), StringTable.GetString7778(), StringTable.GetString7779())
                },
                new RibbonItemSpec[]
                {
                    new RibbonItemSpec(CreateTenthListEntry, AddTenthListCommands),
                    new RibbonItemSpec(CreateEleventhListEntry, AddEleventhListCommands),
                    new RibbonItemSpec(CreateTwelfthButton, null)
                }
            });

            // Derived buttons whose icon assembly matches their internal name, plus the thirteenth
            // list. Three of these pass a long-description key.
            yield return new RibbonPanelSpec(Lang.Get(StringTable.GetString7780()), new RibbonItemSpec[][]
            {
                new RibbonItemSpec[]
                {
                    CreateRibbonItem(StringTable.DecodedString279(), Lang.Get(StringTable.GetString7781()), Lang.Get(StringTable.GetString7782()), StringTable.GetString7783(), StringTable.DecodedString279(), StringTable.GetCachedString4067(), null),
                    CreateRibbonItem(StringTable.GetString815(), Lang.Get(StringTable.GetString7784()), Lang.Get(StringTable.GetString7785()), StringTable.GetString7786(), StringTable.GetString815(), StringTable.GetString7787(), StringTable.GetString7788()),
                    CreateRibbonItem(StringTable.GetString2396(), Lang.Get(StringTable.GetString7789()), Lang.Get(StringTable.GetString7790()), StringTable.GetString7791(), StringTable.GetString2396(), StringTable.GetString7792(), StringTable.GetString7793())
                },
                new RibbonItemSpec[]
                {
                    CreateRibbonItem(StringTable.DecodedString280(), Lang.Get(StringTable.GetString7794()), Lang.Get(StringTable.GetString7795()), StringTable.GetString7796(), StringTable.DecodedString280(), StringTable.GetCachedString4065(), null),
                    new RibbonItemSpec(CreateThirteenthListEntry, AddThirteenthListCommands),
                    CreateRibbonItem(StringTable.DecodedString271(), Lang.Get(StringTable.GetString7797()), Lang.Get(StringTable.GetString7798()), StringTable.GetString7799(), StringTable.DecodedString271(), StringTable.GetString7800(), null)
                }
            });

            // The last panel is built only from pull-downs, in two groups of three lists each.
            yield return new RibbonPanelSpec(Lang.Get(StringTable.GetString7801()), new RibbonItemSpec[][]
            {
                new RibbonItemSpec[]
                {
                    new RibbonItemSpec(CreateFourteenthListEntry, AddFourteenthListCommands),
                    new RibbonItemSpec(CreateFifteenthListEntry, AddFifteenthListCommands),
                    new RibbonItemSpec(CreateSixteenthListEntry, AddSixteenthListCommands)
                },
                new RibbonItemSpec[]
                {
                    new RibbonItemSpec(CreateSeventeenthListEntry, AddSeventeenthListCommands),
                    new RibbonItemSpec(CreateEighteenthListEntry, AddEighteenthListCommands),
                    new RibbonItemSpec(CreateNineteenthListEntry, AddNineteenthListCommands)
                }
            });
        }
    }
}
