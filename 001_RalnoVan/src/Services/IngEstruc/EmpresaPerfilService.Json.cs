/*
 * The file side of EmpresaPerfilService: Leer reads one JSON file into its shape (null when the
 * file is missing or unreadable) and Escribir writes one, creating the folder first.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RalnoVan.Services.IngEstruc
{
    public static partial class EmpresaPerfilService
    {
        private static T Leer<T>(string ruta) where T : class
        {
            try
            {
                if (!File.Exists(ruta)) return null;
                return JsonSerializer.Deserialize<T>(File.ReadAllText(ruta));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Escribir<T>(string ruta, T datos)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllText(ruta, JsonSerializer.Serialize(datos, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
