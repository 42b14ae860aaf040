/*
 * Computes receiver-point layouts as static functions over a LayoutPlan, keeping nothing between
 * calls. BuildLayout spreads an even grid over the working box, measures spacing and how many
 * points fit, moves grid points off obstacles with a ring search, and flags points closer than the
 * minimum. Ceiling choice and host results are then matched to the points by index. Manual edits
 * change Puntos in place and set Editado, after which RefreshStates recomputes states and spacing.
 * BuildDistanceEdges derives the spacing dimensions from the current positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Electrical.Catalog
{
    /// <summary>
    /// Motor de cálculo de puntos receptores: rejilla de reparto, separación libre,
    /// máximo que cabe, esquive de obstáculos, anfitrión y edición manual, como
    /// funciones puras con estado en un <see cref="LayoutPlan"/>. Sin estado: nada de campos estáticos.
    /// </summary>
    public static partial class LayoutSolver
    {
        /// <summary>Caja del contorno recortada por el margen en cada lado; null si no queda área.</summary>
        private static BoundingBox AreaDe(Footprint contorno, double margenM)
        {
            var area = new BoundingBox { MinX = contorno.MinX + margenM, MinY = contorno.MinY + margenM, MaxX = contorno.MaxX - margenM, MaxY = contorno.MaxY - margenM };
            return area.Ancho > 0 && area.Alto > 0 ? area : null;
        }

        /// <summary>Índice del primer techo cuyo contorno contiene el punto; -1 si ninguno.</summary>
        public static int FindRoomAt(IReadOnlyList<Room2> techos, Point2D punto)
        {
            if (techos == null) return -1;
            for (int i = 0; i < techos.Count; i++)
                if (techos[i] != null && techos[i].ContainsPoint(punto)) return i;
            return -1;
        }

        private const string MODULO = "SelreTix";

        private const int CELDAS_LADO = 140;
        /// <summary>
        /// Ring step of the obstacle search; ColocacionValida gives up at once when its reach is
        /// not above it.
        /// </summary>
        private const double PASO_ESQUIVE_M = 0.05;
        /// <summary>
        /// Tolerance for flat areas and coincident points; distance checks use a separate 1e-4 m
        /// tolerance.
        /// </summary>
        private const double EPS = 1e-6;

        // ---- histograma acumulado de celdas libres ----

        /// <summary>Busca con el histograma acumulado el mayor rectángulo de celdas a True.</summary>
        private static bool MejorRectangulo(bool[,] libre, int filas, int columnas, out int filaIni, out int filaFin, out int colIni, out int colFin)
        {
            long mejorArea;
            int[] alturas, inicios, pilaAlturas;

            // All bounds stay 0 and the result is false when no cell is True.
            filaIni = filaFin = colIni = colFin = 0;
            mejorArea = 0L;
            // alturas[col] counts the unbroken True cells ending at the current row, turning each
            // row into a histogram; the extra stack slot serves the sentinel.
            alturas = new int[columnas];
            inicios = new int[columnas + 1];
            pilaAlturas = new int[columnas + 1];
            for (int fila = 0; fila < filas; fila++)
            {
                int tope;

                for (int col = 0; col < columnas; col++)
                    alturas[col] = libre[fila, col] ? alturas[col] + 1 : 0;

                tope = 0;
                // At x == columnas the height reads as 0, which closes every bar still on the
                // stack at the end of the row.
                for (int x = 0; x <= columnas; x++)
                {
                    int altura = (x < columnas ? alturas[x] : 0);
                    int inicio = x;

                    // The stack holds rising heights; a lower bar closes each taller one, whose
                    // rectangle spans from its start to x - 1. With heights [2,2,1], at x = 2 the
                    // height-2 bar started at 0 closes with area 2 × 2 = 4, giving columns 0..1
                    // and rows fila - 1..fila.
                    while (tope > 0 && pilaAlturas[tope - 1] > altura)
                    {
                        tope--;
                        // The lower bar inherits the start of each taller bar it pops, because it
                        // extends left beneath them.
                        inicio = inicios[tope];
                        // long keeps the product clear of int overflow; strict > keeps the first
                        // of equal areas.
                        long area = (long)pilaAlturas[tope] * (long)(x - inicio);
                        if (area > mejorArea)
                        {
                            mejorArea = area;
                            filaFin = fila;
                            filaIni = fila - pilaAlturas[tope] + 1;
                            colIni = inicio;
                            colFin = x - 1;
                        }
                    }
                    // An equal height is not pushed again, so its earlier start stays; height 0 is
                    // never pushed.
                    if (altura > 0 && (tope == 0 || pilaAlturas[tope - 1] < altura))
                    {
                        inicios[tope] = inicio;
                        pilaAlturas[tope] = altura;
                        tope++;
                    }
                }
            }
            return mejorArea > 0L;
        }

        // ---- rejilla uniforme ----

        /// <summary>
        /// Genera los <paramref name="pedidos"/> puntos de una rejilla casi uniforme dentro
        /// de <paramref name="area"/> (filas × columnas, con los sobrantes repartidos en las primeras filas).
        /// Devuelve también filas × columnas.
        /// </summary>
        public static List<Point2D> ComputeGridPoints(BoundingBox area, int pedidos, out int filas, out int columnas)
        {
            List<Point2D> puntos;
            double ancho;
            double alto;
            double minX;
            double minY;
            bool apaisado;
            int porFila, sobrantes;

            // An empty list and 0 × 0 are returned for a null area or a count of 0 or less.
            filas = columnas = 0;
            puntos = new List<Point2D>();
            if (area == null || !(pedidos > 0))
                return puntos;

            ancho = area.Ancho;
            alto = area.Alto;
            minX = area.MinX;
            minY = area.MinY;
            // A square area counts as landscape.
            apaisado = ancho >= alto;
            if (pedidos == 1)
            {
                filas = columnas = 1;
                puntos.Add(area.Centro);
                return puntos;
            }
            // Two points sit at the quarter marks of the longer side on its centre line; in a 4 ×
            // 2 m area from (0,0) they land at (1,1) and (3,1).
            if (pedidos == 2)
            {
                filas = (apaisado ? 1 : 2);
                columnas = (apaisado ? 2 : 1);
                if (apaisado)
                {
                    puntos.Add(new Point2D(minX + ancho * 0.25, minY + alto * 0.5));
                    puntos.Add(new Point2D(minX + ancho * 0.75, minY + alto * 0.5));
                }
                else
                {
                    puntos.Add(new Point2D(minX + ancho * 0.5, minY + alto * 0.25));
                    puntos.Add(new Point2D(minX + ancho * 0.5, minY + alto * 0.75));
                }
                return puntos;
            }
            if (pedidos == 3)
            {
                filas = (apaisado ? 2 : 3);
                columnas = (apaisado ? 2 : 1);
                if (apaisado)
                {
                    // Two points at the lower quarter marks and one centred on the upper quarter
                    // line.
                    puntos.Add(new Point2D(minX + ancho * 0.25, minY + alto * 0.25));
                    puntos.Add(new Point2D(minX + ancho * 0.75, minY + alto * 0.25));
                    puntos.Add(new Point2D(minX + ancho * 0.5, minY + alto * 0.75));
                }
                else
                {
                    puntos.Add(new Point2D(minX + ancho * 0.25, minY + alto * 0.25));
                    puntos.Add(new Point2D(minX + ancho * 0.25, minY + alto * 0.75));
                    puntos.Add(new Point2D(minX + ancho * 0.75, minY + alto * 0.5));
                }
                return puntos;
            }
            // From four points on, the row and column counts come from RejillaPreferida; filas is
            // at least 1, so the divisions below are safe.
            RejillaPreferida(ancho, alto, pedidos, out filas, out columnas);
            // Leftover points go one each to the first rows, those nearest MinY: 7 points over 3
            // rows gives 3, 2, 2.
            porFila = pedidos / filas;
            sobrantes = pedidos % filas;
            for (int fila = 0; fila < filas; fila++)
            {
                int enFila = porFila + (fila < sobrantes ? 1 : 0);
                double y;

                if (!(enFila > 0)) continue;

                // Rows sit at cell centres, (2k + 1)/(2n) of the height: 3 rows over 3 m give y =
                // 0.5, 1.5, 2.5 from MinY.
                y = minY + alto * (2.0 * fila + 1.0) / (2.0 * filas);
                for (int col = 0; col < enFila; col++)
                {
                    // Each row is centred on its own count, so a shorter row spreads its points
                    // wider.
                    double x = minX + ancho * (2.0 * col + 1.0) / (2.0 * enFila);
                    puntos.Add(new Point2D(x, y));
                }
            }
            return puntos;
        }

        /// <summary>
        /// Tries every column count from 1 to pedidos with just enough rows, keeping the lowest
        /// cost |ln(cell width / cell height)| + 0.35 × empty slots. For 6 × 3 m and 4 points, 2 ×
        /// 2 scores ln 2 ≈ 0.69, 3 columns score 0.29 + 0.70 = 0.99, and 4 columns tie at 0.69 but
        /// lose because an equal cost never replaces an earlier one.
        /// </summary>
        private static void RejillaPreferida(double ancho, double alto, int pedidos, out int filas, out int columnas)
        {
            // Fallback when every candidate has a cell side of EPS or less: one row holding every
            // point.
            filas = 1;
            columnas = pedidos;
            double mejorCoste = double.MaxValue;
            int cols = 1;
            while (cols <= pedidos)
            {
                int fils = (int)Math.Ceiling((double)pedidos / cols);
                double celdaAncho = ancho / cols;
                double celdaAlto = alto / fils;

                if (celdaAncho > EPS && celdaAlto > EPS)
                {
                    double desproporcion = Math.Abs(Math.Log(celdaAncho / celdaAlto));
                    double coste = desproporcion + 0.35 * (fils * cols - pedidos);
                    if (coste < mejorCoste - 1e-9)
                    {
                        mejorCoste = coste;
                        filas = fils;
                        columnas = cols;
                    }
                }
                cols++;
            }
        }

        // ---- separación libre y máximo de recursos en un área ----

        /// <summary>Separación mínima entre cualquier par de puntos (metros); double.MaxValue si hay menos de dos.</summary>
        public static double MinPairDistance(IReadOnlyList<Point2D> puntos)
        {
            double minima, distancia;

            if (puntos == null || puntos.Count < 2)
                return double.MaxValue;

            minima = double.MaxValue;
            // Checks each pair once, n(n - 1)/2 distances, so cost grows with the square of the
            // count.
            for (int i = 0; i < puntos.Count; i++)
                for (int j = i + 1; j < puntos.Count; j++)
                {
                    distancia = puntos[i].DistanceTo(puntos[j]);
                    if (distancia < minima) minima = distancia;
                }
            return minima;
        }

        /// <summary>Máximo número de recursos que caben en el área con la distancia mínima entre piezas.</summary>
        public static int CountFittingPoints(BoundingBox area, double distanciaMinM, int pedidos)
        {
            List<Point2D> rejilla;

            if (area == null || !(pedidos > 0))
            {
                return 0;
            }

            // Walks down from the requested count and returns the first grid whose closest pair
            // reaches the minimum, allowing 0.1 mm. One point yields double.MaxValue and always
            // passes, so 0 comes back only for a null area or no request. Obstacles play no part,
            // and each step builds a grid and checks all pairs.
            for (int n = pedidos; n >= 1; n--)
            {
                rejilla = ComputeGridPoints(area, n, out _, out _);
                if (rejilla.Count == 0)
                {
                    continue;
                }
                if (MinPairDistance(rejilla) >= distanciaMinM - 1e-4) return n;
            }
            return 0;
        }

        // ---- estado de los puntos y detección de obstáculos ----

        /// <summary>
        /// Calcula todo el estado del cálculo (coincidencia rejilla-obstáculo con reubicación
        /// inteligente, máximo que cabe y separación libre) para un contorno, un nº de pedidos,
        /// obstáculos y techos dados. Puro: no toca la API de Revit.
        /// </summary>
        public static LayoutPlan BuildLayout(Footprint contorno, IReadOnlyList<Zone> obstaculos, int pedidas, double distanciaMinM, double margenM, IReadOnlyList<Room2> techos = null)
        {
            // Obstacles and ceilings go into new lists, so plan edits never touch the caller's
            // lists; a negative count becomes 0.
            var plan = new LayoutPlan
            {
                Contorno = contorno,
                Pedidas = Math.Max(0, pedidas),
                Obstaculos = (obstaculos ?? Array.Empty<Zone>()).ToList(),
                Techos = (techos ?? Array.Empty<Room2>()).ToList()
            };

            if (contorno == null)
            {
                plan.SinArea = true;
                return plan;
            }

            BoundingBox area = AreaDe(contorno, margenM);
            plan.AreaTrabajo = area;
            // A null or flat working box ends the calculation with SinArea and no points.
            if (area == null || area.Ancho <= EPS || area.Alto <= EPS)
            {
                plan.SinArea = true;
                return plan;
            }

            // Zero requested points is not SinArea, but Valido is still false because nothing is
            // placeable.
            if (plan.Pedidas == 0)
                return plan;

            List<Point2D> rejilla = ComputeGridPoints(area, plan.Pedidas, out int filas, out int columnas);
            plan.Filas = filas;
            plan.Columnas = columnas;

            // Spacing and the minimum-distance flag first come from the raw grid, before any point
            // moves; a single point gives 0 m and is never flagged.
            double separacion = MinPairDistance(rejilla);
            plan.SeparacionM = (separacion == double.MaxValue ? 0.0 : separacion);
            plan.Caben = CountFittingPoints(area, distanciaMinM, plan.Pedidas);
            plan.DistanciaIncumplida = distanciaMinM > 0.0 && separacion < distanciaMinM - 0.0001;

            // Reach for displaced points: half the shorter side for a lone point, otherwise 60% of
            // the grid spacing capped at 1 m, so 1.2 m spacing gives 0.72 m and 3 m gives 1 m.
            double radio = (separacion == double.MaxValue ? Math.Min(area.Ancho, area.Alto) / 2.0 : Math.Min(0.6 * separacion, 1.0));
            var colocados = new List<Point2D>();
            foreach (Point2D punto in rejilla)
            {
                var colocacion = new Placement { Position = punto, Malla = punto };

                // Only a grid point inside an obstacle box is searched; if no free spot lies
                // within reach it becomes Bloqueada at its grid position, while Malla always keeps
                // the grid point.
                if (ObstaculoEn(plan.Obstaculos, punto))
                {
                    if (ColocacionValida(area, plan.Obstaculos, punto, radio, out Point2D alternativa))
                    {
                        colocacion.Position = alternativa;
                        colocacion.Estado = PlacementState.Desplazada;
                    }
                    else
                    {
                        colocacion.Estado = PlacementState.Bloqueada;
                    }
                }
                // colocados collects final positions of placeable points, displaced ones at their
                // new spot.
                if (colocacion.SeColoca)
                    colocados.Add(colocacion.Position);
                plan.Puntos.Add(colocacion);
            }

            if (distanciaMinM > 0.0)
            {
                foreach (Placement actual in plan.Puntos)
                {
                    if (!actual.SeColoca) continue;
                    // Any other placeable point nearer than the minimum less 0.1 mm marks this one
                    // MuyJunta.
                    bool demasiadoCerca = plan.Puntos.Any(otro => !ReferenceEquals(otro, actual) && otro.SeColoca && otro.Position.DistanceTo(actual.Position) < distanciaMinM - 0.0001);
                    if (demasiadoCerca) actual.Estado = PlacementState.MuyJunta;
                }
            }
            // Spacing and the flag are then taken from the placed positions, which include
            // displacements; with fewer than two placed points the grid values stay.
            double sep2 = MinPairDistance(colocados);
            if (sep2 != double.MaxValue)
            {
                plan.SeparacionM = sep2;
                plan.DistanciaIncumplida = distanciaMinM > 0.0 && sep2 < distanciaMinM - 0.0001;
            }
            return plan;
        }

        /// <summary>Índice del techo más bajo que cubre la posición (o -1 si no hay ninguno).</summary>
        public static int TechoMasBajoEn(IReadOnlyList<Room2> techos, Point2D posicion)
        {
            if (techos == null) return -1;

            int indice = -1;
            double alturaMin = double.MaxValue;

            // Keeps the lowest AlturaM among ceilings containing the point; strict < lets the
            // first of equal heights win, and -1 means none covers it.
            for (int f = 0; f < techos.Count; f++)
            {
                if (!techos[f].ContainsPoint(posicion)) continue;
                if (techos[f].AlturaM >= alturaMin) continue;
                alturaMin = techos[f].AlturaM;
                indice = f;
            }
            return indice;
        }

        /// <summary>Sugiere un techo por defecto (el más bajo que cubre el punto) para cada punto del cálculo.</summary>
        public static List<int> GetRoofIndices(LayoutPlan prev)
        {
            // One index per point in Puntos order, so it needs reading again after points are
            // added or removed.
            return prev == null ? new List<int>() : prev.Puntos.Select(p => TechoMasBajoEn(prev.Techos, p.Position)).ToList();
        }

        // ---- resolución del anfitrión ----

        /// <summary>Fija el resultado de la resolución del anfitrión: los puntos no bloqueados sin anfitrión (o sin dato) quedan sin anfitrión.</summary>
        public static void ApplyHostFlags(LayoutPlan plan, IReadOnlyList<bool> conAnfitrion)
        {
            if (plan == null || conAnfitrion == null) return;
            // Set once both inputs exist, even when the lists are empty.
            plan.NecesitaAnfitrion = true;
            // Flags pair with points by index: 5 points with [true, false, true] make point 1 and
            // points 3 and 4 SinAnfitrion unless they are Bloqueada.
            int limite = Math.Min(plan.Puntos.Count, conAnfitrion.Count);

            for (int n = 0; n < limite; n++)
            {
                Placement punto = plan.Puntos[n];
                if (punto.Estado == PlacementState.Bloqueada) continue;
                // A true flag leaves the state as it is; this method never clears SinAnfitrion.
                if (!conAnfitrion[n]) punto.Estado = PlacementState.SinAnfitrion;
            }
            // Points without a flag count as having no host; flags past the point count are
            // ignored.
            for (int n = conAnfitrion.Count; n < plan.Puntos.Count; n++)
            {
                Placement punto = plan.Puntos[n];
                if (punto.Estado == PlacementState.Bloqueada) continue;
                punto.Estado = PlacementState.SinAnfitrion;
            }
        }

        /// <summary>
        /// Edita a mano: mueve el punto <paramref name="indice"/> a <paramref name="posicion"/>
        /// siempre que caiga dentro del contorno. Devuelve false si queda fuera o el índice no existe.
        /// </summary>
        public static bool MovePoint(LayoutPlan plan, int indice, Point2D posicion)
        {
            if (plan == null || indice < 0 || indice >= plan.Puntos.Count) return false;

            Footprint contorno = plan.Contorno;
            // With no contour any position is accepted; states are not refreshed here, and Malla
            // keeps the grid point.
            if (contorno != null && !contorno.ContainsPoint(posicion)) return false;

            Placement punto = plan.Puntos[indice];
            punto.Position = posicion;
            // Manual makes RefreshStates drop an earlier automatic Desplazada state for this
            // point.
            punto.Manual = true;
            plan.Editado = true;
            return true;
        }

        /// <summary>Añade un punto nuevo a mano en <paramref name="posicion"/> (copia del punto <paramref name="indice"/>). Devuelve el índice del nuevo punto o -1.</summary>
        public static int DuplicatePoint(LayoutPlan plan, int indice, Point2D posicion)
        {
            if (plan == null || indice < 0 || indice >= plan.Puntos.Count) return -1;

            Footprint contorno = plan.Contorno;
            if (contorno != null && !contorno.ContainsPoint(posicion)) return -1;

            // Starts from the source point's Clone; fields not overridden below come from that
            // Clone.
            Placement copia = plan.Puntos[indice].Clone();
            copia.Position = posicion;
            // The copy's grid point is its own position, so it has no separate grid origin.
            copia.Malla = posicion;
            copia.Estado = PlacementState.Enposicion;
            copia.Manual = true;
            plan.Puntos.Add(copia);
            plan.Editado = true;
            // New points always go to the end, so existing indices stay valid.
            return plan.Puntos.Count - 1;
        }

        /// <summary>Borra un punto de la asignación. Devuelve true si existía.</summary>
        public static bool RemovePoint(LayoutPlan plan, int indice)
        {
            if (plan == null || indice < 0 || indice >= plan.Puntos.Count) return false;

            // Later points shift down one index, so host flags, roof indices and distance edges
            // built earlier no longer line up.
            plan.Puntos.RemoveAt(indice);
            plan.Editado = true;
            return true;
        }

        /// <summary>Cambia el tipo (id) de un punto y marca el cálculo como editado.</summary>
        public static bool SetPointType(LayoutPlan plan, int indice, long tipoId)
        {
            if (plan == null || indice < 0 || indice >= plan.Puntos.Count) return false;

            // Any tipoId is stored as given; positions and states are unchanged.
            plan.Puntos[indice].TipoId = tipoId;
            plan.Editado = true;
            return true;
        }

        /// <summary>
        /// Reaplica la detección de choques contra obstáculos tras editar el plano a mano:
        /// quien cae sobre un obstáculo queda bloqueado; quien fue desplazado automáticamente
        /// y no se movió a mano sigue desplazado; el resto queda en posición. Después recalcula
        /// la separación libre y los que quedan a distancia inferior a la mínima pasan a estado rojo.
        /// </summary>
        public static void RefreshStates(LayoutPlan plan, double distanciaMinM)
        {
            if (plan == null)
                return;

            foreach (Placement punto in plan.Puntos)
            {
                // Every earlier state, SinAnfitrion and MuyJunta included, is replaced. A point
                // over an obstacle is Bloqueada, an automatic move not touched by hand stays
                // Desplazada, and everything else, such as a Bloqueada point moved clear, becomes
                // Enposicion. No new free spot is searched.
                punto.Estado = (ObstaculoEn(plan.Obstaculos, punto.Position) ? PlacementState.Bloqueada
                    : !punto.Manual && punto.Position.DistanceTo(punto.Malla) > EPS ? PlacementState.Desplazada
                    : PlacementState.Enposicion);
            }

            // Only placeable points count; fewer than two give 0 m.
            List<Point2D> colocados = plan.Puntos.Where(p => p.SeColoca).Select(p => p.Position).ToList();
            double separacion = MinPairDistance(colocados);
            plan.SeparacionM = (separacion == double.MaxValue ? 0.0 : separacion);
            plan.DistanciaIncumplida = distanciaMinM > 0.0 && separacion < distanciaMinM - 0.0001;

            // Without a positive minimum the flag stays false and no point becomes MuyJunta.
            if (distanciaMinM <= 0.0)
                return;

            foreach (Placement punto in plan.Puntos)
            {
                if (!punto.SeColoca) continue;
                bool demasiadoCerca = plan.Puntos.Any(otro => !ReferenceEquals(otro, punto) && otro.SeColoca && otro.Position.DistanceTo(punto.Position) < distanciaMinM - 0.0001);
                if (demasiadoCerca) punto.Estado = PlacementState.MuyJunta;
            }
        }

        /// <summary>
        /// Calcula las cotas de separación a mostrar al operador: para cada punto, su vecino
        /// más cercano en dirección predominantemente horizontal y en dirección predominantemente
        /// vertical, con la distancia entre ambos, listando cada par una sola vez. Dependen solo
        /// de la geometría.
        /// </summary>
        public static List<(int Desde, int Hasta, double Metros)> BuildDistanceEdges(LayoutPlan plan)
        {
            var cotas = new List<(int Desde, int Hasta, double Metros)>();
            if (plan == null) return cotas;

            List<Placement> puntos = plan.Puntos;

            // Every point takes part whatever its state.
            List<int> indices = Enumerable.Range(0, puntos.Count).ToList();

            if (indices.Count < 2) return cotas;

            var vistas = new HashSet<(int Menor, int Mayor)>();
            // Neighbours with |dx| ≥ |dy| count as horizontal, so one at 45° is horizontal; the
            // nearest of each kind gives one dimension. Coincident points are skipped, and the
            // cost is quadratic in the count.
            foreach (int j in indices)
            {
                int horizontal = -1; int vertical = -1;
                double distH = double.MaxValue, distV = double.MaxValue;
                foreach (int n in indices)
                {
                    if (j == n) continue;
                    Point2D origen = puntos[j].Position, destino = puntos[n].Position;
                    double dx = Math.Abs(destino.X - origen.X), dy = Math.Abs(destino.Y - origen.Y), distancia = origen.DistanceTo(destino);
                    if (distancia <= EPS) { continue; }
                    if (dx >= dy) { if (distancia < distH) { distH = distancia; horizontal = n; } }
                    else { if (distancia < distV) { distV = distancia; vertical = n; } }
                }
                // With A(0,0), B(2,0), C(0,3): A gives A–B 2 m and A–C 3 m, B repeats A–B and adds
                // B–C ≈ 3.61 m as vertical, and C has no horizontal neighbour, so three edges
                // result.
                AnadirCota(cotas, vistas, j, horizontal, distH); AnadirCota(cotas, vistas, j, vertical, distV);
            }
            return cotas;
        }

        private static void AnadirCota(List<(int Desde, int Hasta, double Metros)> cotas, HashSet<(int Menor, int Mayor)> vistas, int desde, int hasta, double metros)
        {
            // -1 means no neighbour in that direction.
            if (hasta < 0) return;
            // Storing the smaller index first makes A–B and B–A one edge, keeping the distance
            // first seen.
            var par = desde < hasta ? (desde, hasta) : (hasta, desde);
            if (!vistas.Add(par)) return;
            cotas.Add((par.Item1, par.Item2, metros));
        }

        // ---- obstáculos ----

        private static bool ObstaculoEn(IReadOnlyList<Zone> obstaculos, Point2D punto)
        {
            // Any obstacle box containing the point counts; BuildLayout always stores a list here,
            // never null.
            for (int d = 0; d < obstaculos.Count; d++)
                if (obstaculos[d].Caja.Contains(punto)) return true;
            return false;
        }

        /// <summary>
        /// Busca otro punto cercano (paso de 5 cm en anillos crecientes, hasta
        /// <paramref name="radioMax"/>) que caiga dentro del área y no esté dentro de
        /// ningún obstáculo. Devuelve true y escribe la posición en <paramref name="destino"/>,
        /// o false si no encuentra ninguna.
        /// </summary>
        private static bool ColocacionValida(BoundingBox area, IReadOnlyList<Zone> obstaculos, Point2D origen, double radioMax, out Point2D destino)
        {
            destino = origen;
            // A reach of 5 cm or less allows no ring, so the point stays put and BuildLayout marks
            // it Bloqueada.
            if (radioMax <= PASO_ESQUIVE_M) return false;

            // Rings grow outward, so the first hit is the smallest move at 5 cm steps; a 0.72 m
            // reach gives 14 rings.
            int anillos = (int)Math.Floor(radioMax / PASO_ESQUIVE_M);
            for (int i = 1; i <= anillos; i++)
            {
                double radio = i * PASO_ESQUIVE_M;
                // Roughly one sample per 2.5 cm of circumference, between 8 and 128: the 0.05 m
                // ring gets 13, the 0.70 m ring would need 176 and gets 128.
                int muestras = Math.Max(8, (int)Math.Ceiling(2.0 * Math.PI * radio / 0.025));
                if (muestras > 128) muestras = 128;
                int p = 0;
                while (p < muestras)
                {
                    // Samples start on +X and go by rising angle, so the first free one in that
                    // order wins.
                    double angulo = 2.0 * Math.PI * p / muestras;
                    Point2D candidato = new Point2D(origen.X + radio * Math.Cos(angulo), origen.Y + radio * Math.Sin(angulo));
                    // A candidate must lie in the working box and outside every obstacle; distance
                    // to other points is not checked here.
                    if (area.Contains(candidato) && !ObstaculoEn(obstaculos, candidato))
                    {
                        destino = candidato;
                        return true;
                    }
                    p++;
                }
            }
            return false;
        }
    }
}
