/*
 * Keeps a history of volume take-offs for each project in a JSON file under the user's application
 * data folder. Archivo maps a project id to a file path. Load reads the whole list, LoadLatest
 * picks the newest entry by Fecha, and Save rewrites the file after merging in a snapshot for
 * today. A missing file is treated as an empty history, while a file that cannot be read
 * makes Save log the error and leave the stored history untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Addin.BrickPlacement;
using App.Resources;

namespace Excavation
{
    // Registro de un "Corte M3" del panel Métrados, con marca de fecha.
    public sealed class VolumeSnapshot
    {
        /// <summary>
        /// This is local time, and Save compares its Date with DateTime.Today, so every day
        /// boundary in the history is local.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Now;
        /// <summary>
        /// The case-insensitive comparer applies only to this default instance. A dictionary
        /// assigned by Save or created during deserialization keeps its own comparer.
        /// </summary>
        public Dictionary<string, double> Metrados { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    // Persiste los últimos cortes por proyecto en un JSON local: la memoria del panel Métrados
    // debe durar entre aperturas de Revit, no solo mientras el panel está abierto.
    public static class VolumeHistoryStore
    {
        /// <summary>
        /// Since Save keeps one snapshot per calendar day, this bounds the history to at most 60
        /// days.
        /// </summary>
        private const int MaxCortes = 60;

        /// <summary>
        /// The folder is computed on every access. Save creates it before writing, while Load
        /// simply finds no file when it is absent.
        /// </summary>
        private static string Carpeta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelmeBex", StringTable.DecodedString266(), "MetradoHistorial");

        private static string Archivo(string proyectoInternoId)
        {
            // Splitting on invalid file-name characters and joining with underscores replaces each
            // one; for example, "A/B:C" becomes "A_B_C". A blank id maps to one fixed name, so all
            // unidentified projects share a file.
            string safe = string.Join("_",
                (string.IsNullOrWhiteSpace(proyectoInternoId) ? "sin_identificador" : proyectoInternoId)
                .Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(Carpeta, safe + ".json");
        }

        public static List<VolumeSnapshot> Load(string proyectoInternoId)
        {
            try
            {
                string arch = Archivo(proyectoInternoId);
                if (!File.Exists(arch)) return new List<VolumeSnapshot>();
                // A file containing the JSON literal null deserializes to null, and that case also
                // becomes an empty list.
                return JsonSerializer.Deserialize<List<VolumeSnapshot>>(File.ReadAllText(arch))
                       ?? new List<VolumeSnapshot>();
            }
            catch { return new List<VolumeSnapshot>(); }
        }

        // Último corte del proyecto (o null si no hay ninguno).
        public static VolumeSnapshot? LoadLatest(string proyectoInternoId)
            => Load(proyectoInternoId).OrderBy(c => c.Fecha).LastOrDefault();

        // Guarda los metrados reemplazando los cortes de hoy, si los hay, y conserva
        // como máximo MaxCortes registros.
        public static void Save(string proyectoInternoId, Dictionary<string, double> metrados)
        {
            // Null or empty input returns early and leaves the stored history untouched.
            if (metrados is null || metrados.Count == 0) return;
            try
            {
                string arch = Archivo(proyectoInternoId);
                var lista = File.Exists(arch)
                    ? JsonSerializer.Deserialize<List<VolumeSnapshot>>(File.ReadAllText(arch))
                      ?? new List<VolumeSnapshot>()
                    : new List<VolumeSnapshot>();
                // Dropping every snapshot dated today before adding the new one keeps a single
                // snapshot per day, so repeated saves on the same day overwrite each other.
                lista.RemoveAll(c => c.Fecha.Date == DateTime.Today);
                // New snapshots are always appended, so the list stays oldest first. Trimming from
                // the front therefore drops the oldest entries; with 61 entries, only the first
                // one goes.
                lista.Add(new VolumeSnapshot { Fecha = DateTime.Now, Metrados = metrados });
                while (lista.Count > MaxCortes) lista.RemoveAt(0);
                Directory.CreateDirectory(Carpeta);
                File.WriteAllText(Archivo(proyectoInternoId),
                    JsonSerializer.Serialize(lista, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller cannot tell that the
                // history was not written.
                AppLogger.LogException(ex, "MetradoHistorySaveFailed");
            }
        }
    }
}
