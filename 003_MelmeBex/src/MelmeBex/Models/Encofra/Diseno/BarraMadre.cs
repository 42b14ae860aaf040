/*
 * Models one stock timber bar and derives, from its list of cut lengths, the metres used, the
 * metres consumed including a kerf allowance per cut, and the leftover.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Barra madre, el material del que salen las piezas cortadas. Cada corte es una
    /// pieza sacada de la barra; lo que sobra queda disponible para reaprovecharse.
    /// </summary>
    public sealed class BarraMadre
    {
        /// <summary>
        /// Derived values are recomputed from Cortes on every read, and nothing checks the cuts
        /// against this length. A 6 m bar with cuts 2.5 and 1.2 and a kerf of 0.005 consumes 3.71
        /// and leaves 2.29. If the cuts exceed the length, the leftover is clamped to 0.
        /// </summary>
        private double largoM;

        /// <summary>Largo de una barra madre en metros.</summary>
        public double LargoM { get => largoM; set => largoM = value; }

        /// <summary>
        /// The kerf is charged once per cut, including the last, so three cuts at 0.005 add 0.015
        /// to the consumed metres.
        /// </summary>
        private double holguraCorteM;

        /// <summary>Holgura de corte por pieza en metros.</summary>
        public double HolguraCorteM { get => holguraCorteM; set => holguraCorteM = value; }

        /// <summary>Metros útiles = suma de los cortes (sin contar holguras ni sobrante).</summary>
        public double UtilM => Cortes.Sum();

        /// <summary>
        /// Metros consumidos por la barra = útil + holgura por cada corte.
        /// </summary>
        public double ConsumidoM => Cortes.Sum() + HolguraCorteM * Cortes.Count;

        /// <summary>Sobrante que queda al cortar la barra.</summary>
        public double MermaM => Math.Max(0.0, LargoM - ConsumidoM);

        /// <summary>Metros libres para reaprovechar = <see cref="MermaM"/>.</summary>
        public double DisponibleM => Math.Max(0.0, LargoM - ConsumidoM);

        /// <summary>
        /// Cortes, en metros; cada uno es una pieza sacada de la misma barra madre.
        /// </summary>
        public List<double> Cortes { get; } = new List<double>();
    }
}
