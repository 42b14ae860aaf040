/*
 * Static, stateless drawing rules with no Revit types, so they can be called in any order. They
 * cover a crop margin and a paper-to-model conversion from a view scale, the choice of a detail
 * scale from a size, cleaning and recognizing copy names, grouping parallel directions, packing
 * rectangles in centered rows, deriving a sheet name from view names, and a 0–100 quality score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalnoVan.VelteTec.Logica
{
    public static class ReglasVelteTec
    {
        /// <summary>
        /// Feet per meter, equal to 1 / 0.3048.
        /// </summary>
        public const double PiesPorMetro = 3.280839895013123;

        /// <summary>
        /// The margin is 1% of the scale denominator, in meters, clamped to 0.10–2.0. For example,
        /// 1:50 gives 0.5, 1:5 gives 0.05 and is raised to 0.10, and 1:500 gives 5 and is cut to
        /// 2.0. A non-positive scale is treated as 100, giving 1.0.
        /// </summary>
        public static double MargenRecorteM(int escala)
        {
            if (escala <= 0) escala = 100;
            double margen = 0.010 * escala;
            return Math.Max(0.10, Math.Min(2.0, margen));
        }

        /// <summary>
        /// Converts a paper length in millimeters to model meters. For example, 5 mm at 1:100 gives
        /// 0.005 × 100 = 0.5 m.
        /// </summary>
        public static double PapelAModeloM(double milimetros, int escala)
        {
            if (escala <= 0) escala = 100;
            return milimetros / 1000.0 * escala;
        }

        /// <summary>
        /// Picks a finer scale for a smaller longest side, then caps it at the source scale so a
        /// detail is never coarser than its origin. For example, 3 m gives 25, and with a source
        /// scale of 20 the result is 20. A source scale of zero or less applies no cap.
        /// </summary>
        public static int EscalaDetalle(double ladoMayorM, int escalaOrigen)
        {
            int s;
            if (ladoMayorM <= 0.75) s = 10;
            else if (ladoMayorM <= 1.5) s = 20;
            else if (ladoMayorM <= 4.0) s = 25;
            else if (ladoMayorM <= 10.0) s = 50;
            else s = 100;
            if (escalaOrigen > 0 && s > escalaOrigen) s = escalaOrigen;
            return s;
        }

        public static string LimpiarNombre(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return string.Empty;
            // Trims the name and then collapses any run of two or more whitespace characters,
            // including tabs and newlines, into one space.
            return Regex.Replace(nombre.Trim(), @"\s{2,}", " ");
        }

        /// <summary>
        /// Matches, ignoring case, either a leading "copia de"/"copy of"/"kopie von"/"copie de" or
        /// a trailing copy word with optional digits. For example, "Planta copia 2" and "Copy of
        /// Nivel 1" both match.
        /// </summary>
        private static readonly Regex Copia = new Regex(
            @"(^(copia de|copy of|kopie von|copie de)\b)|(\b(copia|copy|kopie|copie)\s*\d*$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool EsNombreDeCopia(string nombre)
        {
            return !string.IsNullOrWhiteSpace(nombre) && Copia.IsMatch(nombre.Trim());
        }

        /// <summary>
        /// Returns groups of input indices whose directions are parallel, in either sense, within
        /// the tolerance. Zero-length vectors are skipped, so their indices appear in no group.
        /// </summary>
        public static List<List<int>> AgruparParalelas(IList<(double X, double Y)> direcciones, double toleranciaGrados = 0.5)
        {
            var grupos = new List<List<int>>();
            var angulos = new List<double>();
            if (direcciones == null) return grupos;

            for (int i = 0; i < direcciones.Count; i++)
            {
                double dx = direcciones[i].X, dy = direcciones[i].Y;
                if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12) continue;
                double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                // Folds the angle into [0,180), so opposite vectors share one value. For example,
                // -45° becomes 135°.
                ang = ((ang % 180.0) + 180.0) % 180.0;
                int g = -1;
                for (int k = 0; k < angulos.Count; k++)
                {
                    double d = Math.Abs(angulos[k] - ang);
                    // Handles the wraparound at 0°/180°. For example, 179.8° and 0.1° differ by
                    // 179.7, which becomes 0.3 and falls within 0.5.
                    if (d > 90.0) d = 180.0 - d;
                    // Each angle is compared only with the first angle of each group, so small
                    // drift cannot chain a group wider than the tolerance.
                    if (d <= toleranciaGrados) { g = k; break; }
                }
                if (g < 0) { angulos.Add(ang); grupos.Add(new List<int> { i }); }
                else grupos[g].Add(i);
            }
            return grupos;
        }

        /// <summary>
        /// Shelf packing: pieces are sorted by height, tallest first with ties by index, and filled
        /// into rows left to right. A new row starts when the next piece would exceed the usable
        /// width. The method returns piece centers in the original index order.
        /// </summary>
        public static (double, double)[] Empaquetar(
            IList<(double Ancho, double Alto)> piezas, double anchoUtil, double altoUtil, double separacion, out bool cabe)
        {
            cabe = true;
            int n = piezas?.Count ?? 0;
            var pos = new (double, double)[n];
            if (n == 0) return pos;
            anchoUtil = Math.Max(anchoUtil, 1e-6);

            var orden = Enumerable.Range(0, n).OrderByDescending(i => piezas[i].Alto).ThenBy(i => i).ToList();
            var filas = new List<List<int>>();
            var anchosFila = new List<double>();
            var altosFila = new List<double>();
            foreach (int i in orden)
            {
                double w = piezas[i].Ancho, h = piezas[i].Alto;
                int f = filas.Count - 1;
                // The first piece of a row is placed without a width check, so a piece wider than
                // anchoUtil still gets its own row and makes cabe false.
                if (f < 0 || anchosFila[f] + separacion + w > anchoUtil + 1e-9)
                {
                    filas.Add(new List<int> { i });
                    anchosFila.Add(w);
                    altosFila.Add(h);
                }
                else
                {
                    filas[f].Add(i);
                    anchosFila[f] += separacion + w;
                    altosFila[f] = Math.Max(altosFila[f], h);
                }
            }

            double altoTotal = altosFila.Sum() + separacion * (filas.Count - 1);
            // Positions are returned even when cabe is false.
            if (altoTotal > altoUtil + 1e-9 || anchosFila.Max() > anchoUtil + 1e-9) cabe = false;

            // Centers the block of rows vertically. When the block overflows, it starts at 0
            // rather than at a negative value.
            double y = Math.Max(0, (altoUtil - altoTotal) / 2.0);
            for (int f = 0; f < filas.Count; f++)
            {
                double x = Math.Max(0, (anchoUtil - anchosFila[f]) / 2.0);
                foreach (int i in filas[f])
                {
                    // For pieces (2,1) and (3,1) with width 10, height 5 and gap 1, one row of
                    // width 6 results. Starting at y=2 and x=2, the centers are (3,2.5) and
                    // (6.5,2.5).
                    pos[i] = (x + piezas[i].Ancho / 2.0, y + altosFila[f] / 2.0);
                    x += piezas[i].Ancho + separacion;
                }
                y += altosFila[f] + separacion;
            }
            return pos;
        }
        /// <summary>
        /// Computes a case-insensitive common prefix that keeps the first name's casing. A null
        /// entry counts as empty and empties the prefix. For example, "Planta Baja - Norte" and
        /// "PLANTA BAJA - Sur" give "Planta Baja - ", which the trims reduce to "Planta Baja".
        /// </summary>
        public static string PrefijoComun(IList<string> nombres)
        {
            if (nombres == null || nombres.Count == 0) return string.Empty;
            string prefijo = nombres[0] ?? string.Empty;
            foreach (var otro in nombres.Skip(1))
            {
                string o = otro ?? string.Empty;
                int i = 0;
                while (i < prefijo.Length && i < o.Length && char.ToUpperInvariant(prefijo[i]) == char.ToUpperInvariant(o[i])) i++;
                prefijo = prefijo.Substring(0, i);
                if (prefijo.Length == 0) break;
            }
            return prefijo.Trim().TrimEnd('-', '_', '.', ',', ':', '(', '/').Trim();
        }

        public static string NombreDeLamina(IList<string> vistas, string porDefecto)
        {
            if (vistas == null || vistas.Count == 0) return porDefecto;
            if (vistas.Count == 1) return string.IsNullOrWhiteSpace(vistas[0]) ? porDefecto : vistas[0].Trim();
            string pref = PrefijoComun(vistas);
            // A prefix shorter than 4 characters falls back to the first view's name.
            if (pref.Length >= 4) return pref;
            return string.IsNullOrWhiteSpace(vistas[0]) ? porDefecto : vistas[0].Trim();
        }
        /// <summary>
        /// Square roots make each extra issue of a kind weigh less than the one before, and
        /// negative counts count as zero. For example, 1 critical and 4 medium give 12 + 10 = 22,
        /// so the score is 78. The result is clamped to 0–100.
        /// </summary>
        public static int Puntuacion(int criticas, int medias, int bajas)
        {
            double pen = 12.0 * Math.Sqrt(Math.Max(0, criticas))
                       + 5.0 * Math.Sqrt(Math.Max(0, medias))
                       + 1.5 * Math.Sqrt(Math.Max(0, bajas));
            int nota = (int)Math.Round(100.0 - pen);
            return Math.Max(0, Math.Min(100, nota));
        }
    }
}
