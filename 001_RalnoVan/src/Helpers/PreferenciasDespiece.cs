/*
 * The last choices of a detailing set-up dialog, kept per scope (one file per scope key in the
 * per-user RalnoVan settings folder). Choices are stored by label, not by id, so they can be found
 * again in any project. Cargar gives the defaults when nothing was saved or the file can't be read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RalnoVan.Helpers
{
    public sealed class PreferenciasDespiece
    {
        public string Cajetin { get; set; } = string.Empty;
        public string Plantilla { get; set; } = string.Empty;
        public string EstiloTexto { get; set; } = string.Empty;
        public string EstiloCota { get; set; } = string.Empty;
        public string EstiloEtiqueta { get; set; } = string.Empty;
        /// <summary>0 = escala automática.</summary>
        public int Escala { get; set; }
        public bool CrearPlanta { get; set; } = true;

        private static string Archivo(string ambito)
        {
            string nombre = new string((ambito ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RalnoVan", "settings", "Despiece." + nombre + ".json");
        }

        public static PreferenciasDespiece Cargar(string ambito)
        {
            try
            {
                string f = Archivo(ambito);
                if (File.Exists(f))
                    return JsonSerializer.Deserialize<PreferenciasDespiece>(File.ReadAllText(f)) ?? new PreferenciasDespiece();
            }
            catch (Exception ex)
            {
                Log.Debug($"PreferenciasDespiece.Cargar({ambito}): {ex.GetType().Name}: {ex.Message}");
            }
            return new PreferenciasDespiece();
        }

        public void Guardar(string ambito)
        {
            try
            {
                string f = Archivo(ambito);
                Directory.CreateDirectory(Path.GetDirectoryName(f)!);
                File.WriteAllText(f, JsonSerializer.Serialize(this));
            }
            catch (Exception ex)
            {
                Log.Warn($"PreferenciasDespiece.Guardar({ambito}): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
