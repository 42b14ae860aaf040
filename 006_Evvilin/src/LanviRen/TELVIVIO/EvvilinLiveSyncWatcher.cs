/*
 * Runs inside Navisworks on a one-second Background DispatcherTimer, which ties Navisworks to
 * Revit through BridgeChannel. On each tick it publishes its status and handles pending commands.
 * It then loads the newest model file from the watched folder, mirrors the user's selection to
 * Revit, and every fifth tick resends clash results if they changed. Folder scans and commands
 * both load through LoadModel, which records the last path and write time so an unchanged file is
 * never reopened. Every step writes to a small log file, because errors are otherwise swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Evvilin.Bridge;

namespace LanviRen.TELVIVIO
{
    /// <summary>
    /// Complemento externo de Navisworks.
    ///
    /// Tiene dos caminos para recibir el modelo:
    ///  1. Carpeta vigilada: el .nwc aparece solo en out\navis y Navisworks lo carga, igual que
    ///     cuando se abren los archivos uno por uno.
    ///  2. Orden explícita del panel (push / sync).
    /// </summary>
    [Plugin("LanviRenLive", "TELVIVIO", DisplayName = "EVVILIN LiveSync", ToolTip = "Recibe el modelo de Revit en tiempo real")]
    public sealed class EvvilinLiveSyncWatcher : EventWatcherPlugin
    {
        private DispatcherTimer _timer;
        /// <summary>
        /// UTC load time: files written before it are ignored by the folder scan unless the
        /// document is empty.
        /// </summary>
        private DateTime _arranque = DateTime.MinValue;
        private string _carpeta = string.Empty;
        /// <summary>
        /// Path and UTC write time of the last load, shared by RevisarCarpeta and LoadModel to skip
        /// reloading an unchanged file.
        /// </summary>
        private string _lastLoadedPath = string.Empty;
        private DateTime _lastLoadedStamp = DateTime.MinValue;
        /// <summary>
        /// Only these extensions are considered when looking for the newest file in the folder.
        /// </summary>
        private static readonly string[] Extensiones = { ".nwd", ".nwf", ".nwc", ".ifc", ".fbx" };
        /// <summary>
        /// Tick counter; clashes are checked when it is a multiple of 5, so about every five
        /// seconds.
        /// </summary>
        private int _ciclosChoques;
        /// <summary>
        /// Signature of the last clash set sent to Revit, used to avoid resending the same results.
        /// </summary>
        private string _firmaChoques = string.Empty;
        /// <summary>
        /// Ensures Clash Detective availability is logged only once, on the first tick that has an
        /// active document.
        /// </summary>
        private bool _clashInformado;
        /// <summary>
        /// Last known set of selected ids. It is also set when Revit drives the selection, so that
        /// selection is not treated as a user change.
        /// </summary>
        private HashSet<long> _ultimaSeleccion = new HashSet<long>();
        /// <summary>
        /// A file must be unchanged for this long before it is loaded, so a half-written export is
        /// not opened.
        /// </summary>
        private static readonly TimeSpan ReposoDelArchivo = TimeSpan.FromSeconds(1.5);
        /// <summary>
        /// Set for the duration of OnTick so an overlapping tick returns at once.
        /// </summary>
        private bool _busy;

        public override void OnLoaded()
        {
            Registrar("Complemento cargado en " + NombreDelAnfitrion());
            try
            {
                BridgeChannel.EnsureFolders();
                // Lo que ya estaba en la carpeta antes de arrancar no cuenta como nuevo.
                _arranque = DateTime.UtcNow;
                _carpeta = CarpetaPorDefecto();
                PublishState("En escucha");
                // The timer ticks on the thread that created it, at background priority, so
                // Navisworks API calls stay on that thread.
                _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += OnTick;
                _timer.Start();
            }
            catch (Exception ex)
            {
                // If setup fails the timer never starts, and this log line is the only trace.
                Registrar("Error al cargar: " + ex.Message);
            }
        }

        public override void OnUnloading()
        {
            try
            {
                // Unhooks the handler before dropping the timer, then clears the published
                // Navisworks state.
                if (_timer != null) { _timer.Stop(); _timer.Tick -= OnTick; _timer = null; }
                BridgeChannel.ClearState(BridgeApp.Navisworks);
            }
            catch { }
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // Status is republished every tick, so it always names the last loaded file.
                PublishState(_lastLoadedPath.Length > 0
                    ? "Sincronizado: " + Path.GetFileName(_lastLoadedPath) : "En escucha");

                // Commands run before the folder scan. A pushed file loaded here already has its
                // path and stamp recorded, so the scan skips it.
                foreach (var cmd in BridgeChannel.Receive(BridgeApp.Navisworks))
                {
                    try { HandleCommand(cmd); }
                    catch (Exception ex)
                    {
                        Registrar(cmd.Verb + " -> Error: " + ex.Message);
                        BridgeChannel.PublishResult(new BridgeCommandResult
                        {
                            CommandId = cmd.Id, Success = false, Message = "Error: " + ex.Message, ItemsAffected = 0
                        });
                    }
                }

                RevisarCarpeta();

                // Lo que el usuario elige en 3D se refleja en Revit.
                SeguirSeleccion();

                if (!_clashInformado && Autodesk.Navisworks.Api.Application.ActiveDocument != null)
                {
                    _clashInformado = true;
                    Registrar("Clash Detective: " + (NavisChoques.Disponible(Autodesk.Navisworks.Api.Application.ActiveDocument)
                        ? "disponible" : "no disponible"));
                }
                // Pre-increment makes the first clash check happen on the fifth tick.
                if (++_ciclosChoques % 5 == 0) SeguirChoques();
            }
            catch (Exception ex)
            {
                // An error ends only this tick; the finally block clears _busy so the next tick
                // runs.
                Registrar("Error: " + ex.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Envía los choques a Revit cuando su firma cambia.
        /// </summary>
        private void SeguirChoques()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Clashes are sent only while Revit publishes a live state.
            if (doc == null || BridgeChannel.ReadLiveState(BridgeApp.Revit) == null) return;
            string firma = NavisChoques.Firma(doc);
            // The signature is stored before sending, so a failed send is not retried until the
            // clash results change.
            if (firma.Length == 0 || firma == _firmaChoques) return;
            _firmaChoques = firma;
            int n = NavisChoques.EnviarARevit(doc, out int sin);
            // A negative count means nothing was sent, and it is not logged.
            if (n >= 0) Registrar("Choques enviados a Revit: " + n + (sin > 0 ? " (" + sin + " sin elementos de Revit)" : ""));
        }

        /// <summary>
        /// Envía a Revit la selección de Navisworks cuando cambia y no proviene de Revit.
        /// </summary>
        private void SeguirSeleccion()
        {
            if (!NavisPuente.SeleccionCompartida) return;
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || BridgeChannel.ReadLiveState(BridgeApp.Revit) == null) return;
            var ids = new HashSet<long>(NavisPuente.IdsSeleccionados(doc));
            // Unchanged selections are ignored, so nothing is sent while the user is idle.
            if (ids.SetEquals(_ultimaSeleccion)) return;
            _ultimaSeleccion = ids;
            // The new selection is remembered even when it is empty or equals what Revit sent. It
            // is not sent back, which stops a Revit to Navisworks to Revit echo.
            if (ids.Count == 0 || ids.SetEquals(NavisPuente.RecibidaDeRevit)) return;
            NavisPuente.EnviarSeleccionARevit(doc, false);
        }

        private void RevisarCarpeta()
        {
            var live = BridgeChannel.ReadLiveState(BridgeApp.Revit);
            // The folder is watched only while Revit reports live sync enabled for Navisworks.
            if (live == null || !live.LiveSyncPara(BridgeApp.Navisworks)) return;

            string carpeta = _carpeta.Length > 0 ? _carpeta : CarpetaPorDefecto();
            if (!Directory.Exists(carpeta)) return;

            // Only the single newest model file is a candidate, so older files written in the same
            // interval are never loaded by the scan.
            string ruta = MasReciente(carpeta);
            if (ruta.Length == 0) return;
            DateTime escritura = File.GetLastWriteTimeUtc(ruta);

            // Un NWC puede tardar en terminar de escribirse.
            if (DateTime.UtcNow - escritura < ReposoDelArchivo) return;
            if (string.Equals(ruta, _lastLoadedPath, StringComparison.OrdinalIgnoreCase) && escritura <= _lastLoadedStamp) return;
            // Los archivos ya presentes al arrancar no se vuelven a abrir, salvo en un documento vacío.
            if (_lastLoadedPath.Length == 0 && escritura < _arranque
                && !DocumentoVacio()) return;

            var (ok, mensaje, modelos) = LoadModel(ruta);
            Registrar("Carpeta: " + Path.GetFileName(ruta) + " -> " + mensaje + (ok ? " (" + modelos.ToString(CultureInfo.InvariantCulture) + " modelos)" : ""));
        }

        /// <summary>Un documento sin modelos (el que se crea al abrir Navisworks) se puede poblar: no es trabajo de nadie.</summary>
        private static bool DocumentoVacio()
        {
            // No active document counts as empty, although LoadModel then reports that there is no
            // document.
            try { return Autodesk.Navisworks.Api.Application.ActiveDocument is var d && (d == null || d.Models.Count == 0); }
            catch { return false; }
        }

        /// <summary>
        /// Devuelve el archivo de modelo escrito más recientemente en la carpeta.
        /// </summary>
        private static string MasReciente(string carpeta)
        {
            string mejor = string.Empty;
            DateTime cuando = DateTime.MinValue;
            // GetFiles without a pattern lists only the folder's top level, not its subfolders.
            foreach (string ruta in Directory.GetFiles(carpeta))
            {
                string ext = Path.GetExtension(ruta).ToLowerInvariant();
                if (!Extensiones.Contains(ext)) continue;
                DateTime stamp = File.GetLastWriteTimeUtc(ruta);
                // The comparison is strict, so when two files have the same write time the first
                // one listed wins.
                if (stamp <= cuando) continue;
                cuando = stamp;
                mejor = ruta;
            }
            return mejor;
        }

        private void HandleCommand(BridgeCommand cmd)
        {
            bool ok;
            string message;
            int affected = 0;

            string carpeta;
            // Any command carrying an existing outputFolder redirects the watched folder, whatever
            // its verb.
            if (cmd.Payload.TryGetValue("outputFolder", out carpeta)
                && !string.IsNullOrEmpty(carpeta) && Directory.Exists(carpeta)) _carpeta = carpeta;

            switch (cmd.Verb)
            {
                case BridgeVerb.PushAll:
                case BridgeVerb.SyncNow:
                case BridgeVerb.ExportCoordination:
                {
                    // A missing nwcPath leaves path null, and LoadModel rejects it as not
                    // available.
                    string path; cmd.Payload.TryGetValue("nwcPath", out path);
                    var r = LoadModel(path);
                    ok = r.ok; message = r.message; affected = r.modelos;
                    break;
                }
                case BridgeVerb.SelectElements:
                {
                    var sel = SeleccionarDesdeRevit(cmd);
                    ok = sel.ok; message = sel.message; affected = sel.seleccionados;
                    break;
                }
                case BridgeVerb.ImportResults:
                {
                    string kind; cmd.Payload.TryGetValue("kind", out kind);
                    // Only the "timeliner" kind is handled; any other kind falls through to "not
                    // handled".
                    if (kind == "timeliner")
                    {
                        Document docT = Autodesk.Navisworks.Api.Application.ActiveDocument;
                        string ruta; cmd.Payload.TryGetValue("resultsPath", out ruta);
                        if (docT == null || docT.Models.Count == 0)
                        {
                            ok = false; message = "Abra en Navisworks el modelo de Revit antes de enviar el cronograma";
                            break;
                        }
                        var (tareasT, sinT, codigoT) = NavisTimeliner.Importar(docT, ruta ?? string.Empty);
                        // Importar signals success with an empty error code; otherwise the code is
                        // shown in the message.
                        ok = codigoT.Length == 0;
                        affected = tareasT;
                        message = ok
                            ? tareasT + " tareas en TimeLiner" + (sinT > 0 ? " (" + sinT + " sin elementos en este modelo)" : "")
                            : "TimeLiner: " + codigoT;
                        break;
                    }
                    ok = false; message = "Orden no atendida: " + cmd.Verb;
                    break;
                }
                case BridgeVerb.Ping:
                    ok = true; message = "Navisworks activo";
                    break;
                default:
                    ok = false; message = "Orden no atendida: " + cmd.Verb;
                    break;
            }

            Registrar(cmd.Verb + " -> " + message);
            // Exactly one result is published per command, carrying the command's Id, whether it
            // succeeded or failed.
            BridgeChannel.PublishResult(new BridgeCommandResult
            {
                CommandId = cmd.Id, Success = ok, Message = message, ItemsAffected = affected
            });
        }

        private (bool ok, string message, int seleccionados) SeleccionarDesdeRevit(BridgeCommand cmd)
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.Models.Count == 0)
                return (false, "No hay modelos cargados en Navisworks.", 0);

            string ids; cmd.Payload.TryGetValue("elementIds", out ids);
            string modo; cmd.Payload.TryGetValue("mode", out modo);

            // Ids may be separated by commas, semicolons or spaces. Non-numeric tokens and ids of
            // zero or less are dropped, so "12, 34;x;-5" gives [12, 34].
            var lista = (ids ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => { long n; return long.TryParse(t, out n) ? n : 0L; })
                .Where(id => id > 0).ToList();

            int seleccionados = NavisPuente.Seleccionar(doc, lista,
                string.Equals(modo, "focus", StringComparison.OrdinalIgnoreCase));
            // Recording the requested ids lets SeguirSeleccion ignore this Revit-driven selection
            // when the selected ids match the list.
            _ultimaSeleccion = new HashSet<long>(lista);

            if (seleccionados <= 0)
                return (false, "Los elementos no están en el modelo cargado (exporte con Element ID).", 0);
            return (true, seleccionados + " elementos seleccionados", seleccionados);
        }

        private (bool ok, string message, int modelos) LoadModel(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return (false, "El archivo de coordinación aún no está disponible.", 0);

            DateTime stamp = File.GetLastWriteTimeUtc(path);
            // The same path with no newer write time is reported as success with zero models, so a
            // repeated push is harmless.
            if (string.Equals(path, _lastLoadedPath, StringComparison.OrdinalIgnoreCase) && stamp <= _lastLoadedStamp)
                return (true, "Sin cambios.", 0);

            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return (false, "No hay documento activo en Navisworks.", 0);

            bool replaces = false;
            // If any loaded model came from this file, by FileName or SourceFileName, all files
            // are refreshed with UpdateFiles. Otherwise the file is appended as a new model.
            foreach (Model m in doc.Models)
            {
                if (Mismo(m.FileName, path) || Mismo(m.SourceFileName, path)) { replaces = true; break; }
            }

            if (replaces) doc.UpdateFiles();
            else doc.AppendFile(path);

            NavisPuente.Invalidar();
            // Path and stamp are recorded only after a successful load, and the watched folder
            // follows the loaded file's directory.
            _lastLoadedPath = path; _lastLoadedStamp = stamp;
            _carpeta = Path.GetDirectoryName(path) ?? _carpeta;

            int modelos = 0;
            // The model count is only for the message, so a failure reading it leaves 0.
            try { modelos = doc.Models.Count; } catch { }
            return (true, replaces ? "Modelo de Revit actualizado." : "Modelo de Revit agregado al documento.", modelos);
        }

        private static bool Mismo(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // GetFullPath resolves relative and "." or ".." segments before comparing. A path it
            // rejects falls back to a plain case-insensitive comparison.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private void PublishState(string status)
        {
            try
            {
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                var curr = BridgeChannel.ReadLiveState(BridgeApp.Revit);
                // LiveSyncEnabled mirrors Revit's own live-sync setting for Navisworks rather than
                // a setting of this plugin.
                BridgeChannel.PublishState(new BridgeHostState
                {
                    App = BridgeApp.Navisworks,
                    HostVersion = NombreDelAnfitrion(),
                    ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                    ModelPath = doc?.FileName ?? string.Empty,
                    LiveSyncEnabled = curr != null && curr.LiveSyncPara(BridgeApp.Navisworks),
                    StatusText = status
                });
            }
            catch { }
        }

        private static string NombreDelAnfitrion()
        {
            try { return Autodesk.Navisworks.Api.Application.Version?.RuntimeProductName ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string CarpetaPorDefecto()
        {
            return Path.Combine(BridgeChannel.RootFolder, "navis");
        }

        // Sin este registro un error de arranque es invisible y parece que "no se actualiza".
        private static void Registrar(string linea)
        {
            try
            {
                string carpeta = CarpetaPorDefecto();
                Directory.CreateDirectory(carpeta);
                string archivo = Path.Combine(carpeta, "_navisworks.log");
                // Once the log exceeds 65536 bytes it is deleted and restarts empty, which keeps
                // it small.
                if (File.Exists(archivo) && new FileInfo(archivo).Length > 65536) File.Delete(archivo);
                File.AppendAllText(archivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "  " + linea + Environment.NewLine);
            }
            catch { }
        }

    }
}
