/*
 * Finds candidate colliding pairs among axis-aligned boxes, using no Revit types. CajaAlineada
 * normalizes its bounds on construction and tests 3D overlap with a margin. Pares sorts the valid
 * boxes by MinX and keeps an active list of boxes that still reach the current one in X. It tests
 * each new box against that list and returns each overlapping pair once, as a ParCandidato of list
 * indices with A below B.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Caja alineada con los ejes del proyecto. No depende de ningún tipo de Revit.
    /// </summary>
    public readonly struct CajaAlineada
    {
        public CajaAlineada(long id,
            double minX, double minY, double minZ,
            double maxX, double maxY, double maxZ)
        {
            Id = id;
            // Each min/max pair is sorted, so swapped input still gives a proper box: minX 5 and
            // maxX 2 store MinX 2 and MaxX 5.
            MinX = Math.Min(minX, maxX);
            MinY = Math.Min(minY, maxY);
            MinZ = Math.Min(minZ, maxZ);
            MaxX = Math.Max(minX, maxX);
            MaxY = Math.Max(minY, maxY);
            MaxZ = Math.Max(minZ, maxZ);
        }

        public long Id { get; }
        public double MinX { get; }
        public double MinY { get; }
        public double MinZ { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public double MaxZ { get; }

        /// <summary>
        /// NaN in any coordinate, or an infinite X bound, makes the box invalid, and Pares skips
        /// such boxes before sorting on X.
        /// </summary>
        public bool EsValida =>
            !double.IsNaN(MinX) && !double.IsNaN(MinY) && !double.IsNaN(MinZ) &&
            !double.IsNaN(MaxX) && !double.IsNaN(MaxY) && !double.IsNaN(MaxZ) &&
            !double.IsInfinity(MinX) && !double.IsInfinity(MaxX);

        /// <summary>
        /// Cruce con holgura: dos cajas que se tocan también cuentan.
        /// </summary>
        public bool SeCruzaCon(CajaAlineada otra, double holgura)
        {
            // The tests are inclusive, so touching boxes overlap. With holgura 0.1, MaxX 1 and
            // another box's MinX 1.05 still overlap, because 0.95 ≤ 1.
            return MinX - holgura <= otra.MaxX
                && otra.MinX - holgura <= MaxX
                && MinY - holgura <= otra.MaxY
                && otra.MinY - holgura <= MaxY
                && MinZ - holgura <= otra.MaxZ
                && otra.MinZ - holgura <= MaxZ;
        }
    }

    /// <summary>
    /// Par de candidatos ya ordenados (A menor que B), para no contar dos veces
    /// un mismo choque según se mire desde cada componente.
    /// </summary>
    public readonly struct ParCandidato
    {
        /// <summary>
        /// Holds positions in the list passed to Pares, not box Ids.
        /// </summary>
        public ParCandidato(int a, int b)
        {
            A = Math.Min(a, b);
            B = Math.Max(a, b);
        }

        public int A { get; }
        public int B { get; }
    }

    /// <summary>
    /// Estrategia de barrido (sweep-and-prune) sobre el eje X:
    ///
    ///   1. Ordenar cajas por su X mínimo — O(n log n).
    ///   2. Ir reteniendo solo las cajas cuya banda en X todavía tapa la que se
    ///      va a incorporar; descartar las que ya quedaron a la izquierda.
    ///   3. Aceptar el par si ADEMÁS coincide el rango en Y y en Z — esto deja
    ///      la comprobación en 3D completo, no solo en X.
    ///
    /// El peor caso (todas las cajas solapadas en X) sigue siendo cuadrático.
    /// </summary>
    public static class BarridoColisiones
    {
        public static List<ParCandidato> Pares(IReadOnlyList<CajaAlineada> cajas,
            double holgura = 0.0)
        {
            List<ParCandidato> resultado = new List<ParCandidato>();
            // A null list or fewer than two boxes gives an empty result, and a negative or NaN
            // margin is treated as zero.
            if (cajas == null || cajas.Count < 2) return resultado;

            if (holgura < 0 || double.IsNaN(holgura)) holgura = 0;

            List<int> validos = new List<int>(cajas.Count);
            for (int i = 0; i < cajas.Count; i++)
                if (cajas[i].EsValida) validos.Add(i);

            // Desempate por el índice original: la salida no cambia de una
            // ejecución a otra por cómo se ordenan los empates del eje X.
            validos.Sort((x, y) =>
            {
                int porX = cajas[x].MinX.CompareTo(cajas[y].MinX);
                return porX != 0 ? porX : x.CompareTo(y);
            });

            List<int> activas = new List<int>();

            foreach (int indice in validos)
            {
                CajaAlineada caja = cajas[indice];

                // Drops boxes whose X band plus margin ends before this box starts. Later boxes
                // start even further right, so dropped boxes can never match again; this is the
                // same X test as in SeCruzaCon.
                activas.RemoveAll(k => cajas[k].MaxX + holgura < caja.MinX);

                foreach (int k in activas)
                {
                    // Two entries with the same Id are never paired with each other.
                    if (cajas[k].Id == caja.Id) continue;
                    if (!caja.SeCruzaCon(cajas[k], holgura)) continue;
                    // Each box is compared only with boxes earlier in sort order, so every pair
                    // appears once.
                    resultado.Add(new ParCandidato(k, indice));
                }

                activas.Add(indice);
            }

            return resultado;
        }
    }
}
