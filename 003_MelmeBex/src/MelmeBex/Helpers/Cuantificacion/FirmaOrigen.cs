/*
 * Classifies the signature of a drawn piece into its origin key (AMARRE, LADRILLO_MURO,
 * ACOPLADOR, ALIGERANTE, TERRENO, CIELO_PLAFON, PERFIL_MURO, PATRON_MURO, LIVESYNC), the keys
 * OrigenEvvilin.Medir measures. Earthwork and LiveSync shapes are known by the application id
 * their writers stamp (EarthworkShapes, LiveSyncService); other pieces by a family, shape or
 * application-data name that begins with the origin key. It also reads the earthwork volume
 * that EarthworkShapes.BuildDataId writes into a shape's application data.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;

namespace MelmeBex.Helpers.Cuantificacion
{
    public static class FirmaOrigen
    {
        /// <summary>Orígenes que OrigenEvvilin sabe medir.</summary>
        private static readonly string[] Cuantificables =
        {
            "AMARRE", "LADRILLO_MURO", "ACOPLADOR", "ALIGERANTE", "TERRENO",
            "CIELO_PLAFON", "PERFIL_MURO", "PATRON_MURO", "LIVESYNC"
        };

        /// <summary>Origen de la pieza, o null si no es una pieza del Dibujar.</summary>
        public static string? Clasificar(FirmaElemento firma)
        {
            if (firma == null) return null;
            if (firma.EsFormaDirecta)
            {
                // The earthwork and LiveSync writers stamp their shapes with their own application id.
                if (!string.IsNullOrEmpty(firma.Aplicacion) && firma.Aplicacion == StringTable.DecodedString164()) return "TERRENO";
                if (!string.IsNullOrEmpty(firma.Aplicacion) && firma.Aplicacion == StringTable.ResourceString2219()) return "LIVESYNC";
                return PorNombre(firma.DatoAplicacion) ?? PorNombre(firma.Nombre);
            }
            if (firma.EsEjemplarDeFamilia) return PorNombre(firma.Familia);
            return null;
        }

        /// <summary>¿El origen es uno de los que se miden?</summary>
        public static bool EsCuantificable(string origen) =>
            !string.IsNullOrEmpty(origen) && Cuantificables.Contains(origen, StringComparer.Ordinal);

        /// <summary>
        /// Longitud (m) y peso (kg) de un amarre guardados en su dato de aplicación como
        /// "...L=longitud;P=peso"; sin valor lo que no esté.
        /// </summary>
        public static (double? longitudM, double? pesoKg) DatosAmarre(string? datoAplicacion)
        {
            if (string.IsNullOrEmpty(datoAplicacion)) return (null, null);
            return (Numero(datoAplicacion!, "L"), Numero(datoAplicacion!, "P"));
        }

        /// <summary>
        /// Volumen (m³) de una forma de movimiento de tierras, leído del dato que escribe
        /// EarthworkShapes.BuildDataId (categoría, volumen y simulación entre sus separadores).
        /// </summary>
        public static double? VolumenTierrasM3(string? datoAplicacion)
        {
            if (string.IsNullOrEmpty(datoAplicacion)) return null;
            string antes = StringTable.GetCachedString1200(), despues = StringTable.GetCachedString1202();
            int i = datoAplicacion!.IndexOf(antes, StringComparison.Ordinal);
            if (i < 0) return null;
            i += antes.Length;
            int j = datoAplicacion.IndexOf(despues, i, StringComparison.Ordinal);
            string volumen = j < 0 ? datoAplicacion.Substring(i) : datoAplicacion.Substring(i, j - i);
            return double.TryParse(volumen, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
        }

        /// <summary>Nombre sin el id numérico final que le agregan sus creadores ("Terreno_123" → "Terreno").</summary>
        public static string SinIdFinal(string? nombre) =>
            Regex.Replace(nombre ?? string.Empty, @"[\s_\-#]*\d+$", string.Empty).Trim();

        private static string? PorNombre(string? nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            string n = nombre!.Trim().ToUpperInvariant().Replace(' ', '_');
            return Cuantificables.FirstOrDefault(k => n.StartsWith(k, StringComparison.Ordinal));
        }

        private static double? Numero(string texto, string clave)
        {
            var m = Regex.Match(texto, @"(?:^|[;|])" + clave + @"=([-+0-9.eE]+)");
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
        }
    }
}
