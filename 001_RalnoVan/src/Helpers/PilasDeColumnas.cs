/*
 * Splits a vertical stack of columns into runs whose plan footprint stays the same, and gives each
 * run its own copy of the rebar configuration. PartirPorSeccion orders the columns by base height
 * and groups neighbours with matching boxes. Tramos then tests containment between neighbouring
 * runs to decide where bars stop and where a run's offset is lowered by a tension lap length. That
 * lap length is computed once from the base configuration's main bar diameter.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public static class PilasDeColumnas
    {
        /// <summary>
        /// Plan tolerance in model units, used both for footprint matching and for containment.
        /// </summary>
        private const double Tolerancia = 0.049212598425196846;

        /// <summary>
        /// A stack with one footprint, or an empty stack, comes back unchanged as a single entry
        /// holding the original list and cfg. Otherwise each run gets a new T filled from cfg, so
        /// the flags set below land only on that run's object.
        /// </summary>
        public static System.Collections.Generic.List<(System.Collections.Generic.List<Element> Pila,
            T Configuracion)>
            Tramos<T>(Document doc, System.Collections.Generic.List<Element> pila, T cfg)
            where T : class, IColumnaApilable, new()
        {
            var partida = PartirPorSeccion(pila);
            var salida = new System.Collections.Generic.List<(System.Collections.Generic.List<Element>, T)>();

            if (partida.Count <= 1)
            {
                salida.Add((pila, cfg));
                return salida;
            }

            RebarBarType? tipoBase = RebarUtils.FindBarType(doc, cfg.MainBarType);
            // When the main bar type is not found, a fixed diameter stands in for the lap
            // calculation.
            double diametroBase = tipoBase != null ? RebarUtils.BarDiameterFt(tipoBase) : 0.625 / 12.0;
            double traslape = RebarUtils.TensionLapSpliceFt(diametroBase, false, 21.0, 420.0);
            Log.Info(
                $"PilasDeColumnas: pila de {pila.Count} columna(s) con {partida.Count} secciones distintas");

            for (int i = 0; i < partida.Count; i++)
            {
                T tramo = new T();
                CopiaDeConfig.Copiar(tramo, cfg);
                if (i > 0)
                {
                    tramo.OlvidarSeccionManual();
                }

                // Marks this run as a top column when its top column does not fit in plan inside
                // the next run's bottom column. Otherwise the flag stays as copied, so the last
                // run keeps cfg's value.
                if (i < partida.Count - 1
                    && !Contenida(partida[i][^1], partida[i + 1][0]))
                {
                    tramo.IsTopColumn = true;
                }

                if (i > 0)
                {
                    if (tramo is ColumnRebarConfig encabezada)
                    {
                        encabezada.ExtendToFoundation = false;
                    }

                    // The lap is subtracted from cfg's offset only when this run's bottom column
                    // fits inside the run below. A run wider than the one beneath keeps cfg's
                    // offset.
                    if (Contenida(partida[i][0], partida[i - 1][^1]))
                    {
                        tramo.BarBottomOffsetFt = cfg.BarBottomOffsetFt - traslape;
                    }
                }

                salida.Add((partida[i], tramo));
            }

            return salida;
        }

        public static System.Collections.Generic.List<System.Collections.Generic.List<Element>> PartirPorSeccion(System.Collections.Generic.List<Element> pila)
        {
            // Columns without a bounding box are dropped, so the runs can hold fewer elements than
            // the stack.
            var ordenada = pila
                .Where(e => e?.get_BoundingBox(null) != null)
                .OrderBy(e => e.get_BoundingBox(null).Min.Z)
                .ToList();

            var salida = new System.Collections.Generic.List<System.Collections.Generic.List<Element>>();
            foreach (Element e in ordenada)
            {
                // Each column is compared with the last column of the current run, not the first,
                // so small changes add up. Widths of 1.00, 1.03 and 1.06 all join one run because
                // each step is within Tolerancia.
                if (salida.Count > 0 && MismaPlanta(salida[^1][^1], e))
                {
                    salida[^1].Add(e);
                }
                else
                {
                    salida.Add([e]);
                }
            }

            return salida;
        }

        /// <summary>
        /// Compares model-aligned boxes, so equal columns rotated differently in plan can fail to
        /// match. Each centre offset is half the difference of the min-plus-max sums.
        /// </summary>
        private static bool MismaPlanta(Element a, Element b)
        {
            BoundingBoxXYZ bbA = a.get_BoundingBox(null);
            BoundingBoxXYZ bbB = b.get_BoundingBox(null);
            double largoA = bbA.Max.X - bbA.Min.X;
            double largoB = bbB.Max.X - bbB.Min.X;
            double anchoA = bbA.Max.Y - bbA.Min.Y;
            double anchoB = bbB.Max.Y - bbB.Min.Y;

            return Math.Abs(largoA - largoB) <= Tolerancia
                   && Math.Abs(anchoA - anchoB) <= Tolerancia
                   && Math.Abs((bbA.Min.X + bbA.Max.X) - (bbB.Min.X + bbB.Max.X)) / 2 <= Tolerancia
                   && Math.Abs((bbA.Min.Y + bbA.Max.Y) - (bbB.Min.Y + bbB.Max.Y)) / 2 <= Tolerancia;
        }

        /// <summary>
        /// Tests in plan only that interior's box lies within exterior's box widened by Tolerancia
        /// on every side. Heights are ignored.
        /// </summary>
        private static bool Contenida(Element interior, Element exterior)
        {
            BoundingBoxXYZ i = interior.get_BoundingBox(null);
            BoundingBoxXYZ e = exterior.get_BoundingBox(null);
            return i.Min.X >= e.Min.X - Tolerancia
                   && i.Max.X <= e.Max.X + Tolerancia
                   && i.Min.Y >= e.Min.Y - Tolerancia
                   && i.Max.Y <= e.Max.Y + Tolerancia;
        }
    }
}
