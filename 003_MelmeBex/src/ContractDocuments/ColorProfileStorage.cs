/*
 * Loads, saves and deep-copies the view-color profile as indented JSON at a fixed path under the
 * roaming application data folder. Load and Save catch and log every exception, so callers never
 * see a failure, and Load then returns a fresh profile instead. All three methods share one set of
 * serializer options.
 */
using System;
using System.IO;
using System.Text.Json;
using App.Resources;
using MelmeBex.Models.ColorVistas;

namespace ContractDocuments
{
    /// <summary>
    /// Persistencia del perfil de color de vistas en un archivo JSON dentro de %APPDATA%.
    /// Si no existe o esta dañado -> perfil por defecto.
    /// </summary>
    internal static class ColorProfileStorage
    {
        /// <summary>
        /// The path is computed once, on first use of the class, and its folder and file name parts
        /// come from the string table.
        /// </summary>
        private static readonly string Ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                          StringTable.DecodedString210(), StringTable.GetCachedString4025(), StringTable.GetCachedString4026());

        private static readonly JsonSerializerOptions Opciones = new JsonSerializerOptions { WriteIndented = true };

        public static MelmeBex.Models.ColorVistas.PerfilColorVistas Load()
        {
            try
            {
                if (File.Exists(Ruta))
                {
                    PerfilColorVistas p = JsonSerializer.Deserialize<PerfilColorVistas>(File.ReadAllText(Ruta), Opciones);
                    // If the file holds only the JSON literal null, deserializing gives null, and
                    // Load falls through to the default profile.
                    if (p != null) { ViewColorRules.FillProfileGroups(p); return p; }
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4023(), ex); }
            return ViewColorRules.CreateProfile(null);
        }

        public static void Save(MelmeBex.Models.ColorVistas.PerfilColorVistas p)
        {
            try
            {
                // Creating the folder first lets the first save succeed; the call does nothing if
                // the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Ruta));
                p.Compactar();
                File.WriteAllText(Ruta, JsonSerializer.Serialize(p, Opciones));
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4024(), ex); }
        }

        /// <summary>Copia profunda del perfil (para "descartar cambios").</summary>
        public static MelmeBex.Models.ColorVistas.PerfilColorVistas CloneProfile(MelmeBex.Models.ColorVistas.PerfilColorVistas p)
        {
            // Only what the serializer writes is copied; if the round trip gives null, a new
            // profile keeps the original's base color.
            PerfilColorVistas c = JsonSerializer.Deserialize<PerfilColorVistas>(JsonSerializer.Serialize(p, Opciones), Opciones);
            return c ?? ViewColorRules.CreateProfile(p.ColorBase);
        }
    }
}
