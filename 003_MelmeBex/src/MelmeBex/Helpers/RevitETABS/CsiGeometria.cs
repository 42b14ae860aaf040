/*
 * Turns Revit level lists into ETABS stories with interstory heights, builds repeatable names for
 * objects and sections, compares bars and outlines given as coordinate arrays, and condenses
 * analysis results into per-element values, colours and a summary. CsiPisos.Desde depends on
 * CsiNombres.Sanear to make story names valid before it makes them unique. CsiGeometria treats
 * every point as an array whose first three entries are x, y, z. CsiResultados reads result rows
 * and writes a new AnalysisSummary. No state is shared, so the helpers can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Helpers.RevitETABS
{
    /// <summary>
    /// Niveles (Stories) desde los niveles del Revit: se ordenan por cota, se descartan cotas repetidas
    /// y cada nivel guarda su altura de entrepiso con un nombre saneado y único.
    /// </summary>
    public readonly struct CsiPisos
    {
        public double Base { get; }                 // cota absoluta del nivel base, m
        public string[] Nombres { get; }            // de abajo hacia arriba, ya saneados y sin repetir
        public double[] Alturas { get; }            // alturas de entrepiso, m

        public CsiPisos(double baseM, string[] nombres, double[] alturas)
        {
            Base = baseM;
            Nombres = nombres;
            Alturas = alturas;
        }

        /// <summary>
        /// Pairs names with elevations only up to the shorter list and sorts by elevation. The
        /// lowest level becomes Base and gets no entry, and each later level stores its height
        /// above the previous kept level. For elevations 0, 3, 3.0005 and 6, Base is 0, the 3.0005
        /// level is dropped, and Alturas is {3, 3}, with Nombres[i] naming the story whose top is
        /// level i.
        /// </summary>
        public static CsiPisos Desde(IReadOnlyList<string> nombres, IReadOnlyList<double> elevacionesM)
        {
            int n = Math.Min(nombres?.Count ?? 0, elevacionesM?.Count ?? 0);
            if (n < 2) return new CsiPisos(0, Array.Empty<string>(), Array.Empty<double>());

            var pisos = Enumerable.Range(0, n)
                .Select(i => (nombre: nombres[i], elev: elevacionesM[i]))
                .OrderBy(p => p.elev).ToList();

            // Nombres saneados y distintos: dos niveles pueden llamarse igual tras sanear.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outNom = new List<string>();
            var outAlt = new List<double>();
            double bas = pisos[0].elev;
            double prev = bas;

            // The base name is reserved even though it is not output, so no story can reuse it.
            usados.Add(CsiNombres.Sanear(pisos[0].nombre));

            for (int i = 1; i < pisos.Count; i++)
            {
                double h = pisos[i].elev - prev;
                // A skipped level does not move prev, so the next height is measured from the last
                // kept level.
                if (h < ToleranciaM) continue;                // cota repetida

                string nombre = CsiNombres.Sanear(pisos[i].nombre);
                string prueba = nombre;
                // Names are compared ignoring case, so "Nivel" followed by "NIVEL" gives
                // "NIVEL_2", or "NIVEL_3" if that is taken too. The suffix is added after
                // sanitising, so the result can be longer than 48 characters.
                for (int k = 2; !usados.Add(prueba); k++) prueba = nombre + "_" + k.ToString(CultureInfo.InvariantCulture);
                outNom.Add(prueba);
                outAlt.Add(h);
                prev = pisos[i].elev;
            }

            return new CsiPisos(bas, outNom.ToArray(), outAlt.ToArray());
        }

        /// <summary>
        /// Levels less than 1 mm apart count as one elevation.
        /// </summary>
        public const double ToleranciaM = 0.001;
    }

    /// <summary>Cómo se nombra cada objeto en ETABS.</summary>
    public static class CsiNombres
    {
        private const int Largo = 48;

        /// <summary>
        /// Nombre estable del objeto a partir del Id de Revit: "R" delante del Id evita que el nombre
        /// arranque por cifra.
        /// </summary>
        public static string Objeto(long idRevit) => "R" + idRevit.ToString(CultureInfo.InvariantCulture);

        /// <summary>Inversa de <see cref="Objeto"/>: 0 si el nombre no fue puesto por nosotros.</summary>
        public static long IdRevit(string nombre)
            => !string.IsNullOrEmpty(nombre) && nombre.Length >= 2 && char.ToUpperInvariant(nombre[0]) == 'R'
               && long.TryParse(nombre.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out long id) ? id : 0L;

        /// <summary>
        /// Deja letras, cifras, '-', '_' y '.'; lo demás pasa a '_', se juntan los '_' repetidos, se
        /// recortan los de los extremos y se limita el largo. Un nombre vacío queda como "Default".
        /// </summary>
        public static string Sanear(string nombre)
        {
            // Null, empty and whitespace-only names all become "Default".
            if (string.IsNullOrWhiteSpace(nombre)) return "Default";

            var s = new System.Text.StringBuilder(nombre.Length);
            // IsLetterOrDigit accepts any Unicode letter, so accented letters are kept.
            foreach (char c in nombre.Trim())
                s.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');

            // Example: "  Nivel  +3.50 (A) " becomes "Nivel___3.50__A_", then "Nivel_3.50_A_",
            // then "Nivel_3.50_A".
            string r = Regex.Replace(s.ToString(), "_{2,}", "_").Trim('_');
            // Input made only of symbols, such as "***", collapses to nothing and falls back to
            // "Default".
            if (r.Length == 0) return "Default";
            // Cutting at 48 characters happens after trimming, so a cut name can end in '_'.
            return r.Length > Largo ? r.Substring(0, Largo) : r;
        }

        /// <summary>
        /// Nombre de la sección rectangular por sus medidas en cm: la misma sección se nombra siempre igual.
        /// </summary>
        public static string SeccionRectangular(double anchoM, double peralteM)
            => "RC" + Cm(anchoM) + "x" + Cm(peralteM);

        /// <summary>
        /// A 0.15 m slab becomes "Losa15cm", so slabs of equal rounded thickness share one section.
        /// </summary>
        public static string SeccionArea(bool muro, double espesorM)
            => (muro ? "Muro" : "Losa") + Cm(espesorM) + "cm";

        /// <summary>
        /// ¿El nombre del tipo es un perfil metálico de catálogo? (W14X90, HSS6X6X1/4, L100X100X10, IPE200…)
        /// </summary>
        public static bool EsPerfilAcero(string tipo)
        {
            if (string.IsNullOrWhiteSpace(tipo)) return false;
            // Spaces are removed and letters upper-cased before matching, so "w14 x 90" is checked
            // as "W14X90".
            string s = tipo.ToUpperInvariant().Replace(" ", string.Empty);
            // American-style names need digits, an optional decimal, then X and a digit. The
            // European families below need only digits, so "HEB300" matches.
            return Regex.IsMatch(s, @"^(W|HSS|HP|WT|MC|C|L|S|M|PIPE|TS)\d+(\.\d+)?X\d")
                || Regex.IsMatch(s, @"^(IPE|IPN|UPN|UPE|HE[ABM]?|UB|UC)\d+");
        }

        /// <summary>
        /// Uses the same normalisation as EsPerfilAcero, so a name that passed that check comes out
        /// as it was matched. A null tipo throws here.
        /// </summary>
        public static string PerfilAcero(string tipo) => tipo.ToUpperInvariant().Replace(" ", string.Empty);

        /// <summary>
        /// Rounds metres to whole centimetres, with halves rounded away from zero: 0.125 m gives
        /// "13". SeccionRectangular(0.3, 0.6) gives "RC30x60", and sizes that round alike share a
        /// name.
        /// </summary>
        private static string Cm(double m) => ((int)Math.Round(m * 100.0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Geometría pura: comparar barras y contornos, áreas y limpieza de polígonos.
    /// </summary>
    public static class CsiGeometria
    {
        /// <summary>
        /// The default comparison tolerance is 1 cm per coordinate.
        /// </summary>
        public const double ToleranciaM = 0.01;

        /// <summary>
        /// ¿Las dos barras ocupan el mismo sitio, en cualquier sentido?
        /// </summary>
        public static bool MismaBarra(double[] a1, double[] a2, double[] b1, double[] b2, double tol = ToleranciaM)
            => (Igual(a1, b1, tol) && Igual(a2, b2, tol)) || (Igual(a1, b2, tol) && Igual(a2, b1, tol));

        /// <summary>
        /// Only the first three coordinates are compared, each on its own axis, so the tolerance
        /// zone is a box. A null or short array never matches, which also makes MismaBarra false.
        /// </summary>
        public static bool Igual(double[] a, double[] b, double tol = ToleranciaM)
            => a != null && b != null && a.Length >= 3 && b.Length >= 3
               && Math.Abs(a[0] - b[0]) <= tol && Math.Abs(a[1] - b[1]) <= tol && Math.Abs(a[2] - b[2]) <= tol;

        /// <summary>
        /// ¿Los dos contornos son el mismo, aunque empiecen por otro vértice?
        /// </summary>
        public static bool MismoContorno(IReadOnlyList<double[]> a, IReadOnlyList<double[]> b, double tol = ToleranciaM)
        {
            // Outlines must have equal, non-zero vertex counts.
            if (a == null || b == null || a.Count != b.Count || a.Count == 0) return false;

            // El mismo recorrido puede ir en sentido contrario.
            for (int off = 0; off < b.Count; off++)
            {
                // Each offset checks b in both directions at once: read forwards, and read
                // backwards from the same start.
                bool igual = true;
                bool igualInv = true;
                for (int i = 0; i < a.Count; i++)
                {
                    if (igual && !Igual(a[i], b[(off + i) % b.Count], tol)) igual = false;
                    // In C#, % can return a negative number, so count is added before a second
                    // modulo. With 4 vertices, off 1 and i 3, the index is (-2 + 4) % 4 = 2.
                    if (igualInv && !Igual(a[i], b[((off - i) % b.Count + b.Count) % b.Count], tol)) igualInv = false;
                    // Leaves the inner loop once neither direction can match; the worst case costs
                    // count² comparisons.
                    if (!igual && !igualInv) break;
                }
                if (igual || igualInv) return true;
            }
            return false;
        }

        /// <summary>
        /// Shoelace formula on x and y only, so it gives the plan area. The absolute value makes
        /// orientation irrelevant. For (0,0), (2,0), (2,1), (0,1) the sum is 4, so the area is 2.
        /// </summary>
        public static double AreaPoligono(IReadOnlyList<double[]> puntos)
        {
            if (puntos == null || puntos.Count < 3) return 0;
            double s = 0;
            for (int i = 0; i < puntos.Count; i++)
            {
                var a = puntos[i];
                var b = puntos[(i + 1) % puntos.Count];
                s += a[0] * b[1] - b[0] * a[1];
            }
            return Math.Abs(s) * 0.5;
        }

        /// <summary>Quita repetidos consecutivos (incluido cerrar a mano con el primero) y vértices en línea.</summary>
        public static List<double[]> Simplificar(IReadOnlyList<double[]> puntos, double tol = 0.001)
        {
            var limpios = new List<double[]>();
            // Each point is compared with the last kept point (1 mm by default), so runs of
            // near-equal points collapse to the first one.
            foreach (var p in puntos)
                if (limpios.Count == 0 || !Igual(limpios[limpios.Count - 1], p, tol)) limpios.Add(p);

            // Drops a repeated closing point, so the outline is stored open.
            if (limpios.Count > 1 && Igual(limpios[0], limpios[limpios.Count - 1], tol)) limpios.RemoveAt(limpios.Count - 1);

            bool cambio = true;
            // Each pass removes at most one collinear vertex and then starts again, until none is
            // found or only three vertices remain. For (0,0), (1,0), (2,0), (2,2), (0,2), the
            // point (1,0) is removed.
            while (cambio && limpios.Count > 3)
            {
                cambio = false;
                for (int i = 0; i < limpios.Count; i++)
                {
                    var a = limpios[(i - 1 + limpios.Count) % limpios.Count];
                    var b = limpios[i];
                    var c = limpios[(i + 1) % limpios.Count];
                    if (Alineados(a, b, c, tol)) { limpios.RemoveAt(i); cambio = true; break; }
                }
            }
            return limpios;
        }

        private static bool Alineados(double[] a, double[] b, double[] c, double tol)
        {
            // Distancia de b a la recta ac.
            double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
            double vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
            // |u×v| / |v| is the distance from b to the line ac.
            double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
            double len = Math.Sqrt(vx * vx + vy * vy + vz * vz);
            // If a and c are closer than tol, b counts as collinear and is removed.
            if (len < tol) return true;
            // For a=(0,0,0), b=(1,0.0005,0), c=(2,0,0), the distance is 0.001/2 = 0.0005, below
            // 0.001, so b goes.
            return Math.Sqrt(cx * cx + cy * cy + cz * cz) / len < tol;
        }
    }

    public static class CsiResultados
    {
        /// <summary>
        /// Matches "dead", "muert", "peso" or "self" anywhere in the name, or exactly "cm", "d",
        /// "pp" or "sw", ignoring case.
        /// </summary>
        private static readonly Regex CasoMuerto = new Regex("(dead|muert|^cm$|^d$|^pp$|^sw$|peso|self)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Paleta azul → cian → verde → amarillo → rojo; gris si el rango es nulo.
        /// </summary>
        public static (byte R, byte G, byte B) Escala(double valor, double min, double max)
        {
            // A zero range would divide by zero, so grey is returned.
            if (Math.Abs(max - min) < 1e-10) return (128, 128, 128);
            // Values outside the range are clamped to the end colours.
            double t = Math.Max(0, Math.Min(1, (valor - min) / (max - min)));
            if (t < 0.25) return (0, (byte)(255 * t / 0.25), 255);
            // t = 0.375 gives 127.5 for blue, which the cast truncates, so the colour is
            // (0,255,127). t = 0.5 gives pure green.
            if (t < 0.50) return (0, 255, (byte)(255 * (1 - (t - 0.25) / 0.25)));
            if (t < 0.75) return ((byte)(255 * (t - 0.50) / 0.25), 255, 0);
            return (255, (byte)(255 * (1 - (t - 0.75) / 0.25)), 0);
        }

        /// <summary>Valor de la componente pedida, con su signo.</summary>
        public static double Componente(MemberForceResult f, ForceComponent c) => c switch
        {
            ForceComponent.Axial => f.AxialPKN,
            ForceComponent.ShearV2 => f.ShearV2KN,
            ForceComponent.ShearV3 => f.ShearV3KN,
            ForceComponent.Torsion => f.TorsionKNm,
            ForceComponent.MomentM2 => f.MomentM2KNm,
            ForceComponent.MomentM3 => f.MomentM3KNm,
            _ => 0
        };

        /// <summary>Valor de mayor magnitud por elemento (puede haber varias filas con el mismo Id).</summary>
        public static Dictionary<long, double> PorElemento(IEnumerable<MemberForceResult> fuerzas, ForceComponent c)
            => fuerzas.Where(f => f.RevitElementId != 0)
                      .GroupBy(f => f.RevitElementId)
                      .ToDictionary(g => g.Key, g => g.Select(f => Componente(f, c)).OrderByDescending(Math.Abs).First());

        public static AnalysisSummary Resumen(AnalysisResultSet r)
        {
            var s = new AnalysisSummary
            {
                StoryCount = r.StoryForces.Select(f => f.StoryName).Distinct().Count(),
                FrameCount = r.MemberForces.Select(f => f.FrameLabel).Distinct().Count(),
            };
            if (r.StoryDrifts.Count > 0)
            {
                // Picks the drift with the largest magnitude but keeps its sign.
                var d = r.StoryDrifts.OrderByDescending(x => Math.Abs(x.DriftRatio)).First();
                s.MaxDriftRatio = d.DriftRatio;
                s.MaxDriftStory = d.StoryName;
            }
            if (r.BaseReactions.Count > 0)
            {
                // Horizontal resultant per row, taken over every case, combinations included.
                s.MaxBaseShearKN = r.BaseReactions.Max(b => Math.Sqrt(b.FxKN * b.FxKN + b.FyKN * b.FyKN));

                // El peso sale de los casos de peso propio / carga muerta que no son combinaciones. Si no
                // se reconoce ninguno, queda el máximo de la reacción vertical entre todos los casos.
                var combos = new HashSet<string>(r.LoadCases.Where(l => l.IsCombination).Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
                // A case missing from LoadCases counts as independent.
                var indep = r.BaseReactions.Where(b => !combos.Contains(b.LoadCase)).ToList();
                var caso = indep.Where(b => CasoMuerto.IsMatch(b.LoadCase.Trim())).ToList();
                var peso = caso.Count > 0 ? caso : indep;
                // Sum of |Fz| over the dead-load cases (largest row per case), or else the largest
                // |Fz| among the chosen rows. If every reaction belongs to a combination, the list
                // is empty and the weight is 0.
                s.TotalWeightKN = caso.Count > 0
                    ? caso.GroupBy(b => b.LoadCase.Trim(), StringComparer.OrdinalIgnoreCase).Sum(g => g.Max(b => Math.Abs(b.FzKN)))
                    : peso.Select(b => Math.Abs(b.FzKN)).DefaultIfEmpty(0).Max();
            }
            if (r.MemberForces.Count > 0)
            {
                s.MaxAxialKN = r.MemberForces.Max(f => Math.Abs(f.AxialPKN));
                // The larger of the two bending moments, compared by magnitude.
                s.MaxMomentKNm = r.MemberForces.Max(f => Math.Max(Math.Abs(f.MomentM2KNm), Math.Abs(f.MomentM3KNm)));
            }
            return s;
        }
    }
}
