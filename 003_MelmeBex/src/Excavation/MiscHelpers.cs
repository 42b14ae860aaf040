/*
 * Small text, path and colour helpers used by MaterialConverter when it turns Revit materials into
 * render materials: name clean-up, glass detection, the default grey test, 0..1 colours to bytes,
 * and the path variants tried when a texture file is looked up. The element exporter also takes
 * its display texts (family, type and name joined once each) and level names from here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Excavation
{
    public static class MiscHelpers
    {
        /// <summary>Propiedades de color difuso de los esquemas de apariencia conocidos, en orden de preferencia.</summary>
        public static readonly string[] PropiedadesDifusas =
        {
            "generic_diffuse", "ceramic_color", "concrete_color", "glazing_transmittance_color", "hardwood_tint_color",
            "masonrycmu_color", "metal_color", "metallicpaint_base_color", "mirror_tintcolor", "plasticvinyl_color",
            "solidglass_transmittance_custom_color", "stone_color", "wallpaint_color", "water_tint_color", "opaque_albedo",
        };

        private static readonly string[] PalabrasVidrio = { "glass", "glazing", "vidrio", "cristal", "window" };

        // Maps that carry no colour: bump, relief, cutout, reflection and similar channels.
        private static readonly string[] CanalesSinColor = { "bump", "relief", "pattern", "cutout", "reflect", "refraction", "normal", "displacement", "glossiness", "roughness" };

        public static string NormalizeWhitespace(string texto) =>
            string.IsNullOrEmpty(texto) ? string.Empty : Regex.Replace(texto.Trim(), @"\s+", " ");

        /// <summary>True when the text names glass (a known glazing keyword).</summary>
        public static bool MatchesKnownKeyword(string texto) =>
            !string.IsNullOrEmpty(texto) && PalabrasVidrio.Any(k => texto.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>True for the grey (0.5, 0.5, 0.5) an asset carries when no colour was set.</summary>
        public static bool IsDefaultGray(double r, double g, double b) =>
            Math.Abs(r - 0.5) < 0.01 && Math.Abs(g - 0.5) < 0.01 && Math.Abs(b - 0.5) < 0.01;

        /// <summary>
        /// Whether a connected property may supply colour or texture: true unless its name is
        /// one of the channels that carry no colour.
        /// </summary>
        public static bool IsExcludedCategory(string nombre) =>
            !string.IsNullOrEmpty(nombre) && !CanalesSinColor.Any(c => nombre.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>RGB in 0..1 and a transparency in 0..1 to RGBA bytes (alpha 255 is opaque).</summary>
        public static byte[] ToByteColor(double r, double g, double b, double transparencia) =>
            new[] { Byte(r), Byte(g), Byte(b), Byte(1.0 - transparencia) };

        private static byte Byte(double v) => (byte)Math.Round(Math.Max(0.0, Math.Min(1.0, v)) * 255.0);

        public static double MetersToInches(double metros) => metros / 0.0254;

        public static string NormalizePath(string ruta) =>
            (ruta ?? string.Empty).Trim().Trim('"').Replace('/', '\\');

        public static string GetFileNameSegment(string ruta)
        {
            var i = ruta.LastIndexOfAny(new[] { '\\', '/' });
            return i >= 0 ? ruta.Substring(i + 1) : ruta;
        }

        /// <summary>Each '|'-separated path as given, then under every root, whole and as a bare file name.</summary>
        public static IEnumerable<string> ExpandPathVariants(string rutas, IEnumerable<string> raices)
        {
            foreach (var parte in (rutas ?? string.Empty).Split('|'))
            {
                var ruta = NormalizePath(parte);
                if (ruta.Length == 0) continue;
                var local = ruta.Replace('\\', Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(local)) yield return local;
                var nombre = GetFileNameSegment(ruta);
                foreach (var raiz in raices)
                {
                    if (!Path.IsPathRooted(local)) yield return Path.Combine(raiz, local);
                    yield return Path.Combine(raiz, nombre);
                }
            }
        }

        public static string SanitizeFileName(string nombre)
        {
            var invalidos = Path.GetInvalidFileNameChars();
            return new string((nombre ?? string.Empty).Select(c => invalidos.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>The non-empty texts, cleaned, each once (ignoring case), joined by " - ".</summary>
        public static string JoinDistinctTexts(params string[] textos)
        {
            var vistos = new List<string>();
            foreach (var t in textos)
            {
                var limpio = NormalizeWhitespace(t ?? string.Empty);
                if (limpio.Length > 0 && !vistos.Contains(limpio, StringComparer.OrdinalIgnoreCase)) vistos.Add(limpio);
            }
            return string.Join(" - ", vistos);
        }

        /// <summary>
        /// Levels by rising elevation, one per elevation: a level less than 0.01 ft above the one
        /// kept before it is dropped.
        /// </summary>
        public static List<LevelInfo> SelectRepresentativeLevels(List<LevelInfo> niveles)
        {
            var resultado = new List<LevelInfo>();
            foreach (var n in niveles.OrderBy(n => n.CotaPies))
                if (resultado.Count == 0 || n.CotaPies - resultado[resultado.Count - 1].CotaPies >= 0.01)
                    resultado.Add(n);
            return resultado;
        }

        /// <summary>
        /// The element's own level name when it has one; else the highest level at or below its base
        /// (within the tolerance); else the lowest level; null when there are no levels.
        /// </summary>
        public static string ResolveLevelName(string nombre, double cotaPies, List<LevelInfo> niveles, double tolerancia)
        {
            if (!string.IsNullOrWhiteSpace(nombre)) return nombre;
            if (niveles == null || niveles.Count == 0) return null;
            var debajo = niveles.Where(n => n.CotaPies <= cotaPies + tolerancia).OrderBy(n => n.CotaPies).LastOrDefault();
            return (debajo ?? niveles.OrderBy(n => n.CotaPies).First()).Nombre;
        }
    }
}
