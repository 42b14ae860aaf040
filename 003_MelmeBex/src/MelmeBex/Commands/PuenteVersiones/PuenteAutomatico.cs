/*
 * Keeps an export of each project, made on every save in the running Revit version. When a project
 * saved in a newer version than the running one is opened, it cancels that open and rebuilds a
 * copy from the export. Save, save-as and sync events go through AlGuardar, which asks for or
 * recalls a per-file choice and queues the document for Memorizador; that handler's external event
 * calls Guardar, which writes the package and updates a JSON index under Carpeta. DocumentOpening
 * goes to AlAbrir, which finds an index entry with Buscar and hands it to Reconstructor through
 * its Pendiente field and a second external event. The index and preferences files are shared by
 * every Revit process on the machine and are only touched inside ConIndice, and a marker file
 * tells other processes that a save is still being written. Registrar must run first, since it
 * sets _version and creates both external events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Annotations;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal static class PuenteAutomatico
    {
        /// <summary>
        /// Running Revit version as text, set by Registrar. While it is empty or not numeric, the
        /// version checks in AlGuardar, Pedir and Guardar let the call through, but AlAbrir
        /// returns.
        /// </summary>
        private static string _version = "";
        /// <summary>
        /// Shared rebuild handler: AlAbrir and EsperarYAbrir set its Pendiente and then raise
        /// _evento.
        /// </summary>
        private static readonly Reconstructor _handler = new Reconstructor();
        /// <summary>
        /// Raised to run _handler from Revit's external event loop; null until Registrar runs,
        /// hence the ?. on every Raise.
        /// </summary>
        private static ExternalEvent? _evento;
        private static readonly Memorizador _memorizador = new Memorizador();
        /// <summary>
        /// Raised to run _memorizador, which performs the queued exports.
        /// </summary>
        private static ExternalEvent? _eventoGuardar;
        /// <summary>
        /// In-process lock taken before the cross-process mutex in ConIndice.
        /// </summary>
        private static readonly object Cerrojo = new object();

        /// <summary>
        /// Sessions whose version is at or below this value never prompt or write packages; AlAbrir
        /// does not check it, so such sessions can still rebuild.
        /// </summary>
        private const int VersionMinima = 2021;

        /// <summary>
        /// Root folder for the index, preferences, log, marker files and packages, under the user's
        /// local application data.
        /// </summary>
        public static string Carpeta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evvilin", "CerebroVersiones");

        /// <summary>
        /// Must be called once at startup. Only saves whose event status is Succeeded reach
        /// AlGuardar, and save-as passes true so that a remembered choice is not reused.
        /// </summary>
        public static void Registrar(UIControlledApplication app)
        {
            _version = app.ControlledApplication.VersionNumber;

            _evento = ExternalEvent.Create(_handler);
            _eventoGuardar = ExternalEvent.Create(_memorizador);
            app.ControlledApplication.DocumentSaved += (s, e) =>
            {
                if (e.Status == RevitAPIEventStatus.Succeeded) AlGuardar(e.Document, false);
            };
            app.ControlledApplication.DocumentSavedAs += (s, e) =>
            {
                if (e.Status == RevitAPIEventStatus.Succeeded) AlGuardar(e.Document, true);
            };
            app.ControlledApplication.DocumentSynchronizedWithCentral += (s, e) =>
            {
                // A successful sync with central is handled like a plain save.
                if (e.Status == RevitAPIEventStatus.Succeeded) AlGuardar(e.Document, false);
            };
            app.ControlledApplication.DocumentOpening += AlAbrir;
            app.ControlledApplication.DocumentChanged += AlCambiar;
            app.ControlledApplication.FailuresProcessing += AlFallar;
        }

        /// <summary>
        /// Only while PuenteLectorFamilias.Silenciando is true, deletes every warning-severity
        /// failure; messages of any other severity are left for Revit to handle.
        /// </summary>
        private static void AlFallar(object? sender, FailuresProcessingEventArgs e)
        {
            if (!PuenteLectorFamilias.Silenciando) return;
            try
            {
                var proceso = e.GetFailuresAccessor();
                bool borro = false;
                foreach (var m in proceso.GetFailureMessages())
                    if (m.GetSeverity() == FailureSeverity.Warning)
                    {
                        proceso.DeleteWarning(m);
                        borro = true;
                    }
                // Continue is set only when something was deleted, leaving the default result for
                // transactions that had no warnings.
                if (borro) e.SetProcessingResult(FailureProcessingResult.Continue);
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.AlFallar", ex); }
        }

        private static string RutaIndice => Path.Combine(Carpeta, "indice.json");

        /// <summary>
        /// Runs accion under both the in-process lock and a machine-wide named mutex, so several
        /// Revit sessions do not interleave reads and writes of the index or preferences.
        /// </summary>
        private static T ConIndice<T>(Func<T> accion)
        {
            lock (Cerrojo)
            {
                using var mi = new Mutex(false, "Evvilin.CerebroVersiones.Indice");
                var tomado = false;
                try
                {
                    // A timeout leaves tomado false and accion still runs; AbandonedMutexException
                    // means the previous owner exited while holding it, and ownership is still
                    // granted, so it counts as taken and is released.
                    try { tomado = mi.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { tomado = true; }
                    return accion();
                }
                finally { if (tomado) mi.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Meant to be called inside ConIndice. A missing file, a null result or an unreadable file
        /// all give an empty list, so a corrupt index is replaced by the next write instead of
        /// blocking saves.
        /// </summary>
        private static List<Entrada> LeerIndice()
        {
            try { if (File.Exists(RutaIndice)) return JsonSerializer.Deserialize<List<Entrada>>(File.ReadAllText(RutaIndice)) ?? new List<Entrada>(); }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.LeerIndice", ex); }
            return new List<Entrada>();
        }

        /// <summary>
        /// Serializes the whole list to a .tmp sibling and only then replaces the index, so the new
        /// JSON is complete before it takes the old file's place; Carpeta must already exist, which
        /// Guardar ensures.
        /// </summary>
        private static void EscribirIndice(List<Entrada> indice)
        {
            var tmp = RutaIndice + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(indice));
            if (File.Exists(RutaIndice)) File.Delete(RutaIndice);
            File.Move(tmp, RutaIndice);
        }

        /// <summary>
        /// Appends one timestamped line, tagged with the running version, to registro.txt. Once the
        /// log passes 2 * 1024 * 1024 = 2,097,152 bytes it is renamed to registro.anterior.txt,
        /// replacing any earlier one, so at most two logs exist. Failures go to ErrorLogger instead
        /// of the caller.
        /// </summary>
        private static void Registro(string texto)
        {
            try
            {
                Directory.CreateDirectory(Carpeta);
                var ruta = Path.Combine(Carpeta, "registro.txt");
                if (File.Exists(ruta) && new FileInfo(ruta).Length > 2 * 1024 * 1024)
                {
                    var anterior = Path.Combine(Carpeta, "registro.anterior.txt");
                    if (File.Exists(anterior)) File.Delete(anterior);
                    File.Move(ruta, anterior);
                }
                if (!File.Exists(ruta)) File.WriteAllText(ruta, "", new UTF8Encoding(true));
                File.AppendAllText(ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [Revit {_version}] {texto}{Environment.NewLine}", Encoding.UTF8);
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.Registro", ex); }
        }

        /// <summary>
        /// Index and preference keys are compared in this form: full path, lower-cased invariantly.
        /// If GetFullPath throws on a malformed path, the raw text is lower-cased instead.
        /// </summary>
        private static string Normalizar(string ruta)
        {
            try { return Path.GetFullPath(ruta).ToLowerInvariant(); }
            catch { return ruta.ToLowerInvariant(); }
        }

        /// <summary>
        /// Turns a path into a fixed-length name: SHA-256 of its UTF-8 bytes, made into a string by
        /// HashUtil.ToHexString and cut to the first 24 characters. The same normalized path always
        /// yields the same package and marker names.
        /// </summary>
        private static string Hash(string texto)
        {
            using var sha = SHA256.Create();
            return HashUtil.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(texto))).Substring(0, 24);
        }

        /// <summary>
        /// Reads the document version GUID from the file header without opening the model. Returns
        /// null when the header has no version or cannot be read, and Buscar then skips its GUID
        /// match.
        /// </summary>
        private static string? GuidDeVersion(string ruta)
        {
            try { return BasicFileInfo.Extract(ruta).GetDocumentVersion()?.VersionGUID.ToString(); }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.GuidDeVersion", ex); return null; }
        }

        /// <summary>
        /// True only while Reconstructor saves a rebuilt model, so the DocumentSavedAs event raised
        /// by that save is ignored by AlGuardar.
        /// </summary>
        internal static bool Reconstruyendo { get; set; }

        private static string RutaPreferencias => Path.Combine(Carpeta, "preferencias.json");

        /// <summary>
        /// Reads preferences under ConIndice; a missing or unreadable file gives defaults, which
        /// means the prompt starts checked.
        /// </summary>
        private static Preferencias LeerPreferencias() => ConIndice(() =>
        {
            try
            {
                if (File.Exists(RutaPreferencias))
                    return JsonSerializer.Deserialize<Preferencias>(File.ReadAllText(RutaPreferencias)) ?? new Preferencias();
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.Preferencias", ex); }
            return new Preferencias();
        });

        /// <summary>
        /// Reads, changes and writes the preferences file inside one ConIndice call, so another
        /// process cannot write between this read and write while the mutex is held. An unreadable
        /// file silently restarts from defaults before cambio is applied.
        /// </summary>
        private static void GuardarPreferencias(Action<Preferencias> cambio) => ConIndice(() =>
        {
            Preferencias p;
            try { p = File.Exists(RutaPreferencias) ? JsonSerializer.Deserialize<Preferencias>(File.ReadAllText(RutaPreferencias)) ?? new Preferencias() : new Preferencias(); }
            catch { p = new Preferencias(); }
            cambio(p);
            Directory.CreateDirectory(Carpeta);
            var tmp = RutaPreferencias + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(p));
            if (File.Exists(RutaPreferencias)) File.Delete(RutaPreferencias);
            File.Move(tmp, RutaPreferencias);
            // The return value only lets the lambda fit ConIndice's Func<T>.
            return true;
        });

        private static void AlGuardar(Document? doc, bool comoNuevo)
        {
            try
            {
                // Skips the save raised by a rebuild, family files and documents that have no path
                // yet.
                if (Reconstruyendo || doc == null || doc.IsFamilyDocument || string.IsNullOrEmpty(doc.PathName)) return;
                if (int.TryParse(_version, out int mio) && mio <= VersionMinima) return;
                // Unlike Guardar, this does not try the shared session: with no active service,
                // nothing is asked or queued.
                if (!App.IsServiceActive) return;

                var clave = Normalizar(doc.PathName);
                var pref = LeerPreferencias();
                // On a plain save, a remembered choice is reused without asking: true queues the
                // export, false does nothing. Save-as always asks, even for a path that is already
                // known.
                if (!comoNuevo && pref.Archivos.TryGetValue(clave, out bool memorizado))
                {
                    if (memorizado) Pedir(doc);
                    return;
                }

                var titulo = doc.Title;
                // The checkbox starts at the last answer given for any file. The callback stores
                // the answer both as the new default and for this path, then queues the export if
                // it is enabled and the document is still valid.
                Dialogs.ShowYesNoCheckBox(Lang.Get("Cerebro_VentanaTitulo"), Lang.Get("Cerebro_VentanaCasilla"), pref.UltimaOpcion, 5, activar =>
                {
                    GuardarPreferencias(p => { p.UltimaOpcion = activar; p.Archivos[clave] = activar; });
                    Registro($"Guardado multiversión {(activar ? "ACTIVADO" : "desactivado")} para «{titulo}».");
                    if (activar && doc.IsValidObject) Pedir(doc);
                });
            }
            catch (Exception ex) { ErrorLogger.Captura("MelmeBex", "Cerebro.AlGuardar", "[Cerebro] " + ex.Message, ex); }
        }

        /// <summary>
        /// Queues the document for Memorizador and raises its event, so Guardar runs later from
        /// Revit's external event loop and not inside the save event. A document already queued is
        /// not added twice, and the list is locked because Execute swaps it out under the same
        /// lock.
        /// </summary>
        private static void Pedir(Document? doc)
        {
            try
            {
                if (doc == null || doc.IsFamilyDocument || string.IsNullOrEmpty(doc.PathName)) return;
                if (int.TryParse(_version, out int mio) && mio <= VersionMinima) return;
                lock (_memorizador.Pendientes)
                {
                    if (!_memorizador.Pendientes.Contains(doc)) _memorizador.Pendientes.Add(doc);
                }
                _eventoGuardar?.Raise();
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.Pedir", ex); }
        }

        /// <summary>
        /// On every change, asks PuenteLectorFamilias to invalidate each added or modified Family,
        /// and passes all added and modified element ids to PuenteExportador.Marcar. Changes in
        /// family documents are ignored.
        /// </summary>
        private static void AlCambiar(object? sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                if (doc == null || doc.IsFamilyDocument) return;
                var filtro = new ElementClassFilter(typeof(Family));
                foreach (var id in e.GetModifiedElementIds(filtro).Concat(e.GetAddedElementIds(filtro)))
                    if (doc.GetElement(id) is Family fam)
                        PuenteLectorFamilias.Invalidar(doc, fam);
                PuenteExportador.Marcar(doc, e.GetModifiedElementIds().Concat(e.GetAddedElementIds()));
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.AlCambiar", ex); }
        }

        private static void Guardar(Document? doc)
        {
            try
            {
                if (doc == null || doc.IsFamilyDocument || string.IsNullOrEmpty(doc.PathName)) return;

                // Unlike AlGuardar, this tries the shared session before giving up. Without one,
                // the user is told this save will not reach older versions, and nothing is
                // written.
                if (!App.IsServiceActive && !App.TryActivateFromSharedSession())
                {
                    Registro($"Guardado de «{doc.Title}» sin licencia activa: el cerebro no se actualizó.");
                    Dialogs.Notify("Sin sesión de Evvilin: este guardado no queda disponible para versiones anteriores de Revit. Inicia sesión y vuelve a guardar.", "Versiones de Revit", 8);
                    return;
                }

                if (int.TryParse(_version, out int mioV) && mioV <= VersionMinima) return;
                var sw = Stopwatch.StartNew();
                Directory.CreateDirectory(Carpeta);
                var archivo = doc.PathName;
                // The package name comes from Hash of the normalized path, so each project path
                // has one package that every save overwrites.
                var paquete = Path.Combine(Carpeta, Hash(Normalizar(archivo)) + ".cjvb");
                var tmp = paquete + ".tmp";
                // The marker holds "process id|UTC time" in round-trip format; a process opening
                // the same file reads it in GuardandoAhora and waits instead of rebuilding from
                // the previous package. If the marker cannot be written, that is logged and the
                // save goes on.
                var marca = Marca(archivo);
                try { File.WriteAllText(marca, $"{Process.GetCurrentProcess().Id}|{DateTime.UtcNow:o}"); }
                catch (Exception exM) { ErrorLogger.LogException("MelmeBex", "Cerebro.Marca", exM); }
                try
                {
                    // The export is written to a .tmp file and only then replaces the package, so
                    // a failed export leaves the previous package in place.
                    var modelo = PuenteExportador.Exportar(doc, _version, definiciones: true);
                    PaqueteIO.Guardar(modelo, tmp);
                    if (File.Exists(paquete)) File.Delete(paquete);
                    File.Move(tmp, paquete);
                    Registro($"Cerebro actualizado: «{archivo}» · {modelo.Elementos.Count} elementos · {modelo.Definiciones.Count} familias paramétricas · " +
                             $"{modelo.Vistas.Count} vistas · {modelo.Tablas.Count} tablas · {modelo.Planos.Count} planos · {modelo.Anotaciones.Count} anotaciones · " +
                             $"{new FileInfo(paquete).Length / 1048576.0:0.0} MB · {sw.Elapsed.TotalSeconds:0.0} s");

                    // The index gets one entry for the local path and, for workshared models, one
                    // for the central model path when it differs ignoring case, so opening either
                    // path finds this package.
                    var rutas = new List<string> { archivo };
                    try
                    {
                        if (doc.IsWorkshared)
                        {
                            var central = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
                            if (!string.IsNullOrEmpty(central) && !rutas.Contains(central, StringComparer.OrdinalIgnoreCase)) rutas.Add(central);
                        }
                    }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.Central", ex); }
                    // The version GUID and the model's write time are read once, outside the
                    // mutex; ArchivoUtc later lets Reconstructor tell whether the original changed
                    // after this package was made.
                    var guid = GuidDeVersion(archivo);
                    var archivoUtc = File.GetLastWriteTimeUtc(archivo);
                    ConIndice(() =>
                    {
                        var indice = LeerIndice();
                        foreach (var r in rutas)
                        {
                            // Any older entry for the same normalized path is removed first, so
                            // the index keeps at most one entry per path.
                            indice.RemoveAll(x => string.Equals(Normalizar(x.Ruta), Normalizar(r), StringComparison.Ordinal));
                            indice.Add(new Entrada
                            {
                                Ruta = r, Nombre = Path.GetFileName(r), Version = _version, VersionGuid = guid,
                                Guardado = DateTime.Now, ArchivoUtc = archivoUtc, Paquete = paquete
                            });
                        }
                        EscribirIndice(indice);
                        return true;
                    });
                }
                finally
                {
                    // The marker is removed even when the export fails, so other processes stop
                    // waiting.
                    try { File.Delete(marca); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.QuitarMarca", ex); }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one during export or the index update, is written to the
                // text log and reported through ErrorLogger.
                Registro($"ERROR al actualizar el cerebro de «{doc?.PathName}»: {ex}");
                ErrorLogger.Captura("MelmeBex", "Cerebro.Guardar", "[Cerebro] " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Marker path for one project, named from the same hash as its package.
        /// </summary>
        private static string Marca(string ruta) => Path.Combine(Carpeta, "guardando_" + Hash(Normalizar(ruta)) + ".txt");

        private static bool GuardandoAhora(string ruta)
        {
            try
            {
                var m = Marca(ruta);
                if (!File.Exists(m)) return false;
                var partes = File.ReadAllText(m).Split('|');
                // A marker untouched for 30 minutes is treated as left over from a save that never
                // finished.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(m) > TimeSpan.FromMinutes(30)) return false;
                // With a readable process id, the save counts as running only while that process
                // is alive; GetProcessById throws ArgumentException when no such process exists. A
                // recent marker whose id cannot be parsed counts as still saving.
                if (partes.Length > 0 && int.TryParse(partes[0], out int pid))
                {
                    try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
                    catch (ArgumentException) { return false; }
                }
                return true;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Cerebro.Guardando", ex); return false; }
        }

        /// <summary>
        /// Polls every 2 seconds on the UI dispatcher until the marker clears or 30 minutes have
        /// passed since the open was cancelled. It then looks the file up again and hands the new
        /// entry to Reconstructor. The timer stops on the first tick that gets past the wait,
        /// whether or not a package is found, and on any exception.
        /// </summary>
        private static void EsperarYAbrir(string ruta, int origen)
        {
            var inicio = DateTime.UtcNow;
            var reloj = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            reloj.Tick += (a, b) =>
            {
                try
                {
                    if (GuardandoAhora(ruta) && DateTime.UtcNow - inicio < TimeSpan.FromMinutes(30)) return;
                    reloj.Stop();
                    var entrada = Buscar(ruta);
                    if (entrada == null || !File.Exists(entrada.Paquete))
                    {
                        Registro($"«{ruta}»: terminó el guardado pero no hay cerebro.");
                        return;
                    }
                    Registro($"Guardado terminado: se reconstruye «{ruta}» (Revit {origen}) desde el cerebro del {entrada.Guardado:g}.");
                    _handler.Pendiente = (ruta, entrada.Paquete, entrada.ArchivoUtc);
                    _evento?.Raise();
                }
                catch (Exception ex) { reloj.Stop(); ErrorLogger.Captura("MelmeBex", "Cerebro.Esperar", "[Cerebro] " + ex.Message, ex); }
            };
            reloj.Start();
        }

        private static void AlAbrir(object? sender, DocumentOpeningEventArgs e)
        {
            try
            {
                if (e.DocumentType != DocumentType.Project || string.IsNullOrEmpty(e.PathName)) return;
                // Only opens that can be cancelled are handled, because a rebuild has to stop
                // Revit's own open.
                if (!e.Cancellable) return;
                // With no numeric running version, the file is opened normally.
                if (!int.TryParse(_version, out int mio)) return;
                int origen;
                try
                {
                    // The saving version is read from the file header without opening the model; a
                    // Format that is not a number is logged and the open goes ahead untouched.
                    var info = BasicFileInfo.Extract(e.PathName);
                    var formato = info.Format;
                    if (!int.TryParse(formato, out origen))
                    {
                        Registro($"Abriendo «{e.PathName}»: no se pudo leer su versión («{formato}»).");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Registro($"Abriendo «{e.PathName}»: no se pudo leer su versión ({ex.Message}).");
                    return;
                }
                // Files from this version or older open normally. For example, origen 2025 in a
                // session where mio is 2024 gives 2025 > 2024, so the rebuild path continues.
                if (origen <= mio) return;

                // If the newer session is still writing the package, the open is cancelled and
                // retried by EsperarYAbrir instead of rebuilding from the previous package.
                if (GuardandoAhora(e.PathName))
                {
                    Registro($"Abriendo «{e.PathName}» (Revit {origen}): Revit {origen} aún está guardando este proyecto; se espera a que termine.");
                    e.Cancel();
                    Dialogs.Notify("Versiones de Revit", $"Revit {origen} está terminando de guardar este proyecto. Se abrirá aquí en cuanto termine.", Dialogs.MessageIcon.Info, 10);
                    EsperarYAbrir(e.PathName, origen);
                    return;
                }

                // With no entry, or an entry whose package file is gone, the open is left to
                // Revit.
                var entrada = Buscar(e.PathName);
                if (entrada == null || !File.Exists(entrada.Paquete))
                {
                    Registro($"Abriendo «{e.PathName}» (Revit {origen}): no hay datos en el cerebro de este equipo para este archivo.");
                    return;
                }
                var pendiente = (e.PathName, entrada.Paquete, entrada.ArchivoUtc);
                // Without a session, the open is cancelled and the sign-in portal is shown once
                // the dispatcher is idle, after this event has returned. The rebuild starts only
                // if the service is active after the portal closes.
                if (!App.IsServiceActive && !App.TryActivateFromSharedSession())
                {
                    Registro($"Abriendo «{e.PathName}» (Revit {origen}): sin licencia activa; se pide iniciar sesión.");
                    e.Cancel();
                    var origenTxt = origen;
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            App.ShowServicePortal();
                            if (App.IsServiceActive)
                            {
                                Registro($"Sesión iniciada: se reconstruye «{pendiente.Item1}» (Revit {origenTxt}).");
                                _handler.Pendiente = pendiente;
                                _evento?.Raise();
                            }
                            else
                            {
                                Dialogs.Notify($"Este archivo es de Revit {origenTxt}. Inicia sesión en Evvilin para abrirlo en esta versión.", "Versiones de Revit", 8);
                            }
                        }
                        catch (Exception ex) { ErrorLogger.Captura("MelmeBex", "Cerebro.Licencia", "[Cerebro] " + ex.Message, ex); }
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    return;
                }
                Registro($"Abriendo «{e.PathName}» (Revit {origen}): se reconstruye desde el cerebro guardado el {entrada.Guardado:g} en Revit {entrada.Version}.");
                // The open is cancelled and the request goes to _handler, which runs when Revit
                // raises _evento.
                e.Cancel();
                _handler.Pendiente = pendiente;
                _evento?.Raise();
            }
            catch (Exception ex) { ErrorLogger.Captura("MelmeBex", "Cerebro.AlAbrir", "[Cerebro] " + ex.Message, ex); }
        }

        /// <summary>
        /// Tries three matches in order: the exact normalized path; then the newest entry with the
        /// same version GUID, which finds a copied or moved file; then the newest entry with the
        /// same file name, ignoring case. Returns null when none match.
        /// </summary>
        private static Entrada? Buscar(string ruta)
        {
            var indice = ConIndice(LeerIndice);
            var norm = Normalizar(ruta);
            var exacta = indice.FirstOrDefault(x => Normalizar(x.Ruta) == norm);
            if (exacta != null) return exacta;
            var guid = GuidDeVersion(ruta);
            if (guid != null)
            {
                var porGuid = indice.Where(x => x.VersionGuid == guid).OrderByDescending(x => x.Guardado).FirstOrDefault();
                if (porGuid != null) return porGuid;
            }
            var nombre = Path.GetFileName(ruta);
            return indice.Where(x => string.Equals(x.Nombre, nombre, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.Guardado).FirstOrDefault();
        }

        /// <summary>
        /// Builds the rebuilt file's name from the original name plus the running version. For
        /// example, "Casa.rvt" in session "2024" gives "Casa (Revit 2024).rvt" in the same folder.
        /// </summary>
        private static string RutaReconstruida(string original)
        {
            var nombre = Path.GetFileNameWithoutExtension(original) + " (Revit " + _version + ").rvt";
            var carpeta = Path.GetDirectoryName(original) ?? "";
            try
            {
                // A throwaway file is written and deleted to prove the folder accepts new files;
                // any failure falls back to the user's Documents folder (SpecialFolder.Personal).
                var prueba = Path.Combine(carpeta, ".cj_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(prueba, "");
                File.Delete(prueba);
                return Path.Combine(carpeta, nombre);
            }
            catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), nombre); }
        }

        /// <summary>
        /// One index row, stored in indice.json under these property names.
        /// </summary>
        private sealed class Entrada
        {
            public string Ruta { get; set; } = "";
            public string Nombre { get; set; } = "";
            public string Version { get; set; } = "";
            /// <summary>
            /// Null when GuidDeVersion could not read the header.
            /// </summary>
            public string? VersionGuid { get; set; }
            /// <summary>
            /// Local time of the export; Buscar uses it to pick the newest of several matches.
            /// </summary>
            public DateTime Guardado { get; set; }
            /// <summary>
            /// The project file's UTC write time, read just after its export.
            /// </summary>
            public DateTime ArchivoUtc { get; set; }
            /// <summary>
            /// Absolute package path; local and central entries can share the same package.
            /// </summary>
            public string Paquete { get; set; } = "";
        }

        /// <summary>
        /// UltimaOpcion presets the next prompt and starts true; Archivos maps normalized paths to
        /// each file's remembered answer.
        /// </summary>
        private sealed class Preferencias
        {
            public bool UltimaOpcion { get; set; } = true;
            public Dictionary<string, bool> Archivos { get; set; } = new Dictionary<string, bool>();
        }

        /// <summary>
        /// External event handler that runs Guardar for every queued document.
        /// </summary>
        private sealed class Memorizador : IExternalEventHandler
        {
            public readonly List<Document> Pendientes = new List<Document>();

            public string GetName() => "Evvilin: actualizar el cerebro de versiones";

            public void Execute(UIApplication uiapp)
            {
                List<Document> copia;
                // Copies and clears the list under the lock, so documents queued during the
                // exports wait for the next Raise instead of changing the list being looped over.
                lock (Pendientes) { copia = Pendientes.ToList(); Pendientes.Clear(); }
                // Documents closed since they were queued are skipped.
                foreach (var doc in copia)
                    if (doc.IsValidObject) PuenteAutomatico.Guardar(doc);
            }
        }

        /// <summary>
        /// External event handler that rebuilds, or reopens, the copy of one newer-version file.
        /// </summary>
        private sealed class Reconstructor : IExternalEventHandler
        {
            /// <summary>
            /// A single slot, not a queue: setting it again before Execute runs replaces the
            /// earlier request.
            /// </summary>
            public (string Ruta, string Paquete, DateTime ArchivoUtc)? Pendiente;

            public string GetName() => "Evvilin: reconstruir modelo de otra versión";

            public void Execute(UIApplication uiapp)
            {
                if (Pendiente == null) return;
                var (original, paquetePath, archivoUtc) = Pendiente.Value;
                // Cleared before any work, so a later Raise does not repeat this request even if
                // the rebuild fails.
                Pendiente = null;
                try
                {
                    var destino = RutaReconstruida(original);
                    // A copy at the target path that is newer than the package is reopened as it
                    // is. An older copy gets a suffix in "yyyy-MM-dd HHmm" form, so the SaveAs
                    // below, which will not overwrite, writes beside it.
                    var fresco = File.Exists(destino) && File.GetLastWriteTimeUtc(destino) > File.GetLastWriteTimeUtc(paquetePath);
                    if (!fresco && File.Exists(destino))
                        destino = Path.Combine(Path.GetDirectoryName(destino) ?? "", Path.GetFileNameWithoutExtension(destino) + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".rvt");
                    string informe = "";
                    if (fresco)
                        PuenteAutomatico.Registro($"Se abre la copia ya reconstruida «{destino}» (es más reciente que el cerebro).");
                    if (!fresco)
                    {
                        Dialogs.Notify(Lang.Get("Panel_PuenteVersiones"), null, Dialogs.MessageIcon.Info, 8);
                    var sw = Stopwatch.StartNew();
                    var app = uiapp.Application;
                    var modelo = PaqueteIO.Leer(paquetePath);
                    // The new project uses the default template when that file exists, otherwise a
                    // blank project in imperial units.
                    var plantilla = app.DefaultProjectTemplate;
                    var nuevo = !string.IsNullOrEmpty(plantilla) && File.Exists(plantilla)
                        ? app.NewProjectDocument(plantilla)
                        : app.NewProjectDocument(UnitSystem.Imperial);
                    // Folders handed to the importer: the original project's folder first, then
                    // Revit's library paths.
                    var carpetasProyecto = new List<string>();
                    try
                    {
                        var cp = Path.GetDirectoryName(original);
                        if (!string.IsNullOrEmpty(cp)) carpetasProyecto.Add(cp);
                    }
                    catch (Exception exC) { ErrorLogger.LogException("MelmeBex", "Cerebro.CarpetaProyecto", exC); }
                    try { carpetasProyecto.AddRange(app.GetLibraryPaths().Values); } catch (Exception exB) { ErrorLogger.LogException("MelmeBex", "Cerebro.Bibliotecas", exB); }
                    PuenteImportador importador;
                    try
                    {
                        importador = new PuenteImportador(nuevo, app, modelo, carpetasProyecto);
                        importador.Ejecutar();
                        // Set only around SaveAs, so saving the rebuilt copy neither prompts nor
                        // queues an export of it.
                        PuenteAutomatico.Reconstruyendo = true;
                        try { nuevo.SaveAs(destino, new SaveAsOptions { OverwriteExistingFile = false }); }
                        finally { PuenteAutomatico.Reconstruyendo = false; }
                    }
                    catch
                    {
                        try { nuevo.Close(false); } catch (Exception exN) { ErrorLogger.LogException("MelmeBex", "Cerebro.CerrarNuevo", exN); }
                        throw;
                    }
                    // Closed here and reopened in the UI below through OpenAndActivateDocument.
                    nuevo.Close(false);
                    informe = importador.InformeCompleto(sw.Elapsed);
                    // The report text and trace CSV are written next to the rebuilt model, named
                    // from its path without extension plus a fixed suffix; if writing them fails,
                    // the open still goes ahead.
                    var baseInforme = Path.ChangeExtension(destino, null);
                    try { File.WriteAllText(baseInforme + "_evvilin.txt", informe); importador.GuardarTrazabilidad(baseInforme + "_evvilin.csv"); }
                    catch (Exception exI) { ErrorLogger.LogException("MelmeBex", "Cerebro.Informe", exI); }
                    PuenteAutomatico.Registro($"Reconstruido en {sw.Elapsed.TotalMinutes:0.0} min ({importador.Tiempos}): «{destino}» (informe y trazabilidad al lado).");
                    }
                    // Both the reused copy and a new rebuild end by opening destino.
                    uiapp.OpenAndActivateDocument(destino);
                    // If the original was written more than 2 minutes after the time recorded with
                    // the package, the package predates its latest save and the user is warned;
                    // otherwise a success notice is shown.
                    if (File.Exists(original) && File.GetLastWriteTimeUtc(original) > archivoUtc.AddMinutes(2))
                        Dialogs.Notify(Lang.Get("Cerebro_Desactualizado"), Lang.Get("Panel_PuenteVersiones"), 10);
                    else
                        Dialogs.Notify(Lang.Get("Panel_PuenteVersiones"), null, Dialogs.MessageIcon.Success, 4);
                }
                catch (Exception ex)
                {
                    // Failures are logged and also shown in a task dialog, since the user's own
                    // open was already cancelled.
                    PuenteAutomatico.Registro($"ERROR al reconstruir «{original}»: {ex}");
                    ErrorLogger.Captura("MelmeBex", "Cerebro.Reconstruir", "[Cerebro] " + ex.Message, ex);
                    TaskDialog.Show(Lang.Get("Puente_Titulo"), string.Format(Lang.Get("Puente_Error"), ex.Message));
                }
            }
        }
    }
}
