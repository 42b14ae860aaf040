/*
 * Groups formwork pieces read from the model into one report row per element and type, and totals
 * those rows. Agrupar sums quantity, volume, length and weight per group, rounds them, picks the
 * most repeated section, and orders rows by element and then by falling volume. PesoTotalKg,
 * VolumenTotalM3 and CantidadTotal then add up the already rounded row values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Una pieza de encofrado tal como se leyó del modelo: elemento, tipo, volumen, longitud,
    /// peso, sección y cantidad.
    /// </summary>
    public sealed class EncofradoPiezaLeida
    {
        /// <summary>
        /// Pieces whose element or type was not read keep this placeholder, so they all fall into
        /// the same group.
        /// </summary>
        public string Elemento { get; set; } = "DESCONOCIDO";
        public string Tipo { get; set; } = "DESCONOCIDO";
        /// <summary>
        /// Subtipo dentro del tipo; vacío si el tipo no se subdivide.
        /// </summary>
        public string Subtipo { get; set; } = string.Empty;
        public double VolumenM3 { get; set; }
        public double LongitudM { get; set; }
        public double PesoKg { get; set; }
        public string Seccion { get; set; } = string.Empty;
        /// <summary>
        /// Agrupar counts zero or negative values as one.
        /// </summary>
        public int Cantidad { get; set; } = 1;
    }

    /// <summary>Fila del takeoff de encofrado: una pieza típica con sus totales.</summary>
    public sealed class EncofradoTakeoffRowDto
    {
        public string Elemento { get; set; } = string.Empty;
        public string Pieza { get; set; } = string.Empty;
        public double VolumenTotalM3 { get; set; }
        public double LongitudTotalM { get; set; }
        public string SeccionTipica { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        public double PesoTotalKg { get; set; }
    }

    /// <summary>
    /// Reagrupa las piezas leídas en filas para el informe: una por combinación de elemento
    /// y tipo, con la sección más repetida, la cantidad y los totales.
    /// </summary>
    public static class EncofradoTakeoff
    {
        /// <summary>
        /// Null input gives an empty list. Subtipo plays no part in grouping, and element and type
        /// are compared as exact, case-sensitive text. Example: two pieces of the same element and
        /// type with Cantidad 0 and 3 give a row Cantidad of 1 + 3 = 4.
        /// </summary>
        public static List<EncofradoTakeoffRowDto> Agrupar(IEnumerable<EncofradoPiezaLeida> piezas)
        {
            if (piezas == null) return new List<EncofradoTakeoffRowDto>();

            return piezas
                .GroupBy(p => (p.Elemento, p.Tipo))
                .Select(g => new EncofradoTakeoffRowDto
                {
                    Elemento = g.Key.Elemento,
                    Pieza = g.Key.Tipo,
                    Cantidad = g.Sum(p => Math.Max(p.Cantidad, 1)),
                    VolumenTotalM3 = Math.Round(g.Sum(p => p.VolumenM3), 4),
                    LongitudTotalM = Math.Round(g.Sum(p => p.LongitudM), 3),
                    SeccionTipica = SeccionMasFrecuente(g),
                    PesoTotalKg = Math.Round(g.Sum(p => p.PesoKg), 2)
                })
                .OrderBy(r => r.Elemento, StringComparer.Ordinal)
                .ThenByDescending(r => r.VolumenTotalM3)
                .ToList();
        }

        /// <summary>
        /// Peso total de las filas, redondeado a centésimas de kilogramo.
        /// </summary>
        public static double PesoTotalKg(IEnumerable<EncofradoTakeoffRowDto> filas)
            => filas == null ? 0d : Math.Round(filas.Sum(f => f.PesoTotalKg), 2);

        /// <summary>
        /// Adds the row volumes, which were already rounded to four decimals, and rounds the sum to
        /// four decimals again. Null rows give zero.
        /// </summary>
        public static double VolumenTotalM3(IEnumerable<EncofradoTakeoffRowDto> filas)
            => filas == null ? 0d : Math.Round(filas.Sum(f => f.VolumenTotalM3), 4);

        /// <summary>Cantidad total de piezas de las filas (suma de sus Cantidad).</summary>
        public static int CantidadTotal(IEnumerable<EncofradoTakeoffRowDto> filas)
            => filas == null ? 0 : filas.Sum(f => f.Cantidad);

        /// <summary>
        /// Pieces with a blank section are ignored, and if none has a section the row's section is
        /// empty. Example: sections 20x40, 20x40 and 25x50 give 20x40. With one piece each, the
        /// section whose lengths sum highest wins, and after that the first by ordinal name.
        /// </summary>
        private static string SeccionMasFrecuente(IEnumerable<EncofradoPiezaLeida> grupo)
        {
            var piezas = grupo.Where(p => !string.IsNullOrWhiteSpace(p.Seccion)).ToList();
            if (piezas.Count == 0) return string.Empty;
            // La sección más repetida; a igual cuenta, la de mayor longitud sumada y luego la
            // primera por nombre.
            return piezas
                .GroupBy(p => p.Seccion)
                .OrderByDescending(s => s.Count())
                .ThenByDescending(s => s.Sum(p => p.LongitudM))
                .ThenBy(s => s.Key, StringComparer.Ordinal)
                .First().Key;
        }
    }
}
