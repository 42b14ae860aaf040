/*
 * Collects timestamped run lines in memory and echoes each one to the general log as it is added.
 * The whole list is written to a file only when Guardar is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Bitácora resumida de una corrida.
    ///
    /// UNA línea por decisión, con su hora. Todo se escribe también al log
    /// general (Log.Info/Warn). Se guarda en UTF-8 sin BOM.
    /// </summary>
    internal sealed class Bitacora
    {
        private readonly string _etiqueta;
        private readonly List<string> _lineas = new List<string>();

        internal Bitacora(string etiqueta) => _etiqueta = etiqueta;

        internal void Linea(string texto)
        {
            // Local time of day only, with no date.
            string f = DateTime.Now.ToString("HH:mm:ss");
            _lineas.Add(f + "  " + texto);
            Log.Info(_etiqueta + " " + texto);
        }

        internal void Fallo(string texto)
        {
            string f = DateTime.Now.ToString("HH:mm:ss");
            _lineas.Add(f + "  [FALLO] " + texto);
            Log.Warn(_etiqueta + " " + texto);
        }

        /// <summary>
        /// Separators go only to the file, not to the general log.
        /// </summary>
        internal void Separador() => _lineas.Add(new string('-', 72));

        internal void Guardar(string ruta)
        {
            try
            {
                string dir = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Overwrites any existing file. On failure only a warning is logged, and the
                // collected lines stay in memory, so Guardar can be called again.
                File.WriteAllLines(ruta, _lineas, new UTF8Encoding(false));
                Log.Info(_etiqueta + " bitacora: " + ruta);
            }
            catch (Exception ex)
            {
                Log.Warn(_etiqueta + ": no se pudo escribir la bitacora — " + ex.Message);
            }
        }
    }
}
