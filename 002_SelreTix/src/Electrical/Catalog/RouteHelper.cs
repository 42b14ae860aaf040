/*
 * Turns circuits into straight wire runs and then reasons about them in plan. Each circuit's nodes
 * are ordered by greedy nearest neighbour, and each hop between them becomes a Run carrying that
 * circuit's id and three conductors. AgruparTramos then uses a SegmentGrid to find nearby runs of
 * the same category, tests them with AreCollinearNear, and merges their circuit sets only when the
 * caller's confirmation callback agrees. IntersectsBox and PrimeraCajaCruzada test runs against
 * zone boxes using only X and Y. There is no shared mutable state; the grid lives only for one
 * grouping call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using App.Text;
using CompletenessCheck;

namespace Electrical.Catalog
{
    /// <summary>
    /// Ordena los nodos de cada circuito, arma sus tramos y agrupa los tramos casi paralelos y cercanos
    /// cuando el usuario lo confirma; también prueba tramos contra zonas.
    /// </summary>
    public static class RouteHelper
    {
        private const string MODULO = "SelreTix";
        private const double EPS = 1e-6;
        public const double CERCANIA_POR_DEFECTO_M = 0.5;

        /// <summary>Indica si el alcance elegido abarca el uso de la carga.</summary>
        public static bool MatchesUseKind(LoadScope tipo, LoadUsage categoria)
        {
            // Ambas accepts every usage. Any LoadScope other than the three tested here matches
            // nothing.
            if (tipo == LoadScope.Ambas) return true;
            if (tipo == LoadScope.Iluminacion && categoria == LoadUsage.Iluminacion) return true;
            return tipo == LoadScope.Tomacorrientes && categoria == LoadUsage.Tomacorrientes;
        }

        /// <summary>
        /// Palabras clave de cada uso, que se comparan con las palabras extraídas del nombre (ver WallPlanner.ExtractWords).
        /// </summary>
        private static readonly Dictionary<LoadUsage, string[]> PalabrasDeUso = new Dictionary<LoadUsage, string[]>
        {
            [LoadUsage.Iluminacion] = new[] {
                StringTable.GetString366(), StringTable.GetString367(), StringTable.GetString368(),
                StringTable.GetString369(), StringTable.GetString370(), StringTable.GetString371(),
                StringTable.GetString372(), StringTable.GetString373(), StringTable.GetString374(),
                StringTable.GetString375(), StringTable.GetString376(), StringTable.GetString377() },
            [LoadUsage.Tomacorrientes] = new[] {
                StringTable.GetString378(), StringTable.GetString379(), StringTable.GetString380(),
                StringTable.GetString381(), StringTable.GetString382(), StringTable.GetString383(),
                StringTable.GetString384(), StringTable.GetString385(), StringTable.GetString386(),
                StringTable.GetString387(), StringTable.GetString388(), StringTable.GetString389(),
                StringTable.GetString390(), StringTable.GetString391(), StringTable.GetString392() },
        };

        /// <summary>Hay un uso afín cuando el texto contiene alguna palabra clave del uso.</summary>
        public static bool MatchesKeywords(string palabrasPreparadas, LoadUsage categoria)
        {
            var tokens = WallPlanner.ExtractWords(palabrasPreparadas);
            // The lookup indexes the dictionary directly, so categoria must be Iluminacion or
            // Tomacorrientes, the only keys present; the indexer throws for any other. A match
            // needs an exact token equal to a keyword, and text that yields no tokens never
            // matches.
            return tokens.Count > 0 && PalabrasDeUso[categoria].Any(tokens.Contains);
        }

        /// <summary>
        /// Ordena los nodos del circuito por vecino más próximo, partiendo de su origen (o del primer nodo si no tiene).
        /// </summary>
        public static List<PanelRef> OrderNodes(Circuit2 circuito)
        {
            var ordenados = new List<PanelRef>();
            if (circuito == null || circuito.Nodos.Count == 0) return ordenados;
            var restantes = new List<PanelRef>(circuito.Nodos);
            var actual = circuito.Origen;
            // When there is an origin it starts the route but is not taken out of the remaining
            // nodes. When there is none, the first listed node is moved out and starts the route
            // instead.
            if (actual != null) ordenados.Add(actual); else { actual = restantes[0]; restantes.RemoveAt(0); ordenados.Add(actual); }
            // Vecino más próximo — la ruta sigue los nodos reales, no el orden de la lista.
            while (restantes.Count > 0)
            {
                int mejor = 0;
                var mejorDist = double.MaxValue;
                for (int i = 0; i < restantes.Count; i++)
                {
                    var d = actual.Position.DistanceTo(restantes[i].Position);
                    // The strict comparison keeps the earliest index on ties. For example,
                    // starting at (0,0) with nodes (5,0), (1,0), (2,0), the route is origin,
                    // (1,0), (2,0), (5,0). Each step scans all remaining nodes, so the cost grows
                    // with the square of the node count.
                    if (d >= mejorDist) continue;
                    mejorDist = d;
                    mejor = i;
                }
                actual = restantes[mejor];
                restantes.RemoveAt(mejor);
                ordenados.Add(actual);
            }
            return ordenados;
        }

        /// <summary>Genera un tramo por cada salto entre nodos consecutivos del circuito, con sus conductores.</summary>
        public static List<Run> BuildSegments(Circuit2 circuito)
        {
            var tramos = new List<Run>();
            var ordenados = OrderNodes(circuito);
            // A null circuit or one with no nodes yields no runs, and so does a single node
            // without an origin. Otherwise n ordered points give at most n-1 runs.
            for (int i = 1; i < ordenados.Count; i++)
            {
                // Consecutive points closer than EPS would produce a zero-length run that
                // AreCollinearNear and the grid cannot use, so the hop is dropped.
                if (ordenados[i - 1].Position.DistanceTo(ordenados[i].Position) < EPS) continue; // nodo duplicado
                tramos.Add(new Run { EndA = ordenados[i - 1].Position, EndB = ordenados[i].Position, Circuitos = new List<long> { circuito.Id }, Categoria = circuito.Categoria, Conductores = CONDUCTORES_POR_CIRCUITO });
            }
            return tramos;
        }

        /// <summary>Conductores que aporta cada circuito a un tramo.</summary>
        public const int CONDUCTORES_POR_CIRCUITO = 3;

        /// <summary>
        /// Agrupa los tramos casi paralelos que están dentro de `distanciaM`: cada grupo toma la unión de
        /// circuitos y su cantidad de conductores, si el usuario confirma la agrupación. Con distancia nula devuelve copias.
        /// </summary>
        public static List<Run> AgruparTramos(IReadOnlyList<Run> tramos, double distanciaM, Func<IReadOnlyList<long>, int, bool> confirmarAgrupacion)
        {
            var grupos = new List<Run>();
            if (tramos == null || tramos.Count == 0) return grupos;
            // A zero or negative distance never merges anything, and the callback is never called.
            // The copies keep callers from sharing Run objects with the input.
            if (distanciaM <= EPS) { grupos.AddRange(tramos.Select(t => t.Clone())); return grupos; }

            // The cell side never drops below 0.25 even for smaller distances. The grid only
            // offers runs of the same category in the same or an adjacent cell, so runs of
            // different categories never merge.
            var indice = new SegmentGrid(tramos, Math.Max(distanciaM, 0.25));
            var usados = new bool[tramos.Count];
            for (int i = 0; i < tramos.Count; i++)
            {
                if (usados[i]) continue;
                // Only Circuitos and Conductores of the clone change later, so every candidate is
                // compared with the seed run's original geometry.
                var grupo = tramos[i].Clone();
                usados[i] = true;
                foreach (int j in indice.NeighborsOf(i))
                {
                    if (usados[j]) continue;
                    if (!AreCollinearNear(grupo, tramos[j], distanciaM)) continue;
                    var circuitos = grupo.Circuitos.Union(tramos[j].Circuitos).ToList();
                    // A run whose circuits are already all in the group is skipped but not marked
                    // used, so it can still seed its own group later.
                    if (circuitos.Count == grupo.Circuitos.Count) continue;      // ya agrupados
                    // Conductors follow the union size: a group {7} joined by {9} becomes {7,9}
                    // with 6, then adding {7,12} gives {7,9,12} with 9.
                    var conductores = circuitos.Count * CONDUCTORES_POR_CIRCUITO;
                    // A declined run stays unused and may join a later group or stand alone, so
                    // the callback can be asked again about overlapping sets.
                    if (!confirmarAgrupacion(circuitos, conductores)) continue; // el usuario dejó esos circuitos separados
                    grupo.Circuitos = circuitos;
                    grupo.Conductores = conductores;
                    usados[j] = true;
                }
                grupos.Add(grupo);
            }
            return grupos;
        }

        /// <summary>Dos tramos son candidatos a agrupar si son casi paralelos y los extremos del segundo están a la distancia pedida del primero.</summary>
        public static bool AreCollinearNear(Run a, Run c, double distanciaM)
        {
            if (a == null || c == null) return false;
            // Zero-length runs are rejected here, which also keeps Unitario from dividing by zero.
            if (a.LargoM < EPS || c.LargoM < EPS) return false;
            var ua = Unitario(a);
            var uc = Unitario(c);
            // The absolute dot product of the unit directions ignores which way each run points.
            // 0.966 lets runs up to about 15° apart pass.
            var paralelo = Math.Abs(ua.X * uc.X + ua.Y * uc.Y);
            if (paralelo < 0.966) return false; // ±15°: un tramo que cruza no es el mismo circuito que el otro
            // Only c's endpoints are measured against a, so the test is not symmetric. For
            // example, a from (0,0) to (10,0) and c from (2,0.3) to (8,0.3) pass at distance 0.5,
            // but swapping the two roles changes which endpoints are measured.
            return DistanciaPuntoTramo(a, c.EndA) <= distanciaM && DistanciaPuntoTramo(a, c.EndB) <= distanciaM;
        }

        /// <summary>
        /// Divides by LargoM. Its only caller reaches it after checking that value against EPS.
        /// </summary>
        private static Point2D Unitario(Run t)
        {
            var l = t.LargoM;
            return new Point2D((t.EndB.X - t.EndA.X) / l, (t.EndB.Y - t.EndA.Y) / l);
        }

        private static double DistanciaPuntoTramo(Run t, Point2D p)
        {
            var dx = t.EndB.X - t.EndA.X;
            var dy = t.EndB.Y - t.EndA.Y;
            var l2 = dx * dx + dy * dy;
            // A degenerate run is treated as the point EndA, so its squared length is never
            // divided by.
            if (l2 < 1e-12) return p.DistanceTo(t.EndA);
            var u = ((p.X - t.EndA.X) * dx + (p.Y - t.EndA.Y) * dy) / l2;
            // Clamping the projection to the segment makes points past either end measure to that
            // end. With a from (0,0) to (10,0) and p at (12,1), u is 1.2 and is clamped to 1,
            // giving √5 ≈ 2.24.
            if (u < 0) u = 0;
            else if (u > 1) u = 1;
            return p.DistanceTo(new Point2D(t.EndA.X + u * dx, t.EndA.Y + u * dy));
        }

        /// <summary>
        /// Prueba segmento-rectángulo en XY: true si un extremo cae dentro de la caja o el tramo cruza alguno de sus cuatro lados.
        /// </summary>
        public static bool IntersectsBox(Run t, BoundingBox caja)
        {
            if (t == null || caja == null) return false;
            var minX = Math.Min(t.EndA.X, t.EndB.X);
            var maxX = Math.Max(t.EndA.X, t.EndB.X);
            var minY = Math.Min(t.EndA.Y, t.EndB.Y);
            var maxY = Math.Max(t.EndA.Y, t.EndB.Y);
            // Comparing the run's extent with the box rejects most distant zones before any cross
            // products.
            if (maxX < caja.MinX || minX > caja.MaxX) return false;
            if (maxY < caja.MinY || minY > caja.MaxY) return false;
            // An endpoint inside the box counts even when the run never crosses an edge, which
            // covers runs that lie wholly inside.
            if (caja.Contains(t.EndA) || caja.Contains(t.EndB)) return true;
            var esquinas = new[] { (new Point2D(caja.MinX, caja.MinY), new Point2D(caja.MaxX, caja.MinY)),
                                   (new Point2D(caja.MaxX, caja.MinY), new Point2D(caja.MaxX, caja.MaxY)),
                                   (new Point2D(caja.MaxX, caja.MaxY), new Point2D(caja.MinX, caja.MaxY)),
                                   (new Point2D(caja.MinX, caja.MaxY), new Point2D(caja.MinX, caja.MinY)) };
            foreach (var (c1, c2) in esquinas)
                if (SegmentosIntersectan(t.EndA, t.EndB, c1, c2)) return true;
            return false;
        }

        /// <summary>Intersección clásica segmento-segmento: signos del producto cruz de cada uno respecto al otro.</summary>
        private static bool SegmentosIntersectan(Point2D p1, Point2D p2, Point2D p3, Point2D p4)
        {
            var d1 = Cruz(p3, p4, p1);
            var d2 = Cruz(p3, p4, p2);
            var d3 = Cruz(p1, p2, p3);
            var d4 = Cruz(p1, p2, p4);
            // Only strict sign changes count, so touching an endpoint or lying collinear with an
            // edge returns false here. A run resting exactly on a box edge is caught only if one
            // of its endpoints satisfies caja.Contains.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            return false;
        }

        /// <summary>
        /// The z component of (b−a)×(c−a) is positive when c lies left of the line from a to b,
        /// negative when right, and zero when collinear.
        /// </summary>
        private static double Cruz(Point2D a, Point2D b, Point2D c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// <summary>Nombre de la primera zona que el tramo cruza.</summary>
        public static string PrimeraCajaCruzada(Run t, IReadOnlyList<Zone> obstaculos)
        {
            if (t == null || obstaculos == null) return StringTable.GetString56();
            // Zones are checked in list order, so the first crossed zone in the list is reported
            // even if others are crossed too. A null run or list, or no crossing, returns the same
            // StringTable value used as the default elsewhere.
            foreach (var o in obstaculos) if (IntersectsBox(t, o.Caja)) return o.Nombre;
            return StringTable.GetString56();
        }
    }

    /// <summary>
    /// Grilla de celdas por categoría que indexa los tramos para encontrar vecinos cercanos.
    /// </summary>
    public sealed class SegmentGrid
    {
        private readonly IReadOnlyList<Run> _tramos;
        private readonly double _lado;
        /// <summary>
        /// Keys include the category, so runs of different categories never share a cell.
        /// </summary>
        private readonly Dictionary<(int cx, int cy, int cat), List<int>> _celdas = new Dictionary<(int cx, int cy, int cat), List<int>>();

        /// <summary>
        /// The grid keeps the list reference and stores indices into it, so the list must not
        /// change while the grid is in use.
        /// </summary>
        public SegmentGrid(IReadOnlyList<Run> tramos, double distancia)
        {
            _tramos = tramos;
            // The 0.01 floor keeps cell indices finite. AgruparTramos always passes at least 0.25.
            _lado = Math.Max(distancia, 0.01);
            for (int i = 0; i < tramos.Count; i++)
                foreach (var celda in CeldasDeTramo(tramos[i]))
                {
                    if (!_celdas.TryGetValue(celda, out var lista)) _celdas[celda] = lista = new List<int>();
                    lista.Add(i);
                }
        }

        /// <summary>Índices, sin repetir, de los tramos en las celdas del tramo dado y sus ocho vecinas.</summary>
        public IEnumerable<int> NeighborsOf(int indice)
        {
            var vistos = new HashSet<int>();
            foreach (var celda in CeldasDeTramo(_tramos[indice]))
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (!_celdas.TryGetValue((celda.cx + dx, celda.cy + dy, celda.cat), out var lista)) continue;
                        foreach (var c in lista)
                        {
                            // The HashSet drops indices already yielded from another cell, and the
                            // queried run itself is skipped. Results are produced lazily, one per
                            // enumeration step.
                            if (c == indice || !vistos.Add(c)) continue;
                            yield return c;
                        }
                    }
        }

        private IEnumerable<(int cx, int cy, int cat)> CeldasDeTramo(Run t)
        {
            // The run is sampled at pasos+1 evenly spaced points including both ends, so samples
            // are never more than one cell side apart. For example, a 1.2 m run with a 0.5 m side
            // gives pasos 3 and samples every 0.4 m.
            int pasos = Math.Max(1, (int)Math.Ceiling(t.LargoM / _lado));
            int cat = (int)t.Categoria;
            var vistas = new HashSet<(int, int, int)>();
            for (int s = 0; s <= pasos; s++)
            {
                var u = (double)s / pasos;
                var x = t.EndA.X + (t.EndB.X - t.EndA.X) * u;
                var y = t.EndA.Y + (t.EndB.Y - t.EndA.Y) * u;
                // Math.Floor rather than a cast keeps negative coordinates in the correct cell, so
                // -0.1 maps to cell -1, not 0.
                var celda = ((int)Math.Floor(x / _lado), (int)Math.Floor(y / _lado), cat);
                if (!vistas.Add(celda)) continue;
                yield return celda;
            }
        }
    }
}
