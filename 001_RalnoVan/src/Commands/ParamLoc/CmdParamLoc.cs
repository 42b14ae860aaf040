/*
 * Hosts one modeless panel that shows the level and grid location of the current selection and
 * writes it back through an external-event bridge. Four static fields hold the window, the bridge,
 * a reader snapshot of the document and the UI dispatcher, and Cerrar clears them when the window
 * closes or Execute fails. Selection reads run in callbacks without a transaction. Loading,
 * reclassifying, saving and the automatic toggle are queued with Ejecutar, and each ends by
 * rebuilding the reader, refreshing the bridge and posting results to the window through
 * EnLaInterfaz. Every reclassify or save run writes its own timestamped log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.ViewModels;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.ParamLoc
{
    /// <summary>
    /// CJ_PARAMLOC — mantiene la ubicación (nivel/eje) de los elementos del
    /// modelo. Un único punto de entrada: el comando abre SIEMPRE la ventana
    /// de propiedades de ubicación. Nace la primera vez que se pulsa el
    /// botón y, si ya existe, se trae al frente y se reutiliza la misma
    /// instancia (jamás se abren dos paneles).
    ///
    /// El armado automático (<see cref="AutoLocationService"/>) se activa y
    /// desactiva desde el panel; el pulsador de etiquetado fuerza la
    /// reclasificación. Por fuera del ExternalEvent el panel sólo lee (y
    /// registra la selección para consultarla). Al cerrar la ventana se
    /// libera el puente.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdParamLoc : IExternalCommand
    {
        /// <summary>
        /// All are null while no panel exists. _lector is replaced after every write so that later
        /// selection reads see current level and grid names.
        /// </summary>
        private static LiveLocationWindow?      _ventana;
        private static LiveLocationPanel?       _puente;
        private static LiveLocationReader?      _lector;
        /// <summary>
        /// Captured on the thread running Execute, which is the thread that creates and shows the
        /// window. EnLaInterfaz marshals to it from any other thread.
        /// </summary>
        private static System.Windows.Threading.Dispatcher? _ui;

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData,
                                                ref string message,
                                                Autodesk.Revit.DB.ElementSet elements)
        {
            string encabezado = Lang.Get("ParamLoc_Title");
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Autodesk.Revit.UI.Result.Cancelled;
                }

                UIApplication uiApp = commandData.Application;
                Document?     doc   = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return Autodesk.Revit.UI.Result.Cancelled;
                // Family documents are refused with a message, since the panel works on project
                // documents only.
                if (doc.IsFamilyDocument)
                {
                    EvvilinDialog.Show(encabezado, Lang.Get("ParamLoc_OnlyProject"));
                    return Autodesk.Revit.UI.Result.Cancelled;
                }

                // No se abre una segunda ventana: se trae al frente la que ya está.
                if (_ventana != null)
                {
                    // If the old window can no longer be restored or activated, the exception is
                    // logged and Execute goes on to build a new panel, overwriting the stale
                    // statics.
                    try
                    {
                        _ventana.WindowState = System.Windows.WindowState.Normal;
                        _ventana.Activate();
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    catch (Exception ex)
                    {
                        // La registramos muerta y caemos a crearla de nuevo.
                        Log.Debug($"CJ_PARAMLOC reactivar: {ex.Message}");
                    }
                }

                _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                var modelo = new LiveLocationPanelViewModel();
                // This first reader supplies the level and grid lists before the window exists.
                _lector = new LiveLocationReader(doc);
                modelo.CargarListas(_lector.NombresDeNiveles, _lector.NombresDeEjes);

                _puente = new LiveLocationPanel(uiApp);
                // Selection changes come through the bridge. Job failures are shown in the window
                // as error notices naming the job.
                _puente.SeleccionCambio += (app, ids) => AlCambiarSeleccion(app, ids, modelo);
                _puente.TrabajoFallo    += (nombre, ex) => Avisar(
                    string.Format(Lang.Get("ParamLoc_JobFailed"), nombre, ex.Message),
                    NotifyType.Error);

                // El etiquetado manual reclasifica lo seleccionado, o el
                // proyecto entero si no hay selección.
                modelo.SolicitarCargar        = () => Cargar(modelo);
                // Each callback only queues work on the bridge, so the view model never touches
                // the document itself.
                modelo.SolicitarReclasificar  = () => Reclasificar(modelo);
                modelo.SolicitarGuardar       = (nivel, eje) => Guardar(modelo, nivel, eje);

                // Reflejar el estado del armado automático ANTES de mostrar.
                modelo.FijarAutomatico(AutoLocationService.Activa);
                // The toggle also goes through the bridge, and it is wired only after the panel
                // shows the service's current state.
                modelo.SolicitarAutomatico = activa => CambiarAutomatico(activa);

                _ventana = new LiveLocationWindow(modelo);
                // Closed runs Cerrar, which disposes the bridge and clears the statics so the next
                // press builds a new panel.
                _ventana.Closed += (_, _) => Cerrar();
                new System.Windows.Interop.WindowInteropHelper(_ventana).Owner =
                    Process.GetCurrentProcess().MainWindowHandle;

                // The bridge is registered before Show and refreshed after it, so the first
                // refresh happens with the window already visible.
                _puente.Registrar();
                _ventana.Show();
                _puente.Refrescar();
                // Con ubicación ya presente se repara; si no, se etiqueta
                // todo el modelo.
                if (_lector.HayUbicacion) AutoLocationService.Reparar(doc);
                else Reclasificar(modelo, todoElModelo: true);
                Log.Info("CJ_PARAMLOC: panel abierto.");
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("CJ_PARAMLOC: excepcion no controlada", ex);
                message = ex.Message;
                EvvilinDialog.Show(encabezado, string.Format(Lang.Get("ParamLoc_Failed"), ex.Message));
                // Cerrar also runs on failure, so a partly built bridge is disposed and the next
                // press starts clean.
                try { _ventana?.Close(); }
                catch (Exception cierre) { Log.Debug($"CJ_PARAMLOC cerrar ventana: {cierre.Message}"); }
                Cerrar();
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        // Con la ventana abierta la selección se CONSULTA, no se modifica:
        // aquí sólo se lee (sin transacción) y se refresca el panel.
        private static void AlCambiarSeleccion(UIApplication app, List<ElementId> ids,
                                                LiveLocationPanelViewModel modelo)
        {
            // Runs without a transaction and only reads. A failure is logged as a warning and
            // leaves the panel as it was.
            try
            {
                Document? doc = app.ActiveUIDocument?.Document;
                if (doc == null || _lector == null) return;

                // Only the first selected id is read into a card. With nothing selected, the card
                // is null.
                FichaElemento? ficha = ids.Count > 0 ? _lector.LeerFicha(ids[0]) : null;

                // Avisos del documento más la pista de varios elementos, si la hay.
                var avisos = new List<AvisoQA>(_lector.AvisosDocumento);
                // For example, three selected ids put an Info notice reporting 3 at the front,
                // ahead of the document notices.
                if (ids.Count > 1)
                    avisos.Insert(0, new AvisoQA
                    {
                        Nivel   = AvisoNivel.Info,
                        Titulo  = string.Format(Lang.Get("ParamLoc_QaMultiSelect"), ids.Count),
                        Detalle = Lang.Get("ParamLoc_QaMultiSelectDetail"),
                    });

                bool hayPartidas = _lector.HayPartidas;
                // The data is computed on the calling thread, and only the display call is sent to
                // the UI thread.
                EnLaInterfaz(() => modelo.Mostrar(ficha, ids.Count, avisos, hayPartidas));
            }
            catch (Exception ex)
            {
                Log.Warn($"CJ_PARAMLOC: fallo al refrescar la seleccion — {ex.Message}");
            }
        }

        private static void Cargar(LiveLocationPanelViewModel modelo)
        {
            // Rebuilds the reader inside the external event, then pushes the new level and grid
            // name lists to the UI thread.
            _puente?.Ejecutar("cargar", app =>
            {
                Document? doc = app.ActiveUIDocument?.Document;
                if (doc == null) return;
                _lector = new LiveLocationReader(doc);
                var niveles = _lector.NombresDeNiveles;
                var ejes    = _lector.NombresDeEjes;
                _puente?.Refrescar();
                EnLaInterfaz(() => modelo.CargarListas(niveles, ejes));
            });
        }

        // El interruptor del panel: fija el armado automático desde el
        // ExternalEvent.
        private static void CambiarAutomatico(bool activa)
        {
            _puente?.Ejecutar("automatico", app =>
            {
                // Applies the new state with the host Application inside the external event, then
                // shows a success notice when turning on or an info notice when turning off.
                AutoLocationService.Fijar(activa, app.Application);
                Avisar(Lang.Get(activa ? "ParamLoc_AutoOn" : "ParamLoc_AutoOff"),
                       activa ? NotifyType.Success : NotifyType.Info);
            });
        }

        // Reclasifica los elementos seleccionados o, si no hay selección,
        // todos los elementos marcables del modelo.
        private static void Reclasificar(LiveLocationPanelViewModel modelo, bool todoElModelo = false)
        {
            _puente?.Ejecutar("reclasificar", app =>
            {
                UIDocument? uiDoc = app.ActiveUIDocument;
                Document?   doc   = uiDoc?.Document;
                if (doc == null) return;

                var ids = todoElModelo
                    ? new List<ElementId>()
                    : new List<ElementId>(uiDoc!.Selection.GetElementIds());
                // An empty list, whether forced or from an empty selection, switches to every
                // markable element and is passed on as vacioReal. For example, no selection in a
                // model with 200 markable elements gives marcar.Count = 200.
                bool vacioReal = ids.Count == 0;
                var marcar = vacioReal
                    ? ParamLocService.ElementosMarcables(doc, null)
                    : ids;

                // The path is taken once before classifying, so its timestamp marks the start of
                // the run.
                string ruta = RutaLog();
                var bit = new Bitacora("CJ_PARAMLOC");
                bit.Linea(string.Format(Lang.Get("ParamLoc_LogHeader"), doc.Title,
                                         app.Application.VersionNumber, marcar.Count));
                bit.Separador();
                // The log holds a header with the document title, host version and element count,
                // then the per-element lines, then the Balance summary, and is saved only at the
                // end.
                ParamLocResultado res = ParamLocService.ClasificarEscribir(
                    doc, app.Application, marcar, bit, null, vacioReal);
                bit.Separador();
                foreach (string linea in Balance(res)) bit.Linea(linea);
                bit.Guardar(ruta);

                // The reader is rebuilt after writing so the panel and its notices reflect the new
                // values.
                _lector = new LiveLocationReader(doc);
                _puente?.Refrescar();

                // Only the first error is shown. Otherwise the notice reports elements written
                // over elements processed.
                if (res.Errores.Count > 0)
                    Avisar(string.Format(Lang.Get("ParamLoc_StateWriteFailed"), res.Errores[0]),
                           NotifyType.Error);
                else
                    Avisar(string.Format(Lang.Get("ParamLoc_StateWritten"), res.Escritos, res.Elementos),
                           NotifyType.Success);
            });
        }

        private static void Guardar(LiveLocationPanelViewModel modelo, string nivel, string eje)
        {
            // Without a loaded card the id falls back to -1, and nothing is queued. Zero is
            // rejected too.
            long id = modelo.Ficha?.ElementId ?? -1L;
            if (id <= 0) return;

            _puente?.Ejecutar("guardar", app =>
            {
                UIDocument? uiDoc = app.ActiveUIDocument;
                Document?   doc   = uiDoc?.Document;
                if (doc == null) return;

                // Con varios elementos seleccionados se aplica el criterio a TODOS.
                var ids = new List<ElementId>(uiDoc!.Selection.GetElementIds());
                // The card's element is used only when the selection is empty when the job runs. A
                // selection present at that moment takes precedence.
                if (ids.Count == 0) ids.Add(new ElementId(id));

                var bit = new Bitacora("CJ_PARAMLOC");
                // This overload takes explicit level and grid values and returns how many elements
                // were written. Zero is reported as a failure.
                int escritos = ParamLocService.ClasificarEscribir(doc, app.Application, ids,
                                                                   nivel, eje, bit);
                bit.Guardar(RutaLog());

                _lector = new LiveLocationReader(doc);
                _puente?.Refrescar();
                if (escritos > 0)
                    Avisar(string.Format(Lang.Get("ParamLoc_StateSavedN"), escritos), NotifyType.Success);
                else
                    Avisar(Lang.Get("ParamLoc_StateSaveFailed"), NotifyType.Error);
            });
        }

        // La notificación interna de la ventana.
        private static void Avisar(string texto, NotifyType tipo)
            => EnLaInterfaz(() => _ventana?.Mostrar(texto, tipo));

        /// <summary>
        /// Runs the action at once when no dispatcher was captured or the caller is already on it.
        /// Otherwise it is posted without waiting, so external-event jobs never block on the UI.
        /// </summary>
        private static void EnLaInterfaz(Action accion)
        {
            try
            {
                var ui = _ui;
                if (ui == null || ui.CheckAccess()) accion();
                else ui.BeginInvoke(accion);
            }
            catch (Exception ex)
            {
                Log.Debug("CJ_PARAMLOC EnLaInterfaz: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposal errors are only logged, and the statics are cleared regardless. _ui is kept,
        /// but Execute overwrites it before a new panel is built.
        /// </summary>
        private static void Cerrar()
        {
            try { _puente?.Dispose(); } catch (Exception ex) { Log.Debug($"CJ_PARAMLOC Cerrar: {ex.Message}"); }
            _puente = null;
            _lector = null;
            _ventana = null;
            Log.Info("CJ_PARAMLOC: panel cerrado.");
        }

        /// <summary>
        /// One file per run under the user's roaming application data folder, named in the form
        /// paramloc_yyyyMMdd-HHmmss.log.
        /// </summary>
        private static string RutaLog()
        {
            string carpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RalnoVan", "ParamLoc");
            return Path.Combine(carpeta,
                $"paramloc_{DateTime.Now:yyyyMMdd-HHmmss}.log");
        }

        /// <summary>
        /// Produces four summary lines: elements processed, elements written, elements left without
        /// location, and parameters created against reused, the last two on one line.
        /// </summary>
        private static string[] Balance(ParamLocResultado res) => new[] {
            string.Format(Lang.Get("ParamLoc_SumElements"), res.Elementos),
            string.Format(Lang.Get("ParamLoc_SumWritten"), res.Escritos),
            string.Format(Lang.Get("ParamLoc_SumNoLocation"), res.SinUbicacion),
            string.Format(Lang.Get("ParamLoc_SumParams"),
                res.ParametrosCreados, res.ParametrosReutilizados),
        };
    }
}
