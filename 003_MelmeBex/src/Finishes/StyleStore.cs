/*
 * Persists the user's ribbon style choices as key/value lines in a text file under the per-user
 * application-data folder, and reads them back into a dictionary whose keys ignore case.
 * LoadStyles parses the file. SaveStyles merges new entries over what is on disk and rewrites the
 * file with three reserved lines at the end. The Get and Has helpers read typed values out of a
 * loaded dictionary and fall back to defaults. Every file error is logged and swallowed, so
 * callers always get a dictionary, possibly empty, and never see a failed save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;

namespace Finishes
{
    internal static class StyleStore
    {
        internal const string SinColor = "-";
        private const char Separador = '\t';

        private const string ClaveAuto = "__auto__";
        private const string ClaveEstiloProyecto = "__estilo_proyecto__";
        private const string ClaveEstiloFamilia = "__estilo_familia__";

        /// <summary>
        /// The path is rebuilt on every access and the folder is created when absent, so reads and
        /// writes never fail for a missing directory.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string carpeta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.DecodedString202());
                Directory.CreateDirectory(carpeta);
                return Path.Combine(carpeta, StringTable.GetCachedString6216());
            }
        }

        // Lee el archivo y devuelve el diccionario { Clave -> Valor }
        internal static Dictionary<string, string> LoadStyles()
        {
            Dictionary<string, string> estilos = new Dictionary<string, string>(
                                                             StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath))
                    return estilos;

                foreach (string linea in File.ReadAllLines(FilePath))
                {
                    // Splitting at the last tab lets a key contain tabs while the value cannot. A
                    // position of 0 would give an empty key, so such lines are skipped too. When a
                    // key repeats, the later line wins.
                    int posicion = linea.LastIndexOf(Separador);
                    if (posicion <= 0)
                        continue;                 // línea vacía o sin separador

                    estilos[linea.Substring(0, posicion)] = linea.Substring(posicion + 1);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString6193(), StringTable.GetCachedString6217(),
                    ex);
            }
            return estilos;
        }

        private static bool IsReservedKey(string clave)
        {
            return clave.StartsWith(StringTable.GetCachedString6218(), StringComparison.Ordinal);
        }

        // Escribe los estilos en el archivo.
        internal static void SaveStyles(IDictionary<string, string> estilos, bool activo, BorderStyle estiloRelleno, BorderStyle estiloBorde)
        {
            try
            {
                // Se descartan las claves reservadas; se vuelven a escribir al final.
                Dictionary<string, string> actuales = LoadStyles()
                    .Where(par => !IsReservedKey(par.Key))
                    .ToDictionary(par => par.Key, par => par.Value,
                                  StringComparer.OrdinalIgnoreCase);

                // Los valores vacios se guardan con el valor por defecto.
                foreach (KeyValuePair<string, string> par in estilos)
                    actuales[par.Key] = string.IsNullOrEmpty(par.Value)
                        ? StringTable.DecodedString177()
                        : par.Value;

                List<string> lineas = actuales
                    .Select(par => par.Key + StringTable.LazyText8522() + par.Value)
                    .ToList();
                // The active flag and both style names become the final three lines. The styles
                // are written with ToString, so ReadStyle can read them back with Enum.TryParse.
                lineas.Add(StringTable.GetCachedString6219() + (activo ? StringTable.GetCachedString934() : StringTable.GetCachedString939()));
                lineas.Add(StringTable.GetCachedString6220() + estiloRelleno.ToString());
                lineas.Add(StringTable.GetCachedString6221() + estiloBorde.ToString());

                // The whole file is replaced, so ordinary keys already on disk survive only
                // because they were merged in above.
                File.WriteAllLines(FilePath, lineas);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString6193(), StringTable.GetCachedString6222(),
                    ex);
            }
        }

        internal static BorderStyle GetFillStyle(Dictionary<string, string> estilos)
        {
            return ReadStyle(estilos, StringTable.GetCachedString6223(), BorderStyle.Relleno);
        }

        internal static BorderStyle GetBorderStyle(Dictionary<string, string> estilos)
        {
            return ReadStyle(estilos, StringTable.GetCachedString6224(), BorderStyle.BordeMedio);
        }

        /// <summary>
        /// Falls back to porDefecto when the key is missing or the text does not parse.
        /// Enum.TryParse also accepts a numeric string, so an undefined number yields an undefined
        /// BorderStyle value, and ToBorderWidth turns that into width 0.
        /// </summary>
        private static BorderStyle ReadStyle(Dictionary<string, string> estilos, string clave, BorderStyle porDefecto)
        {
            string texto;
            BorderStyle estilo;
            return estilos.TryGetValue(clave, out texto)
                   && Enum.TryParse(texto, out estilo)
                ? estilo
                : porDefecto;
        }

        // Sin valor guardado se considera activo.
        internal static bool HasCustomStyle(Dictionary<string, string> estilos)
        {
            string valor;
            // Any stored value other than that one string counts as active, so an unexpected value
            // keeps the custom style on.
            return !estilos.TryGetValue(StringTable.GetCachedString6225(), out valor) || valor != StringTable.GetCachedString939();
        }

        internal static bool IsDefaultStyleValue(string valor)
        {
            // Null, blank and the two marker strings all count as the default, so the value
            // SaveStyles writes for an empty input reads the same as no value.
            return string.IsNullOrWhiteSpace(valor)
                   || valor == StringTable.DecodedString177()
                   || valor == StringTable.GetString564();
        }
    }

    internal static class BorderThicknessExtensions
    {
        internal static double ToBorderWidth(this BorderStyle estilo)
        {
            // The three border styles map to 1, 2 and 3 units; every other value, Relleno
            // included, gives 0.
            return estilo switch
            {
                BorderStyle.BordeFino => 1,
                BorderStyle.BordeMedio => 2,
                BorderStyle.BordeGrueso => 3,
                _ => 0,
            };
        }
    }
}
