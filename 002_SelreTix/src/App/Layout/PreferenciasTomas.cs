/*
 * Keeps, per room kind, the outlet height and family type the user chose to keep as the default,
 * in a small JSON file beside the window states, and names room kinds and heights for the outlet
 * window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using SelreTix.Localization;

namespace App.Layout
{
    /// <summary>Altura y tipo de toma preferidos para un tipo de ambiente.</summary>
    public sealed class PreferenciaTomas
    {
        public double AlturaM { get; set; }
        public long TipoId { get; set; }
    }

    /// <summary>Preferencias de tomacorrientes guardadas por tipo de ambiente.</summary>
    public static class PreferenciasTomas
    {
        /// <summary>Archivo de las preferencias; se puede cambiar (por ejemplo en pruebas).</summary>
        public static string Archivo { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelreTix", "preferencias_tomas.json");

        /// <summary>La preferencia guardada del tipo de ambiente; null si no hay o el archivo no se lee.</summary>
        public static PreferenciaTomas Leer(RoomKind tipo)
            => Todas().TryGetValue(tipo.ToString(), out PreferenciaTomas p) ? p : null;

        /// <summary>Guarda la altura y el tipo para el tipo de ambiente, conservando los demás.</summary>
        public static void Guardar(RoomKind tipo, double alturaM, long tipoId)
        {
            Dictionary<string, PreferenciaTomas> todas = Todas();
            todas[tipo.ToString()] = new PreferenciaTomas { AlturaM = alturaM, TipoId = tipoId };
            Directory.CreateDirectory(Path.GetDirectoryName(Archivo));
            File.WriteAllText(Archivo, JsonSerializer.Serialize(todas));
        }

        /// <summary>Nombre del tipo de ambiente para mostrar.</summary>
        public static string Nombre(RoomKind tipo) => Lang.Get("Tom_Tipo" + tipo);

        /// <summary>Altura en metros con dos decimales.</summary>
        public static string Altura(double alturaM) => alturaM.ToString("0.00", CultureInfo.CurrentCulture);

        private static Dictionary<string, PreferenciaTomas> Todas()
        {
            try
            {
                if (File.Exists(Archivo))
                    return JsonSerializer.Deserialize<Dictionary<string, PreferenciaTomas>>(File.ReadAllText(Archivo)) ?? new Dictionary<string, PreferenciaTomas>();
            }
            catch (Exception)
            {
            }
            return new Dictionary<string, PreferenciaTomas>();
        }
    }
}
