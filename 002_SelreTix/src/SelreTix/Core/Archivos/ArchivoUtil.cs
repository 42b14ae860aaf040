/*
 * File-name helper for the export windows: a model title made safe to use as a file name.
 */
using System.IO;
using System.Linq;

namespace SelreTix.Core.Archivos
{
    public static class ArchivoUtil
    {
        /// <summary>Cambia por "_" cada carácter que no vale en un nombre de archivo; vacío da "Modelo".</summary>
        public static string NombreSeguro(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return "Modelo";
            char[] malos = Path.GetInvalidFileNameChars();
            return new string(nombre.Trim().Select(c => malos.Contains(c) ? '_' : c).ToArray());
        }
    }
}
