/*
 * Works out a column section without touching Revit. Parameter names are matched against word
 * lists to find the size parameters, and plan profiles in feet are tested for being a centred,
 * axis-aligned rectangle or a centred circle. SinAlineados cleans the profile first so that the
 * rectangle test can demand exactly four corners. Comparisons use a 1 mm tolerance, except
 * parameter value matching, which allows 1 cm.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.ColumnPlacer
{
    /// <summary>
    /// Lenguaje de medidas de la sección de una columna: vocabulario de los nombres de
    /// parámetro y detección de la forma a partir del croquis.
    ///
    /// No toca Revit. Sumar una familia nueva es ampliar las pistas.
    /// </summary>
    public static class SeccionesColumna
    {
        /// <summary>
        /// Vocabulario conocido de los parámetros de tamaño de una columna de concreto.
        /// Añadir una familia es añadir sus nombres aquí, sin tocar el resto.
        /// </summary>
        private static readonly string[] Radio =
        {
            "r", "radio", "radius", "rayon"
        };
        private static readonly string[] Diametro =
        {
            "d", "diámetro", "diametro", "diameter", "diamètre", "durchmesser", "ø"
        };
        private static readonly string[] Ancho =
        {
            "b", "ancho", "anchura", "width", "largeur", "breite", "base"
        };

        /// <summary>
        /// Tolerancia de comparación, en pies: 1 mm.
        /// </summary>
        private const double TolFt = 1.0 / 304.8;

        /// <summary>
        /// Parámetro escribible de radio o diámetro de una familia circular. Una familia
        /// que también tenga una anchura escribible no se considera circular.
        ///
        /// Devuelve el parámetro y si es un diámetro (true) o un radio (false).
        /// </summary>
        public static (string nombre, bool esDiametro)? ParametroCircular(IReadOnlyList<ColumnSizeParameter> parametros)
        {
            // Read-only parameters are ignored throughout, because only writable ones can resize
            // the family.
            List<ColumnSizeParameter> escribibles = parametros.Where(p => !p.IsReadOnly).ToList();
            // Una familia que también tenga una anchura real escribible no es circular.
            if (escribibles.Any(p => Coincide(p.Name, Ancho))) return null;
            // A diameter parameter takes priority over a radius when a family has both.
            ColumnSizeParameter d = escribibles.FirstOrDefault(p => Coincide(p.Name, Diametro));
            if (d != null) return (d.Name, true);
            ColumnSizeParameter r = escribibles.FirstOrDefault(p => Coincide(p.Name, Radio));
            return r != null ? (r.Name, false) : ((string nombre, bool esDiametro)?)null;
        }

        /// <summary>
        /// Nombre del parámetro escribible cuyo valor actual coincida con la medida,
        /// salvo el excluido; gana el más cercano, con una tolerancia de 1 cm.
        /// </summary>
        public static string? ParametroQueMide(IReadOnlyList<ColumnSizeParameter> parametros, double medidaFt, string excluir)
        {
            // The limit 10/304.8 ft is 1 cm. Example: for a size of 0.5 ft with writable values
            // 0.49 and 0.52, both lie within about 0.0328 ft, and the parameter holding 0.49 wins
            // as the closer one.
            return parametros
                .Where(p => !p.IsReadOnly && !string.Equals(p.Name, excluir, StringComparison.OrdinalIgnoreCase))
                .Where(p => Math.Abs(p.ValueFt - medidaFt) <= 10.0 / 304.8)
                .OrderBy(p => Math.Abs(p.ValueFt - medidaFt))
                .Select(p => p.Name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Reconoce un rectángulo centrado y alineado con los ejes. Devuelve su ancho y alto.
        ///
        /// Exige exactamente cuatro vértices tras descartar los alineados.
        /// </summary>
        public static bool EsRectanguloCentrado(IReadOnlyList<Pt2> perfil, out double ancho, out double alto)
        {
            ancho = alto = 0;
            // Collinear and repeated vertices are removed first, so a rectangle drawn with extra
            // points on its sides still has four corners.
            List<Pt2> p = SinAlineados(perfil);
            if (p.Count != 4) return false;

            for (int i = 0; i < 4; i++)
            {
                Pt2 d = p[(i + 1) % 4] - p[i];
                // Each side must be horizontal or vertical to within 1 mm; a rotated or slanted
                // side fails.
                if (Math.Abs(d.X) > TolFt && Math.Abs(d.Y) > TolFt) return false;
            }
            double minX = p.Min(q => q.X), maxX = p.Max(q => q.X);
            double minY = p.Min(q => q.Y), maxY = p.Max(q => q.Y);
            // minX + maxX near zero means the centre lies within 1 mm of the origin. Example:
            // corners (±0.25, ±0.35) give ancho 0.5 and alto 0.7.
            if (Math.Abs(minX + maxX) > 2 * TolFt) return false;
            if (Math.Abs(minY + maxY) > 2 * TolFt) return false;
            ancho = maxX - minX;
            alto  = maxY - minY;
            return true;
        }

        /// <summary>
        /// Reconoce un perfil circular centrado y devuelve su radio. Exige al menos ocho
        /// vértices y admite un 2 % de desviación.
        /// </summary>
        public static bool EsCirculoCentrado(IReadOnlyList<Pt2> perfil, out double radio)
        {
            // With fewer than eight vertices the radius is set to 0, which fails the r > TolFt
            // check, so the out value is 0 whenever the result is false for that reason.
            radio = perfil.Count < 8 ? 0 : perfil.Average(p => p.Length);
            double r = radio;
            // The allowed deviation is the larger of 1 mm and 2 % of the radius: for r = 1 ft that
            // is 0.02 ft; for very small circles the 1 mm floor applies.
            return r > TolFt && perfil.All(p => Math.Abs(p.Length - r) <= Math.Max(TolFt, r * 0.02));
        }

        /// <summary>
        /// Descarta los vértices repetidos o colineales con sus vecinos: no definen
        /// geometría y rompen la detección de la forma.
        /// </summary>
        public static List<Pt2> SinAlineados(IReadOnlyList<Pt2> perfil)
        {
            // It works on a copy, so the caller's list is not changed.
            var p = perfil.ToList();
            for (int i = 0; i < p.Count; )
            {
                // It never goes below three vertices, so a triangle or degenerate input comes back
                // with at least three points when it started with that many.
                if (p.Count <= 3) break;
                Pt2 a = p[(i - 1 + p.Count) % p.Count], b = p[i], c = p[(i + 1) % p.Count];
                Pt2 linea = c - a;
                bool colineal =
                    (a.DistanceTo(b) < TolFt) ||
                    (linea.Length > TolFt && Math.Abs(linea.Cross(b - a)) / linea.Length < 0.5 * TolFt && (b - a).Dot(linea) > 0 && (c - b).Dot(linea) > 0);
                // After a removal the scan restarts from the first vertex, because removing b
                // changes the neighbours of the vertices already checked.
                if (colineal) { p.RemoveAt(i); i = 0; continue; }
                i++;
            }
            return p;
        }

        private static readonly string[] Peralte =
        {
            "h", "alto", "altura", "peralte", "profundidad", "depth", "height", "hauteur", "höhe", "tiefe"
        };

        /// <summary>
        /// Parámetros escribibles de ancho y peralte de una familia rectangular, ordenados por su
        /// medida actual: el largo primero. Falta el que no se reconoce.
        /// </summary>
        public static (string? largo, string? corto) ParametrosRectangulares(IReadOnlyList<ColumnSizeParameter> parametros)
        {
            List<ColumnSizeParameter> escribibles = parametros.Where(p => !p.IsReadOnly).ToList();
            ColumnSizeParameter? b = escribibles.FirstOrDefault(p => Coincide(p.Name, Ancho));
            ColumnSizeParameter? h = escribibles.FirstOrDefault(p => Coincide(p.Name, Peralte));
            if (b == null || h == null) return (h?.Name, b?.Name);
            return h.ValueFt >= b.ValueFt ? (h.Name, b.Name) : (b.Name, h.Name);
        }

        private static bool Coincide(string nombre, string[] pistas)
        {
            string n = nombre.Trim().ToLowerInvariant();
            // A hint matches the whole trimmed, lower-cased name or its first word before a space
            // or underscore: "Radio_ext" matches "radio", while "Bx" does not match "b".
            return pistas.Any(h => n == h || n.StartsWith(h + " ", StringComparison.Ordinal) || n.StartsWith(h + "_", StringComparison.Ordinal));
        }
    }
}
