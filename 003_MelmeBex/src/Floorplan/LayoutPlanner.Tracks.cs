/*
 * The track step of LayoutPlanner: BuildTrackLayouts turns each wall span's slot list into the slot
 * widths along it (SplitTrack) and lays the pieces out in that order from the span's anchor
 * (PlaceTrack). Appliances keep their own width; fillers start at the smallest filler width that
 * meets their minimum and, highest priority first, grow to the largest filler width that the span
 * still has room for. Each filler becomes the base cabinets of FillerTable. A span whose slots do
 * not fit gives no layout.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Floorplan
{
    public static partial class LayoutPlanner
    {
        /// <summary>Disposiciones de los tramos dados con sus fichas, puntuadas con ScoreLayout.</summary>
        private static IEnumerable<PieceGroup> BuildTrackLayouts(RoomModel mapa, Requirement req, (WallSpan Tramo, List<FillerSlot> Fichas)[] tramos, string descripcion)
        {
            var tiras = new List<List<double[]>>();
            foreach (var (tramo, fichas) in tramos)
            {
                double[]? anchos = SplitTrack(tramo.Largo, fichas);
                if (anchos == null)
                {
                    yield break;
                }

                tiras.Add(new List<double[]> { anchos });
            }

            foreach (double[][] reparto in CombineSplits(tiras))
            {
                var grupo = new PieceGroup { Descripcion = descripcion };
                for (int k = 0; k < tramos.Length; k++)
                {
                    PlaceTrack(grupo.Piezas, req, descripcion, tramos[k].Tramo, tramos[k].Fichas, reparto[k]);
                }

                grupo.Puntaje = ScoreLayout(mapa, grupo.Piezas);
                yield return grupo;
            }
        }

        /// <summary>Ancho de cada ficha a lo largo del tramo, o null si no caben.</summary>
        private static double[]? SplitTrack(double largo, List<FillerSlot> fichas)
        {
            var anchos = new double[fichas.Count];
            for (int i = 0; i < fichas.Count; i++)
            {
                anchos[i] = fichas[i].Artefacto?.Ancho ?? ChooseFiller(fichas[i].Minimo, fichas[i].Minimo);
            }

            if (anchos.Sum() > largo + 1e-6)
            {
                return null;
            }

            foreach (int i in Enumerable.Range(0, fichas.Count).Where(i => fichas[i].Artefacto == null).OrderByDescending(i => fichas[i].Prioridad))
            {
                double sobra = largo - anchos.Sum();
                anchos[i] = ChooseFiller(anchos[i] + sobra, fichas[i].Minimo);
            }

            return anchos;
        }

        /// <summary>Coloca las fichas desde el anclaje del tramo en su sentido, pegadas al muro.</summary>
        private static void PlaceTrack(List<PlacedPiece> piezas, Requirement req, string grupo, WallSpan tramo, List<FillerSlot> fichas, double[] anchos)
        {
            WallSegment lado = tramo.Lado;
            double angulo = OrientedRect.Heading(lado.Normal);
            double avance = 0;
            for (int i = 0; i < fichas.Count; i++)
            {
                IEnumerable<FurnitureItem> modelos = fichas[i].Artefacto is { } artefacto
                    ? new[] { artefacto }
                    : FillerTable(anchos[i]).Select(FurnitureCatalog.GetBaseCabinet);
                foreach (FurnitureItem modelo in modelos)
                {
                    double medio = tramo.Inicio + tramo.Sentido * (avance + modelo.Ancho / 2.0);
                    piezas.Add(new PlacedPiece
                    {
                        Requisito = req.Id,
                        Grupo = grupo,
                        Modelo = modelo,
                        Caja = new OrientedRect(lado.PointAt(medio) + lado.Normal * (modelo.Fondo / 2.0), modelo.Ancho, modelo.Fondo, angulo),
                        Calidad = 1,
                    });
                    avance += modelo.Ancho;
                }
            }
        }
    }
}
