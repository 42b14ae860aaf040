/*
 * Enumerates candidate base-cabinet layouts for a room plan. FreeSpans subtracts nearby doors and
 * low-sill windows from each wall side. BuildLayouts pairs every long enough free span, and every
 * corner pair of spans, with fixed sequences of appliance and filler slots and passes them to
 * BuildTrackLayouts. Filler widths come from a table of sums of up to four catalog module widths,
 * built lazily and cached in a static field. ScoreLayout rates a placed layout between 0 and 1.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Syneno.Motor;

namespace Floorplan
{
    /// <summary>
    /// Decide QUÉ módulos de serie llevan los muebles bajos y en qué orden, sobre
    /// el plano: lavadero, cocina y refrigerador, con rellenos entre ellos hasta
    /// cubrir el tramo de pared.
    /// </summary>
    public static partial class LayoutPlanner
    {
        /// <summary>
        /// Recorre los tramos libres de cada muro, en los dos sentidos, y las esquinas
        /// en ángulo recto (pared partida), y devuelve las disposiciones de cada
        /// reparto de fichas.
        /// </summary>
        public static IEnumerable<PieceGroup> BuildLayouts(RoomModel mapa, Requirement req)
        {
            Room2 planta = mapa.Planta;
            List<WallSegment> lados = planta.Lados;
            // First pass, straight runs: each free span is tried twice, anchored at its start
            // running forward (+1) and at its end running backward (-1).
            for (int i = 0; i < lados.Count; i++)
            {
                WallSegment lado = lados[i];
                if (!lado.EsMuro || lado.Largo < LargoMinimo)
                {
                    continue;
                }

                foreach (var (inicio, fin) in FreeSpans(planta, lado))
                {
                    double largo = fin - inicio;
                    // The check is repeated after openings are removed, so a 1.5 m gap between a
                    // door and a corner yields nothing even on a 4 m wall.
                    if (largo < LargoMinimo)
                    {
                        continue;
                    }

                    WallSpan[] sentidos = new[]
                    {
                        new WallSpan(lado, inicio, 1, largo), new WallSpan(lado, fin, -1, largo)
                    };
                    foreach (WallSpan tramo in sentidos)
                    {
                        foreach (List<FillerSlot> fichas in SlotGroups(largo))
                        {
                            // Each slot group is paired with one span, and the label is formatted
                            // from the span length and the 1-based side index.
                            foreach (PieceGroup grupo in BuildTrackLayouts(mapa, req, new[] { (tramo, fichas) }, string.Format(StringTable.GetString9216(), largo, i + 1)))
                            {
                                yield return grupo;
                            }
                        }
                    }
                }
            }

            // Second pass, corners: each side is paired with the next one, and the modulo wraps
            // the last side back to the first.
            for (int i = 0; i < lados.Count; i++)
            {
                WallSegment actual = lados[i];
                WallSegment siguiente = lados[(i + 1) % lados.Count];
                // Both sides must be walls, and the cross product of their directions must reach
                // 0.95, so turns in the negative sense are never treated as corners.
                if (!actual.EsMuro || !siguiente.EsMuro || actual.Dir.Cross(siguiente.Dir) < 0.95)
                {
                    continue;
                }

                (double, double) libreActual = FreeSpans(planta, actual).FirstOrDefault(t => Math.Abs(t.Item2 - actual.Largo) < 0.01);
                (double, double) libreSiguiente = FreeSpans(planta, siguiente).FirstOrDefault(t => t.Item1 < 0.01);
                // The free stretch on the current side must reach its end within 1 cm, and the one
                // on the next side must begin at its start. If none exists, FirstOrDefault gives
                // (0,0), whose length 0 fails the 1.2 m check below.
                double largoActual = libreActual.Item2 - libreActual.Item1, largoSiguiente = libreSiguiente.Item2 - libreSiguiente.Item1;
                if (largoActual < 1.2 || largoSiguiente < 1.2)
                {
                    continue;
                }

                (WallSpan, WallSpan)[] repartos = new[]
                {
                    (new WallSpan(actual, actual.Largo, -1, largoActual), new WallSpan(siguiente, 0.62, 1, largoSiguiente - 0.62)),
                    (new WallSpan(siguiente, 0, 1, largoSiguiente), new WallSpan(actual, actual.Largo - 0.62, -1, largoActual - 0.62))
                };
                // The two splits mirror each other. The first leg runs from the shared corner, and
                // the second starts 0.62 along the other side with its length cut by 0.62. For
                // example, a 2.0 m free stretch on the next side gives a 1.38 m second leg
                // starting at 0.62.
                foreach (var (primero, segundo) in repartos)
                {
                    // Every split is tried with every slot pair, and the label uses the 1-based
                    // index of the next side.
                    foreach (var (fichas1, fichas2) in SlotPairs())
                    {
                        foreach (PieceGroup grupo in BuildTrackLayouts(mapa, req, new[]
                        {
                            (primero, fichas1), (segundo, fichas2)
                        }, string.Format(StringTable.GetString9217(), (i + 1) % lados.Count + 1)))
                        {
                            yield return grupo;
                        }
                    }
                }
            }
        }

        /// <summary>Repartos de fichas sobre un único tramo; el último solo en tramos de menos de 2,40 m.</summary>
        private static IEnumerable<List<FillerSlot>> SlotGroups(double largo)
        {
            // Slots are listed in order along the span. Fillers carry a minimum width and a
            // priority number.
            yield return new List<FillerSlot> { F, Filler(0.4, 2), S, Filler(0.4, 0), K, Filler(0.3, 1) };
            yield return new List<FillerSlot> { Filler(0.3, 2), S, Filler(0.4, 0), K, Filler(0.3, 1) };
            // BuildLayouts only passes spans of at least 1.70 m, so this compact group appears
            // only for spans from 1.70 m to just under 2.40 m.
            if (largo < 2.4)
            {
                yield return new List<FillerSlot> { S, Filler(0.3, 0), K };
            }
        }

        /// <summary>Repartos de fichas entre los dos tramos de una pared partida.</summary>
        private static IEnumerable<(List<FillerSlot>, List<FillerSlot>)> SlotPairs()
        {
            // The first list belongs to the leg that starts at the corner, so its leading filler
            // of at least Fondo (0.60 m) sits in the corner. The third pair swaps which leg holds
            // the sink and which holds the stove.
            yield return (new List<FillerSlot> { Filler(Fondo, 3), S, Filler(0.4, 2), F },
                          new List<FillerSlot> { Filler(0.4, 0), K, Filler(0.3, 1) });
            yield return (new List<FillerSlot> { Filler(Fondo, 3), S, Filler(0.3, 2) },
                          new List<FillerSlot> { Filler(0.4, 0), K, Filler(0.3, 1) });
            yield return (new List<FillerSlot> { Filler(Fondo, 3), K, Filler(0.3, 2) },
                          new List<FillerSlot> { Filler(0.4, 0), S, Filler(0.4, 1), F });
        }

        /// <summary>Tramos libres del muro, descontando puertas y ventanas de antepecho bajo.</summary>
        private static IEnumerable<(double, double)> FreeSpans(Room2 planta, WallSegment lado)
        {
            var ocupados = new List<(double, double)>();
            foreach (Opening2 puerta in planta.Puertas)
            {
                // Only openings whose centre lies within 0.4 m of the wall line, measured along
                // the side's normal, block that side.
                if (Math.Abs((puerta.Centro - lado.Start).Dot(lado.Normal)) > 0.4)
                {
                    continue;
                }

                double centro = (puerta.Centro - lado.Start).Dot(lado.Dir);
                // A door blocks half its width plus 0.1 m on each side, and widths of 0.3 m or
                // less are replaced by 0.9 m. For example, a 0.8 m door centred 2.0 m along the
                // wall blocks (1.5, 2.5).
                double medio = ((puerta.Ancho > 0.3 ? puerta.Ancho : 0.9) * 0.5) + 0.1;
                ocupados.Add((centro - medio, centro + medio));
            }

            // Only windows with a sill below 0.85 m count, and they block exactly their own width.
            foreach (Opening2 ventana in planta.Ventanas.Where(v => v.Antepecho < 0.85))
            {
                if (Math.Abs((ventana.Centro - lado.Start).Dot(lado.Normal)) > 0.4)
                {
                    continue;
                }

                double centro = (ventana.Centro - lado.Start).Dot(lado.Dir);
                ocupados.Add((centro - (ventana.Ancho * 0.5), centro + (ventana.Ancho * 0.5)));
            }

            // Interval subtraction starts from the whole side, and each blocked interval trims or
            // splits every free interval it overlaps. A 4.0 m side with a door at (1.5, 2.5)
            // leaves (0, 1.5) and (2.5, 4.0). Blocked intervals that extend past the wall ends are
            // clipped by the same comparisons.
            var libres = new List<(double, double)> { (0, lado.Largo) };
            foreach (var (desde, hasta) in ocupados)
            {
                var restantes = new List<(double, double)>();
                foreach (var (inicio, fin) in libres)
                {
                    if (hasta <= inicio || desde >= fin)
                    {
                        restantes.Add((inicio, fin));
                    }
                    else
                    {
                        if (desde > inicio)
                        {
                            restantes.Add((inicio, desde));
                        }

                        if (hasta < fin)
                        {
                            restantes.Add((hasta, fin));
                        }
                    }
                }

                libres = restantes;
            }

            // Slivers of 5 cm or less are dropped.
            return libres.Where(t => t.Item2 - t.Item1 > 0.05).ToList();
        }

        /// <summary>Combina las tiras de uno o dos tramos.</summary>
        private static IEnumerable<double[][]> CombineSplits(List<List<double[]>> listas)
        {
            // With one list, each strip is returned alone. With two lists, the result is their
            // cartesian product with the first list in the outer loop, so an empty list yields
            // nothing.
            if (listas.Count == 1)
            {
                foreach (var tira in listas[0])
                {
                    yield return new[] { tira };
                }

                yield break;
            }

            foreach (var tira1 in listas[0])
            {
                foreach (var tira2 in listas[1])
                {
                    yield return new[] { tira1, tira2 };
                }
            }
        }

        /// <summary>Ficha de un tramo: el mueble (o, sin él, un relleno de ancho mínimo) y su prioridad.</summary>
        private sealed record FillerSlot(FurnitureItem? Artefacto, double Minimo, int Prioridad);

        /// <summary>
        /// Inicio is the anchor distance from the side's start, Sentido is +1 or -1 for the running
        /// direction, and Largo is the usable length from that anchor.
        /// </summary>
        private sealed record WallSpan(WallSegment Lado, double Inicio, int Sentido, double Largo);

        private const double Fondo = 0.60;
        private const double LargoMinimo = 1.70;

        /// <summary>
        /// Filled on the first read of Rellenos and reused after that.
        /// </summary>
        private static List<(double ancho, double[] tabla)>? _rellenos;
        /// <summary>
        /// Each read builds a new record, but records compare by value, so repeated reads are
        /// equal.
        /// </summary>
        private static FillerSlot F => new (Artefacto: FurnitureCatalog.Refrigerador, 0, 0);
        private static FillerSlot S => new (Artefacto: FurnitureCatalog.ModuloLavadero, 0, 0);
        private static FillerSlot K => new (Artefacto: FurnitureCatalog.ModuloCocina, 0, 0);

        /// <summary>Relleno sin mueble, con su ancho mínimo y su prioridad.</summary>
        private static FillerSlot Filler(double minimo, int prioridad) => new (Artefacto: null, Minimo: minimo, Prioridad: prioridad);

        /// <summary>Anchos de relleno alcanzables con hasta cuatro módulos, cada uno con
        /// la combinación de menos módulos, ordenados de menor a mayor.</summary>
        private static List<(double ancho, double[] tabla)> Rellenos
        {
            get
            {
                if (_rellenos != null)
                {
                    return _rellenos;
                }

                BestByKey mejores;
                mejores.mejor = new Dictionary<int, double[]>();
                // Enumerates every multiset of up to four module widths, keyed by the total width
                // in whole centimetres.
                CollectCombinations(new List<double>(), 0, ref mejores);
                return _rellenos = mejores.mejor
                    .OrderBy(r => r.Key).Select(r => (r.Key / 100.0, r.Value)).ToList();
            }
        }

        /// <summary>El mayor relleno que no pasa del largo y no baja del mínimo; si no lo
        /// hay, el primero que alcanza el mínimo.</summary>
        private static double ChooseFiller(double largo, double minimo = 0)
        {
            // The table is ascending, so the loop stops at the first width beyond largo and keeps
            // the last width that is at least the minimum. For example, with widths 0.3, 0.4, 0.6
            // and 0.7, largo 0.65 and minimum 0.35 give 0.6.
            double elegido = minimo; // sube desde el mínimo admitido, mientras no pase del largo
            foreach (var r in Rellenos)
            {
                if (r.ancho > largo + 1e-6)
                {
                    break;
                }

                if (r.ancho >= minimo - 1e-6)
                {
                    elegido = r.ancho;
                }
            }

            // If nothing fit, elegido is still the minimum, which may not be a table width. The
            // smallest table width at or above the minimum is then taken, even if it exceeds
            // largo. If no such width exists, First throws.
            if (elegido < minimo - 1e-6 || !Rellenos.Any(r => Math.Abs(r.ancho - elegido) < 1e-6))
            {
                elegido = Rellenos.First(r => r.ancho >= minimo - 1e-6).ancho;
            }

            return elegido;
        }

        /// <summary>
        /// Returns the module widths that make up an exact table width, largest first. For an
        /// unknown width, FirstOrDefault gives a default tuple with a null table, so the result is
        /// an empty array.
        /// </summary>
        private static double[] FillerTable(double ancho) => Rellenos.FirstOrDefault(r => Math.Abs(r.ancho - ancho) < 1e-6).tabla is { } tabla ? tabla.OrderByDescending(x => x).ToArray() :
                                             Array.Empty<double>();

        /// <summary>Puntúa la disposición: triángulo de trabajo, luz de ventana sobre el
        /// lavadero (no sobre la cocina) y largo cubierto por muebles bajos.</summary>
        private static double ScoreLayout(RoomModel mapa, List<PlacedPiece> piezas)
        {
            Room2 planta = mapa.Planta;
            // The first piece of each model is used. Without both a sink and a stove, the layout
            // scores 0.
            PlacedPiece? lavadero = piezas.FirstOrDefault(p => p.Modelo == FurnitureCatalog.ModuloLavadero), cocina = piezas.FirstOrDefault(p => p.Modelo == FurnitureCatalog.ModuloCocina), refrigerador = piezas.FirstOrDefault(p => p.Modelo == FurnitureCatalog.Refrigerador);
            if (lavadero is null || cocina is null)
            {
                return 0;
            }

            double distancia = Vector2D.Distance(lavadero.Caja.Centro, cocina.Caja.Centro);
            double triangulo;
            if (refrigerador != null)
            {
                double perimetro = distancia + Vector2D.Distance(cocina.Caja.Centro, refrigerador.Caja.Centro) + Vector2D.Distance(refrigerador.Caja.Centro, lavadero.Caja.Centro);
                // A triangle perimeter from 3.6 to 6.6 scores 1. Below that range the score scales
                // linearly, and above it the score falls to 0 at 9.6. A perimeter of 8.1 gives 1 -
                // 1.5/3 = 0.5.
                triangulo = perimetro < 3.6
                    ? perimetro / 3.6
                    : perimetro > 6.6
                          ? Math.Max(0, 1 - (perimetro - 6.6) / 3.0)
                          : 1;
            }
            else
            {
                // Without a fridge, a sink-to-stove distance of 0.9 to 2.4 is capped at 0.85. The
                // score scales up linearly below 0.9 and falls to 0 at 4.4 above 2.4.
                triangulo = 0.85 * (distancia < 0.9 ? distancia / 0.9 : distancia > 2.4 ? Math.Max(0, 1 - (distancia - 2.4) / 2.0) : 1);
            }

            // A room with no windows scores 0.7 for light. A sink under a window scores 1, any
            // other sink scores 0.45, and a stove under a window halves the result.
            double luz = planta.Ventanas.Count == 0
                ? 0.7
                : IsUnderWindow(planta, lavadero)
                      ? 1
                    : 0.45;
            if (IsUnderWindow(planta, cocina))
            {
                luz *= 0.5;
            }

            // The combined width of base-cabinet models is divided by 2.4 m and capped at 1.
            double ocupacion = Math.Min(1, piezas.Where(p => p.Modelo.Forma == Forma.MuebleBajo).Sum(p => p.Modelo.Ancho) / 2.4);
            // The weights sum to 1, so the total stays between 0 and 1.
            return (0.35 * triangulo) + (0.35 * luz) + (0.3 * ocupacion);
        }

        /// <summary>La caja queda delante de alguna ventana.</summary>
        private static bool IsUnderWindow(Room2 planta, PlacedPiece pieza)
        {
            OrientedRect caja = pieza.Caja;
            foreach (Opening2 ventana in planta.Ventanas)
            {
                // A window counts only when the box centre lies within half the box depth plus 0.4
                // m of it, measured along the window normal.
                if (Math.Abs((caja.Centro - ventana.Centro).Dot(ventana.Normal)) > (caja.Fondo * 0.5) + 0.4)
                {
                    continue;
                }

                // Along the window axis, the centre must lie within half the window width minus
                // 0.2 m, with a floor of 0.15 m. A 1.2 m window therefore allows 0.4 m.
                if (Math.Abs((caja.Centro - ventana.Centro).Dot(ventana.Eje)) <= Math.Max(0.15, (ventana.Ancho * 0.5) - 0.2))
                {
                    return true;
                }
            }

            return false;
        }

        private static void CollectCombinations(List<double> actual, int desde, ref BestByKey mejores)
        {
            if (actual.Count > 0)
            {
                // Rounding to centimetres makes floating-point sums such as 0.3 + 0.4 land on the
                // same key, 70.
                int clave = (int)Math.Round(actual.Sum() * 100.0);
                // A combination replaces the stored one only when it uses fewer modules, so ties
                // keep the first one found.
                if (!mejores.mejor.TryGetValue(clave, out double[] previa) || previa.Length > actual.Count)
                {
                    mejores.mejor[clave] = actual.ToArray();
                }
            }

            if (actual.Count == 4)
            {
                return;
            }

            // Recursing from i rather than i + 1 allows a width to repeat, while keeping indices
            // non-decreasing so each multiset is visited once.
            for (int i = desde; i < FurnitureCatalog.AnchosModulo.Length; i++)
            {
                actual.Add(FurnitureCatalog.AnchosModulo[i]);
                CollectCombinations(actual, i, ref mejores);
                actual.RemoveAt(actual.Count - 1);
            }
        }

        /// <summary>
        /// Wraps the result dictionary so the recursion can pass it by ref.
        /// </summary>
        private struct BestByKey
        {
            public Dictionary<int, double[]> mejor;
        }
    }
}
