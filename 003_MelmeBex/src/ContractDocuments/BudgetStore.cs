/*
 * Keeps budgets as one indented JSON file each under a per-user application data folder, with
 * index.json mapping each budget Id to its code, name, client, dates, status, version number and
 * file path. The constructor creates the folders and loads the index into memory, rebuilding it
 * from the saved files when index.json is absent. Save snapshots the current file into a
 * per-budget versions folder, writes the new file through a temp file, replaces the index entry,
 * rewrites the whole index, logs an audit of the changes and prunes old snapshots. Listing and
 * cancelling read only the in-memory index, and cancelling never touches the budget file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelmeBex.Models.Costos;
using Newtonsoft.Json;
using ClosedXML.Excel;
using App.Resources;
using Budgeting;

namespace ContractDocuments
{
    /// <summary>
    /// Repositorio para gestionar la persistencia de presupuestos.
    /// Guarda los presupuestos en formato JSON en la carpeta de datos de la aplicación.
    /// </summary>
    public class BudgetStore
    {
        /// <summary>
        /// Root folder: saved budgets go in its Guardados subfolder, snapshots in
        /// Versiones/&lt;budget Id&gt;, and index.json sits directly inside it.
        /// </summary>
        private readonly string _dataPath;
        private readonly string _presupuestosPath;
        private readonly string _versionesPath;
        private readonly string _indexPath;
        private readonly FileLogger _logger;

        /// <summary>
        /// In-memory index keyed by budget Id; ListActive and CloseByCode read only this, and
        /// SaveIndex writes the whole dictionary to disk each time.
        /// </summary>
        private Dictionary<string, BudgetIndexEntry> _index;

        /// <summary>
        /// Constructor. Inicializa las rutas de almacenamiento.
        /// </summary>
        public BudgetStore()
        {
            _index = new Dictionary<string, BudgetIndexEntry>();


            _dataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.DecodedString164(),
                StringTable.DecodedString267(),
                "Presupuestos");

            _presupuestosPath = Path.Combine(_dataPath, "Guardados");
            _versionesPath = Path.Combine(_dataPath, "Versiones");
            _indexPath = Path.Combine(_dataPath, "index.json");
            _logger = new FileLogger();

            // If a folder cannot be created, the store starts with an empty index instead of
            // throwing, so listing returns nothing.
            try
            {
                Directory.CreateDirectory(_dataPath);
                Directory.CreateDirectory(_presupuestosPath);
                Directory.CreateDirectory(_versionesPath);
                LoadIndex();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Error("Costos", StringTable.CachedText3308(), StringTable.CachedText3309() + ex.Message, ex);
                _index = new Dictionary<string, BudgetIndexEntry>();
            }
        }


        /// <summary>
        /// A file that parses to null leaves an empty index; a rebuild happens when index.json is
        /// absent or cannot be read or parsed.
        /// </summary>
        private void LoadIndex()
        {
            try
            {
                if (System.IO.File.Exists(_indexPath))
                {
                    var json = System.IO.File.ReadAllText(_indexPath);
                    _index = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, BudgetIndexEntry>>(json) ?? new Dictionary<string, BudgetIndexEntry>();
                }
                else
                {
                    RebuildIndex();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error cargando index.json: " + ex.Message);
                RebuildIndex();
            }
        }

        /// <summary>
        /// Write errors are logged and swallowed, so the in-memory index can run ahead of the file
        /// on disk.
        /// </summary>
        private void SaveIndex()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_index, Formatting.Indented);
                System.IO.File.WriteAllText(_indexPath, json);
            }
            catch (Exception ex)
            {
                _logger.Error("Error guardando index.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Recreates the index from every .json file in the saved folder and then writes
        /// index.json.
        /// </summary>
        private void RebuildIndex()
        {
            _index = new Dictionary<string, BudgetIndexEntry>();
            if (!Directory.Exists(_presupuestosPath)) return;

            foreach (var file in Directory.GetFiles(_presupuestosPath, "*.json"))
            {
                try
                {
                    string json = System.IO.File.ReadAllText(file);
                    var p = Newtonsoft.Json.JsonConvert.DeserializeObject<Presupuesto>(json);
                    if (p != null)
                    {
                        // Status and version history cannot be recovered from the budget files, so
                        // every rebuilt entry is Activo with version 1; two files carrying the
                        // same Id leave only the last one read.
                        _index[p.Id] = new BudgetIndexEntry
                        {
                            Id = p.Id,
                            Codigo = p.Codigo,
                            Nombre = p.Nombre,
                            Cliente = p.Cliente ?? "",
                            FechaCreacion = p.FechaCreacion,
                            FechaModificacion = p.FechaModificacion,
                            Estado = "Activo",
                            Version = 1,
                            ArchivoPath = file
                        };
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be read or parsed is logged and left out of the index.
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.CachedText3314(), ex);
                }
            }
            SaveIndex();
            _logger.Info($"Índice reconstruido exitosamente con {_index.Count} presupuestos.");
        }

        /// <summary>
        /// Guarda un presupuesto en el almacenamiento.
        /// </summary>
        /// <param name="presupuesto">Presupuesto a guardar.</param>
        public void Save(Presupuesto presupuesto) => Save(presupuesto, null);

        /// <summary>
        /// Obtiene todos los presupuestos activos guardados.
        /// </summary>
        /// <returns>Lista de presupuestos ordenados por fecha de modificación descendente.</returns>
        public List<Presupuesto> ListActive()
        {
            var presupuestos = new List<Presupuesto>();
            try
            {
                if (_index == null || _index.Count == 0) return presupuestos;

                // Only entries whose status is exactly Activo are returned, ordered by the
                // modification date stored in the index, not in the file; entries whose file is
                // missing or unreadable are dropped because CargarPresupuesto returns null for
                // them.
                foreach (var entry in _index.Values.Where(e => e.Estado == "Activo").OrderByDescending(e => e.FechaModificacion))
                {
                    var p = CargarPresupuesto(entry.ArchivoPath);
                    if (p != null) presupuestos.Add(p);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("Error general al obtener presupuestos: " + ex.Message);
                Diagnostics2.ErrorLogger.Error("Costos", "ObtenerTodos", "Error general al obtener presupuestos: " + ex.Message, ex);
            }
            return presupuestos;
        }

        /// <summary>
        /// [NAVEGACIÓN VERSIONADA] — Anula el patrón físico delete.
        /// </summary>
        public void CloseByCode(string codigo)
        {
            try
            {
                // Matches the code case-insensitively and changes only the first matching entry's
                // status and date; the JSON file stays on disk, an unknown code does nothing, and
                // failures are logged then rethrown. A later Save of the same budget sets it back
                // to Activo.
                var entryPair = _index.Values.FirstOrDefault(e => string.Equals(e.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
                if (entryPair != null)
                {
                    entryPair.Estado = "Anulado";
                    entryPair.FechaModificacion = DateTime.Now;
                    SaveIndex();
                    _logger.Info("Presupuesto anulado en Indice (no eliminado de disco): " + codigo);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(StringTable.CachedText3320() + ex.Message);
                throw;
            }
        }

        // =====================================================================
        // PATRÓN: INDICE JSON CON VERSIONAMIENTO REVERSIBLE ANTI-MIGRAINA
        // =====================================================================

        /// <summary>
        /// Métodos para integraciones de Versionado Seguro
        /// </summary>
        public void Save(Presupuesto presupuesto, string comentarioVersion = null)
        {
            try
            {
                // ============================================================
                // PASO 1: Snapshot de versiones
                // ============================================================
                presupuesto.FechaModificacion = DateTime.Now;
                // Configuration is read on every save, so backup and retention settings apply
                // without reloading the store.
                var config = ObtenerConfiguracionVersionado();

                if (!_index.TryGetValue(presupuesto.Id, out BudgetIndexEntry existingEntry))
                {
                    existingEntry = null;
                }

                // The previous content is loaded before anything is written so the audit log can
                // compare old and new.
                var existing = existingEntry != null ? CargarPresupuesto(existingEntry.ArchivoPath) : null;
                // A new budget is saved as version 1; one indexed at version 3 is snapshotted as 3
                // and rewritten as 4.
                int nextVersion = (existingEntry?.Version ?? 0) + 1;

                // This must run before the file and index entry are replaced, because
                // GuardarVersion reads the current file through the index entry; run afterwards it
                // would snapshot the new content. Snapshot failures are swallowed there, so the
                // save continues without a backup.
                if (existingEntry != null && config.BackupAutomatico)
                {
                    GuardarVersion(presupuesto.Id, existingEntry.Version, comentarioVersion);
                }

                // ============================================================
                // PASO 2: Guardar JSON + actualizar Índice
                // ============================================================
                if (existingEntry == null)
                {
                    // Creation date is stamped only on first save; later saves keep whatever
                    // FechaCreacion the caller's object carries.
                    presupuesto.FechaCreacion = DateTime.Now;
                }

                // Code A/1 with Id X is stored as A_1_X.json, so changing the code changes the
                // file name.
                var fileName = $"{SanitizeFileName(presupuesto.Codigo)}_{presupuesto.Id}.json";
                var filePath = Path.Combine(_presupuestosPath, fileName);

                var json = JsonConvert.SerializeObject(presupuesto, Formatting.Indented);
                GuardarArchivoAtomico(filePath, json);

                // Borrar archivo viejo si el código cambió (la forma del archivo difiere)
                if (existingEntry != null && !string.Equals(existingEntry.ArchivoPath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    // The old file is removed only after the new one exists; the comparison
                    // ignores case so a code change that only alters letter case, which maps to
                    // the same file on Windows, does not delete the file just written.
                    if (System.IO.File.Exists(existingEntry.ArchivoPath))
                        System.IO.File.Delete(existingEntry.ArchivoPath);
                }

                // The entry is replaced, not merged, so saving always sets status back to Activo,
                // even for a cancelled budget.
                _index[presupuesto.Id] = new BudgetIndexEntry
                {
                    Id = presupuesto.Id,
                    Codigo = presupuesto.Codigo,
                    Nombre = presupuesto.Nombre,
                    Cliente = presupuesto.Cliente ?? "",
                    FechaCreacion = presupuesto.FechaCreacion,
                    FechaModificacion = presupuesto.FechaModificacion,
                    Estado = "Activo",
                    Version = nextVersion,
                    ArchivoPath = filePath
                };
                GuardarArchivoAtomico(_indexPath, JsonConvert.SerializeObject(_index, Formatting.Indented));

                // ============================================================
                // PASO 3: Auditoría de Historial
                // ============================================================
                new BudgetAuditLog().LogChanges(existing, presupuesto);

                // ============================================================
                // PASO 4: Retención
                // ============================================================
                LimpiarBackupsExcedentes(presupuesto.Id, config);

                _logger.Info($"Presupuesto guardado en Indice: {presupuesto.Codigo} (v{nextVersion})");
            }
            catch (Exception ex)
            {
                // Failures not swallowed inside helpers are logged and rethrown; by then the file
                // or index may already have been updated.
                _logger.LogException($"Error al guardar en Indice: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Any failure reading configuration yields a default AppConfig, so saving never fails on
        /// configuration.
        /// </summary>
        private static AppConfig ObtenerConfiguracionVersionado()
        {
            try
            {
                return new ConfigManager().ReadConfig();
            }
            catch
            {
                return new AppConfig();
            }
        }

        private static string SanitizeFileName(string texto)
        {
            // Null or blank codes become PRE; each character invalid in a file name becomes an
            // underscore.
            var nombre = string.IsNullOrWhiteSpace(texto) ? "PRE" : texto.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                nombre = nombre.Replace(c, '_');
            return nombre;
        }

        /// <summary>
        /// Writes to a .tmp sibling first; the existing target is deleted before the move because
        /// File.Move in .NET Framework throws when the destination exists.
        /// </summary>
        private static void GuardarArchivoAtomico(string filePath, string contenido)
        {
            var tempPath = filePath + ".tmp";
            System.IO.File.WriteAllText(tempPath, contenido);
            if (System.IO.File.Exists(filePath))
                System.IO.File.Delete(filePath);
            System.IO.File.Move(tempPath, filePath);
        }

        private void LimpiarBackupsExcedentes(string presupuestoId, AppConfig config)
        {
            try
            {
                var dir = Path.Combine(_versionesPath, presupuestoId);
                if (!Directory.Exists(dir)) return;

                // Ranked newest first by last write time, so index 0 is the snapshot this save
                // just wrote.
                var versiones = new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                // Both settings are floored at 1, so a zero or negative value still keeps one
                // snapshot and a one-day window.
                var fechaLimite = DateTime.UtcNow.AddDays(-Math.Max(1, config.DiasRetenerBackups));

                foreach (var (file, index) in versiones.Select((f, i) => (f, i)))
                {
                    // With a limit of 5 and seven files, indexes 5 and 6 are deleted, plus any of
                    // the first five older than the age cutoff. Cleanup errors are logged and do
                    // not fail the save.
                    if (index >= Math.Max(1, config.MaxBackupsPorPresupuesto) || file.LastWriteTimeUtc < fechaLimite)
                        file.Delete();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error limpiando backups para " + presupuestoId + ": " + ex.Message);
            }
        }

        // ── Método con nuevo nombre para compatibilidad con ViewModels nuevos (equivalente a ListActive) ──

        /// <summary>
        /// Retorna todos los presupuestos activos. Alias de ListActive()
        /// para compatibilidad con ViewModels nuevos.
        /// </summary>
        public List<Presupuesto> GetActiveBudgets()
        {
            return ListActive();
        }

        // ── Backup de versión antes de sobreescribir ──
        private void GuardarVersion(string presupuestoId, int version, string comentario)
        {
            try
            {
                // The index still points at the pre-save file here; no entry or no readable file
                // means no snapshot.
                var entry = _index.TryGetValue(presupuestoId, out var e) ? e : null;
                if (entry == null) return;

                var viejo = CargarPresupuesto(entry.ArchivoPath);
                if (viejo == null) return;

                // The old budget is stored as a compact JSON string inside the indented wrapper,
                // so restoring it takes a second deserialization.
                var versionInfo = new BudgetVersion
                {
                    Id = Guid.NewGuid().ToString(),
                    PresupuestoId = presupuestoId,
                    VersionNumber = version,
                    CreatedAt = DateTime.Now,
                    Description = comentario ?? "Actualización de presupuesto",
                    SnapshotData = JsonConvert.SerializeObject(viejo)
                };

                var dir = Path.Combine(_versionesPath, presupuestoId);
                Directory.CreateDirectory(dir);

                // Named v plus the version number and local time to the second.
                var vFile = Path.Combine(dir, $"v{version}_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                var versionJson = JsonConvert.SerializeObject(versionInfo, Formatting.Indented);
                System.IO.File.WriteAllText(vFile, versionJson);

                _logger.Info($"Backup guardado: {presupuestoId} v{version}");
            }
            catch (Exception ex)
            {
                _logger.Error("Error al guardar version: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be parsed, logging the error; callers
        /// treat null as nothing to load.
        /// </summary>
        private Presupuesto CargarPresupuesto(string filePath)
        {
            try
            {
                if (!System.IO.File.Exists(filePath)) return null;
                string json = System.IO.File.ReadAllText(filePath);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Presupuesto>(json);
            }
            catch (Exception ex)
            {
                _logger.Error("Error al cargar archivo: " + ex.Message);
                return null;
            }
        }
    }
}
